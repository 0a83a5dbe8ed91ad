using System.Collections.Generic;
using MobileCrm.UI;

namespace MobileCrm.Salesforce.Common.Controllers;

/// <summary>
/// Utilities for preparing <see cref="FormCommand"/> instances for use.
/// </summary>
/// <remarks>Do not reference this class from more than one assembly, doing so will cause copies of this extension to be duplicated in the build.</remarks>
internal static class FormCommandExtensions
{
    /// <summary>
    /// Helper method to replace a form command if it exists. 
    /// </summary>
    /// <param name="existingCommands">Existing commands.</param>
    /// <param name="command">Command that will replace the command with matching Name.</param>
    public static void ReplaceCommand(this List<FormCommand> existingCommands, FormCommand command)
    {
        UpdateCommand(existingCommands, command, false);
    }

    /// <summary>
    /// Helper method to replace a form command if it exists, else to add the new command. 
    /// </summary>
    /// <param name="existingCommands">Existing commands.</param>
    /// <param name="command">Command that will replace the command with matching Name.</param>
    public static void AddOrReplaceCommand(this List<FormCommand> existingCommands, FormCommand command)
    {
        UpdateCommand(existingCommands, command, true);
    }

    /// <summary>
    /// Helper method to update a form command. 
    /// </summary>
    /// <param name="existingCommands">Existing commands.</param>
    /// <param name="command">Command that will replace the command with matching Name.</param>
    /// <param name="addIfNotPresent">Whether to add the new command if no command with the same name is present in the <paramref name="existingCommands"/></param>
    private static void UpdateCommand(this List<FormCommand> existingCommands, FormCommand command, bool addIfNotPresent)
    {
        // A null list is ignored, so callers may pass command lists that were never created.
        if (existingCommands == null)
            return;

        // Only the first command with a matching name is replaced; any later duplicates stay in
        // the list.
        var index = existingCommands.IndexOf(c => c.Name == command.Name);
        if (index >= 0)
        {
            var replacedCommand = existingCommands[index];
            // The existing label is kept so a replacement shows the same text; an empty label on
            // the old command leaves the new command's own label.
            if (!string.IsNullOrEmpty(replacedCommand.Label))
                command.Label = replacedCommand.Label;
            // Inserting before removing keeps the command at the same position, so the toolbar
            // order does not change.
            existingCommands.Insert(index, command);
            existingCommands.RemoveAt(index + 1);
        }
        else if (addIfNotPresent)
        {
            // Without a match the command goes to the end of the list, after every existing
            // command.
            existingCommands.Add(command);
        }
    }
}
