/*
 * Extends IDetailItem with two Load overloads, the second also taking a height.
 */
namespace Renvaren.UI
{
    public interface IWSDetailItemPanel : IDetailItem
    {
        void Load(object view, object parent);
        void Load(object view, object parent, int height);
    }
}
