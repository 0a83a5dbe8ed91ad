/*
 * Adds workflow variables, declared in a view definition, as custom properties on each row entity
 * of a list. The outer class keeps one parser per view name, creating it the first time a view is
 * seen and caching null for views without variables, so each view definition is requested once
 * until Clear. The inner class parses a "CustomVars;name:Type;..." string into (name, type,
 * default) entries and adds them to each row.
 */
using Renvaren.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;

namespace MobileCrm.UI
{
	/// <summary>
	/// Responsible for setting the WF variables to record upfront so that it can be accessed by the WF.
	/// </summary>
	internal class ListWorkflowVariableManager
	{
		private readonly Func<string, ViewDefinition> _getViewDefinitionDelegate;
		private readonly Dictionary<string, ViewWorkflowVariableManager> _viewVarManagers = new Dictionary<string, ViewWorkflowVariableManager>();

		public ListWorkflowVariableManager(Func<string, ViewDefinition> getViewDefinitionDelegate)
		{
			_getViewDefinitionDelegate = getViewDefinitionDelegate;
		}

		public void AddVariablesToEntity(string viewName, DynamicEntity rowEntity)
		{
			if (viewName == null)
				return;

			// A null manager is cached too, so views without variables skip the lookup on later
			// rows.
			if (!_viewVarManagers.TryGetValue(viewName, out var viewMngr))
			{
				var viewDef = _getViewDefinitionDelegate(viewName);
				viewMngr = string.IsNullOrEmpty(viewDef?.WorkflowVariables) ? null : new ViewWorkflowVariableManager(viewDef.WorkflowVariables);
				_viewVarManagers[viewName] = viewMngr;
			}
			viewMngr?.AddVariablesToEntity(rowEntity);
		}

		public void Clear()
		{
			_viewVarManagers.Clear();
		}

		private class ViewWorkflowVariableManager
		{
			private const string SharedPrefix = "Shared.";
			private readonly List<(string, CrmType, object)> _workflowVariableDefinitions;

			public ViewWorkflowVariableManager(string config)
			{
				_workflowVariableDefinitions = LoadVariableDefinitions(config);
			}

			public void AddVariablesToEntity(DynamicEntity rowEntity)
			{
				foreach (var (varName, varCrmType, defaultPropValue) in _workflowVariableDefinitions)
				{
					object condition = defaultPropValue;
					var varName2 = varName;

					// Names such as "Shared.Total" become "Total" and are added only when the row
					// lacks that property; the length check leaves the bare text "Shared." as an
					// unchanged name.
					if (varName.Length > SharedPrefix.Length && varName.StartsWith(SharedPrefix, StringComparison.Ordinal))
					{
						varName2 = varName.Substring(SharedPrefix.Length);

						// The pattern counts a property as present only when its Key is non-null,
						// which also rules out a default element returned by FirstOrDefault.
						if (rowEntity.CustomProperties?.FirstOrDefault(cp => cp.Key == varName2) is { Key: { } })
							continue;
					}
					rowEntity.AddCustomProperty(varName2, condition, varCrmType);
				}
			}

			private static List<(string name, CrmType crmType, object defaultPropValue)> LoadVariableDefinitions(string config)
			{
				var list = new List<(string, CrmType, object)>();
				if (config?.StartsWith("CustomVars") == true)
				{
					string[] segments = config.Split(';');

					// Index 0 holds the "CustomVars" marker and is skipped; entries without a
					// colon or with an unparsable type are dropped.
					for (int i = 1; i < segments.Length; i++)
					{
						string[] nameAndType = segments[i].Split(':');
						if (nameAndType.Length > 1)
						{
							string varName = nameAndType[0];
							if (Enum.TryParse<CrmType>(nameAndType[1], out var varCrmType))
							{
								// MultiSelectPicklist variables start with an empty list, and all
								// other types start with null.
								var cond = varCrmType == CrmType.MultiSelectPicklist ? new List<string>() : null;
								list.Add((varName, varCrmType, cond));
							}
						}
					}
				}
				return list;
			}
		}
	}
}
