// Stand-in for the Renvaren.Controls.DetailView toolkit library: helpers of the view's internals.
namespace Renvaren.Controls.DetailView.DetailViewInternal
{
    /// <summary>The text box of the text item editor.</summary>
    public class TextBoxEx : System.Windows.Forms.TextBox { }
}
