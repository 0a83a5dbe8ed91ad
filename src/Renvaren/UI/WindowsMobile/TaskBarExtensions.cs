/*
 * Enums of single-bit values: thumbnail button fields and taskbar progress states, where 0 means
 * no progress.
 */
namespace Renvaren.UI.WindowsMobile
{
    public enum THUMBBUTTONMASK
    {
        THB_BITMAP = 1,
        THB_ICON = 2,
        THB_TOOLTIP = 4,
        THB_FLAGS = 8
    }

    public enum TBPFLAG
    {
        TBPF_NOPROGRESS = 0,
        TBPF_INDETERMINATE = 1,
        TBPF_NORMAL = 2,
        TBPF_ERROR = 4,
        TBPF_PAUSED = 8
    }
}
