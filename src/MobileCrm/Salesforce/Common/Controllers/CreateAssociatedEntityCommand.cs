using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.UI;

namespace MobileCrm.Salesforce.Common.Controllers;

/// <summary>
/// A command that will create and associate a new entity.
/// </summary>
public sealed class CreateAssociatedEntityCommand : FlexibleCommand
{
    private readonly string _sourceEntityName;
    private readonly string _sourcePropertyName;
    private readonly Func<IReference> _getTargetReferenceDelegate;
    private readonly Func<Dictionary<string, object>> _optionsGenerator;
    /// <summary>
    /// Null until first asked; afterwards the metadata result is cached for the life of this
    /// command.
    /// </summary>
    private bool? _canExecuteInternal;

    /// <summary>
    /// Initializes a new instance of the <see cref="CreateAssociatedEntityCommand"/> class.
    /// </summary>
    /// <param name="name">Command name.</param>
    /// <param name="sourceEntityName">Name of the entity being created.</param>
    /// <param name="sourcePropertyName">Name of the property being set on the new entity.</param>
    /// <param name="getTargetReferenceDelegate">Method that return a reference to the parent entity. Due to Salesforce, this value should be WhatId or WhoId of the new entity.</param>
    /// <param name="executeOverride">If set, the method will be executed when the command is pressed.</param>
    /// <param name="canExecuteDecorator">If set, the method will be used to determine if the command can be executed.</param>
    /// <param name="optionsGenerator">A method that gathers the properties set on dialog invocation.</param>
    public CreateAssociatedEntityCommand(
        string name,
        string sourceEntityName,
        string sourcePropertyName,
        Func<IReference> getTargetReferenceDelegate,
        Action executeOverride = null,
        Func<bool> canExecuteDecorator = null,
        Func<Dictionary<string, object>> optionsGenerator = null)
        : base(name, executeOverride, canExecuteDecorator)
    {
        _sourcePropertyName = sourcePropertyName;
        _sourceEntityName = sourceEntityName;
        _getTargetReferenceDelegate = getTargetReferenceDelegate;
        _optionsGenerator = optionsGenerator;
    }

    /// <summary>
    /// Base implementation make this command execute only if the new entity is editable.
    /// </summary>
    /// <returns>Flag indicating if the command can be executed.</returns>
    protected override bool CanExecuteInternal()
    {
        // Metadata is queried only once, so later changes to create permission or property
        // enablement are not seen by this instance.
        if (!_canExecuteInternal.HasValue)
            _canExecuteInternal = Metadata.CanCreateEntity(_sourceEntityName) && Metadata.IsPropertyEnabled(_sourceEntityName, _sourcePropertyName);
        return _canExecuteInternal.Value;
    }

    /// <summary>
    /// Base implementation that opens a dialog for creating a new entity with the options from <see cref="_optionsGenerator"/>.
    /// </summary>
    protected override void ExecuteInternal()
    {
        // Checked again here because ExecuteInternal can be reached without the caller first
        // consulting CanExecute.
        if (CanExecute)
        {
            //ensure the new entity is set to an existing parent
            IReference targetReference = _getTargetReferenceDelegate != null ? _getTargetReferenceDelegate() : null;
            // Creation is blocked only when the parent is an unsaved DynamicEntity and the new
            // entity type is downstream of it in the sales process; in every other case, including
            // a null reference, the dialog opens.
            if (targetReference is DynamicEntity targetEntityExisting && targetEntityExisting.IsDirty && MobileCrm.Data.WebService.Salesforce.SalesforceSchema.GetDownstreamEntitiesInSalesProcess(targetEntityExisting.EntityName).Contains(_sourceEntityName))
            {
                var form = FormManager.Instance.FindTopForm();
                // The message goes to the top form when one exists; if none is found the command
                // still returns without creating anything.
                form?.Form.SayLocalizedText("PleaseSaveData");
                return;
            }

            // Options are generated at execution time, so they reflect the form state when the
            // button is pressed; a null generator passes null options.
            var options = _optionsGenerator?.Invoke();

            //call the method top open a new dialog
            SalesforceEntityForm<Model.Task>.ShowNewRelatedEntityDialog(targetReference, _sourceEntityName, _sourcePropertyName, options);
        }
    }
}
