/*
 * Lets a detail item take over how its enabled state is set.
 */
namespace Renvaren.UI.WindowsMobile
{
    internal interface ISpecialDetailItem
    {
        void OverrideSetIsEnabled(bool enable);
    }
}
