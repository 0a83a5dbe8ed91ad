// Stand-in for the Renvaren.Controls.DetailView toolkit library: helpers of the view's internals.
namespace Renvaren.Controls.DetailView.DetailViewInternal
{
    /// <summary>The text box of the text item editor.</summary>
    public class TextBoxEx : System.Windows.Forms.TextBox
    {
        // As on Windows, an empty box answers index 0 (Mono's TextBox answers -1).
        public override int GetCharIndexFromPosition(System.Drawing.Point pt) => System.Math.Max(0, base.GetCharIndexFromPosition(pt));
    }
}
