using System;

namespace Renvaren.UI
{
    /// <summary>
    /// Represents platform-specific UI view for editing a value.
    /// </summary>
    public interface ICustomEditor
    {
        /// <summary>
        /// Occurs when user press a "save" action button in an editor UI
        /// </summary>
        event EventHandler OnSave;

        /// <summary>
        /// Shows custom editor as a modal dialog. Implementor is recommended to throw if modal window is already shown. 
        /// i.e. NxView editor for location service on WM allows only one active editor
        /// </summary>
        /// <exception cref="InvalidOperationException">There's already modal view shown</exception>
        void ShowModal(IForm owner);

        /// <summary>
        /// Text representation of the edited value.
        /// </summary>
        string Text { get; }
    }
}
