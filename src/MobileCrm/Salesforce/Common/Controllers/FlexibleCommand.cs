using System;
using MobileCrm.UI;

namespace MobileCrm.Salesforce.Common.Controllers;

/// <summary>
/// Command that can be enabled or extended at runtime.
/// </summary>
public class FlexibleCommand : FormCommand, IActiveCommand
{
    /// <summary>
    /// If the method returns false the command will not be executable.
    /// </summary>
    private readonly Func<bool> _canExecuteDecorator;

    /// <summary>
    /// Logic that will be run when the command is executed.
    /// </summary>
    private readonly Action _executeOverride;

    /// <summary>
    /// Initializes a new instance of the <see cref="FlexibleCommand"/> class.
    /// </summary>
    /// <param name="name">Name of the command.</param>
    /// <param name="executeOverride">If set, this logic will run when the command is executed.</param>
    /// <param name="canExecuteDecorator">If set, the method will be run to determine whether the command can be executed.</param>
    public FlexibleCommand(string name, Action executeOverride, Func<bool> canExecuteDecorator = null)
    {
        Name = name;
        _canExecuteDecorator = canExecuteDecorator;
        _executeOverride = executeOverride;
        //Some information about command has to be available for tsg report even if navigation bar commands are disabled on given layout.
        //Because of that, no command of this type should be localized using Command.LabelKey, in which case Label property wouldn't be set.
        Label = Localization.Get("Cmd", name);
    }

    /// <summary>
    /// Gets a value indicating whether this command can be executed.
    /// </summary>
    public bool CanExecute
    {
        get
        {
            // The delegate is read once into a local so the null check and the call use the same
            // value.
            var decorator = _canExecuteDecorator;
            // The decorator can only narrow the result: both it and the subclass check must return
            // true. When the decorator returns false, CanExecuteInternal is not called.
            return decorator == null
                ? CanExecuteInternal()
                : decorator() && CanExecuteInternal();
        }
    }

    /// <summary>
    /// Returns a value indicating whether this command can be executed.
    /// Base implementation is just to respect other properties of the command.
    /// </summary>
    /// <returns>Flag indicating if the command can be executed.</returns>
    protected virtual bool CanExecuteInternal() => true;

    /// <summary>
    /// Executes the command, perform the default task or call the execute override if defined.
    /// </summary>
    public void Execute()
    {
        // An override replaces ExecuteInternal entirely rather than running alongside it, so
        // subclass logic never runs while an override is set.
        var execute = _executeOverride;
        if (execute != null)
        {
            execute();
        }
        else
        {
            // The base ExecuteInternal does nothing, so a plain FlexibleCommand without an
            // override has no effect when executed.
            ExecuteInternal();
        }
    }

    /// <summary>
    /// Base implementation takes no action.
    /// </summary>
    protected virtual void ExecuteInternal()
    {
    }

    #region IActiveCommand

    /// <summary>
    /// Explicit implementation maps the interface's Name onto the FormCommand Name set in the
    /// constructor.
    /// </summary>
    string IActiveCommand.Name => Name;

    #endregion IActiveCommand
}
