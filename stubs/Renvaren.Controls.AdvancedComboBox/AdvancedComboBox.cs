// Stand-in for the Renvaren.Controls.AdvancedComboBox toolkit library: a drop-down list that shows the
// display member of the items of its data source.
using System.Windows.Forms;

namespace Renvaren.Controls.AdvancedComboBox
{
    public class AdvancedComboBox : ComboBox
    {
        public AdvancedComboBox()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            FlatStyle = FlatStyle.Flat;
        }
    }
}
