/*
 * A command with a Name, a CanExecute flag that callers can check, and Execute.
 */
namespace MobileCrm.Salesforce.Common.Controllers
{
    public interface IActiveCommand
    {
        string Name { get; }
        bool CanExecute { get; }
        void Execute();
    }
}
