/*
 * Six holographic scene commands, numbered from Add 0 to DiscardChanges 5.
 */
namespace Renvaren.UI
{
    public enum HoloSceneCommand
    {
        Add,
        Edit,
        Place,
        Take,
        Save,
        DiscardChanges,
    }
}
