/*
 * Describes a list cell: its kind, name, layout and design bounds; data binding through
 * BindingContext, DataContext, DataMember and DataBind, which takes a member and a constant flag;
 * and a CellStyle kept next to a CurrentStyle, with ApplyStyle accepting a style.
 */
namespace Renvaren.UI.WindowsMobile.UIElements
{
    using Renvaren.UIElements;
    using System.Drawing;
    using System.Windows.Forms;

    public interface IUICell 
    {
        ListCellKind Kind { get; set; }
        string Name { get; set; }
        ElementLayout Layout { get; set; }
        Rectangle DesignBounds { get; set; }
        BindingContext BindingContext { get; set; }
        object DataContext { get; set; }
        object DataMember { get; }
        ElementBinding DataBind(string dataMember, bool isConstant);
        ListCellStyle CellStyle { get; set; }
        ListCellStyle CurrentStyle { get; set; }
        void ApplyStyle(ListCellStyle style);
    }
}
