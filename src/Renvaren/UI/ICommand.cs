/*
 * A named, labelled action that Execute runs.
 */
namespace Renvaren.UI
{
    public interface ICommand
    {
        string Label { get; }

        string Name { get; }

        void Execute();
    }
}
