/*
 * Exposes workflow global constants, built once per configuration and cached on it. On first use,
 * the constants come from running the workflow in the data config document GlobalConstants.xml.
 * GlobalConstantsOverrides then lets a constant named renvaren_global_constants_connection_uri
 * point at a CRM table whose key and value columns replace the constants' values. GetValue and
 * GetValueType resolve the second path element to a constant and delegate to it, and ToDictionary
 * evaluates all of them. Load and override failures are logged and shown on the top form without
 * stopping construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renvaren.Common;
using Renvaren.Common.Features;
using Renvaren.Workflow;

namespace MobileCrm.UI.Workflow
{
    public class GlobalConstantsVariable : AbstractVariable
    {
        private readonly IDictionary<string, IVariable> m_globalVariables;

        public GlobalConstantsVariable(Configuration config, UsageTracker workflowUsageTracker)
        {
            // A cached value of some other type also makes the as cast yield null, so the
            // constants are rebuilt.
            m_globalVariables = config.GlobalConstants as IDictionary<string, IVariable>;
            if (m_globalVariables == null)
            {
                // read the global constants from data config
                m_globalVariables = new Dictionary<string, IVariable>();

                string workflow = null;
                var name = "GlobalConstants.xml";
                try
                {
                    // try to read the constants from app data config
                    if (!string.IsNullOrEmpty(config.ExternalConfiguration) && config.DataConfigExists(name))
                    {
                        // read from the config
                        using (var reader = config.OpenDataConfig(name)) workflow = reader.ReadToEnd();
                    }

                    // interpret the source document and obtain the global variables
                    object workflowObject = workflow;
                    List<Step> steps = null;
                    // If the document is missing or empty, fails setup, or its run does not return
                    // true, the empty dictionary stays and the override step returns at once.
                    if (!string.IsNullOrEmpty(workflow) &&
                        Engine.Setup(ref workflowObject, out steps))
                    {
                        var info = new WorkflowInfo(WorkflowHost.Unspecified, null, "GlobalConstants", null);
                        var context = new MobileCrmExecutionContext(info, new WorkflowParams(steps, new Dictionary<string, IVariable>(), null, null, workflowUsageTracker));
                        if (context.Execute() == true)
                        {
                            // The workflow's temporary variables become the constants.
                            m_globalVariables = context.TempVariable;
                        }
                    }
                    GlobalConstantsOverrides.Apply(m_globalVariables);
                }
                catch (Exception ex)
                {
                    Data.Logger.LogException(ex);
                    var form = FormManager.Instance?.FindTopForm()?.Form;
                    form?.SayError(ex, false);
                }
                config.GlobalConstants = m_globalVariables;
            }
        }

        public override object GetValue(string[] path)
        {
            // Paths have the form GlobalConstants.Name and so on: path[1] selects the constant and
            // the whole path is passed on, so ["GlobalConstants","MaxItems"] asks the constant
            // MaxItems. Shorter paths and unknown names throw.
            if (path.Length > 1)
            {
                var name = path[1];
                if (m_globalVariables?.TryGetValue(name, out var v) == true)
                {
                    return v.GetValue(path);
                }
            }

            throw new InvalidOperationException($"Invalid global constant name '{string.Join(".", path)}");
        }

        public override CrmType GetValueType(string[] path)
        {
            if (path.Length > 1)
            {
                var name = path[1];
                if (m_globalVariables?.TryGetValue(name, out var v) == true)
                {
                    return v.GetValueType(path);
                }
            }

            throw new InvalidOperationException($"Invalid global constant name '{string.Join(".", path)}");
        }

        public IDictionary<string, object> ToDictionary()
        {
            // Each constant is read with the same two-element path the override step uses.
            return m_globalVariables == null ? null : m_globalVariables.ToDictionary(v => v.Key, v => v.Value.GetValue(new[] { "GlobalConstants", v.Key }));
        }
    }

    public enum GlobalConstantsUriScheme
    {
        Unknown = 0,
        Table = 1
    }

    /// <summary>
    /// The explicit parameterless constructor makes the string defaults apply with new, while
    /// default(...) leaves them null; a connection should therefore be read only after a successful
    /// parse.
    /// </summary>
    public readonly struct GlobalConstantsUriConnection
    {
        public GlobalConstantsUriConnection() { }
        public GlobalConstantsUriScheme Scheme { get; init; }
        public string TableName { get; init; } = string.Empty;
        public string KeyColumn { get; init; } = string.Empty;
        public string ValueColumn { get; init; } = string.Empty;
    }

    public static class GlobalConstantsOverrides
    {
        private const string m_connectionUriConstant = "renvaren_global_constants_connection_uri";
        private const string m_keyParam = "key";
        private const string m_valueParam = "value";
        private const int m_defaultVariableLimit = 500;

        /// <summary>
        /// There is nothing to override when no constants were loaded.
        /// </summary>
        public static void Apply(IDictionary<string, IVariable> variables)
        {
            if (variables == null || variables.Count == 0)
            {
                return;
            }

            LoadOverrides(variables);
        }

        private static void LogError(string message)
        {
            // Reports a configuration problem without throwing: it is logged and shown on the top
            // form, and empty messages are dropped.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            var error = new Exception(message);
            Data.Logger.LogException(error);
            NotifyLoadProblem(error);
        }

        private static void NotifyLoadProblem(Exception error)
        {
            var form = FormManager.Instance?.FindTopForm()?.Form;
            form?.SayError(error, false);
        }

        private static void LoadOverrides(IDictionary<string, IVariable> variables)
        {
            // The connection constant is matched by trimmed, case-insensitive name. If it is
            // absent, FirstOrDefault yields a default pair with a null Value, so the URI is null
            // and nothing happens.
            var connectionUriPair = variables.Where(pair =>
                    string.Equals(pair.Key?.Trim(), m_connectionUriConstant, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
            var connectionUri = (connectionUriPair.Value?.GetValue(new[] { "GlobalConstants", m_connectionUriConstant }) as string)?.Trim();
            if (string.IsNullOrEmpty(connectionUri))
            {
                return;
            }

            // A URI that does not parse is skipped silently, unlike the metadata checks below,
            // which report errors.
            if (!TryParseConnectionUri(connectionUri, out var connection))
            {
                return;
            }

            // Names are lowercased for the metadata lookup and the fetch.
            var tableName = connection.TableName.ToLowerInvariant();
            var keyColumn = connection.KeyColumn.ToLowerInvariant();
            var valueColumn = connection.ValueColumn.ToLowerInvariant();

            if (!Data.Metadata.Entities.TryGetValue(tableName, out var entityMetadata))
            {
                LogError(Localization.Format("GlobalConstantsOverrides.TableNotEnabled", tableName));
                return;
            }

            var connectionValid = true;
            // Both columns are checked before returning so each problem gets its own message; a
            // missing column skips the type check.
            foreach (var requiredColumn in new[] { keyColumn, valueColumn })
            {
                var property = entityMetadata[requiredColumn];
                if (property == null)
                {
                    LogError(Localization.Format("GlobalConstantsOverrides.ColumnNotEnabled", requiredColumn, tableName));
                    connectionValid = false;
                    continue;
                }

                if (property.Type != CrmType.String && property.Type != CrmType.Memo)
                {
                    LogError(Localization.Format("GlobalConstantsOverrides.ColumnNotString", requiredColumn, tableName));
                    connectionValid = false;
                }
            }

            if (!connectionValid)
            {
                return;
            }

            // One row more than the limit is fetched so an overflow can be detected: with the
            // default 500, up to 501 rows are read, and getting 501 throws TooManyRecords. A limit
            // of 0 or less removes both the fetch count and the check.
            var maxRows = FeatureFlags.Instance.GetValue("mcrm_global_constants_table_max_rows", m_defaultVariableLimit);
            var fetch = new Data.FetchXml.Fetch(tableName);
            if (maxRows > 0)
            {
                fetch.Count = (maxRows + 1).ToString(CultureInfo.InvariantCulture);
            }

            fetch.Entity.AddAttribute(keyColumn, false);
            fetch.Entity.AddAttribute(valueColumn, false);
            // When the table has a modified-on column, rows are ordered by it. This decides which
            // of several rows with the same key wins, since only the first one is applied.
            if (!string.IsNullOrEmpty(entityMetadata.ModifiedOnName))
            {
                fetch.Entity.OrderBy(entityMetadata.ModifiedOnName, true);
            }

            var repository = new Data.DynamicRepository(fetch);
            var rows = repository.Execute<Data.DynamicEntity>().ToList();
            if (maxRows > 0 && rows.Count > maxRows)
            {
                // This exception and the failure exception below propagate out of Apply. The
                // GlobalConstantsVariable constructor catches, logs and shows them, and values
                // already set stay in place.
                throw new InvalidOperationException(Localization.Format("GlobalConstantsOverrides.TooManyRecords", tableName, maxRows));
            }

            // Maps trimmed, case-insensitive constant names, leaving out blank names and the
            // connection constant so that no row can overwrite the connection itself.
            var variableMap = variables
                .Where(pair => !string.IsNullOrEmpty(pair.Key?.Trim()) && !string.Equals(pair.Key.Trim(), m_connectionUriConstant, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(pair => pair.Key.Trim(), pair => pair, StringComparer.OrdinalIgnoreCase);
            // Holds the names of constants already set; any later row with the same key is
            // skipped.
            var remaining = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var failedConstants = new List<string>();

            foreach (var row in rows)
            {
                string variableName = null;
                string rowKey = null;

                try
                {
                    rowKey = row.TryGetValue<string>(keyColumn)?.Trim();
                    if (string.IsNullOrEmpty(rowKey))
                    {
                        continue;
                    }

                    if (!variableMap.TryGetValue(rowKey, out var variablePair))
                    {
                        continue;
                    }

                    variableName = variablePair.Key;
                    if (remaining.Contains(variableName))
                    {
                        continue;
                    }

                    // The value is trimmed. A null column value sets the constant to null;
                    // anything else is converted to the constant's own type, so "42" for an
                    // integer constant becomes 42.
                    var rowValue = row.TryGetValue<string>(valueColumn)?.Trim();
                    var path = new[] { "GlobalConstants", variableName };
                    variablePair.Value.SetValue(path, rowValue == null ? null : ConvertValue(variablePair.Value.GetValueType(path), rowValue));
                    remaining.Add(variableName);
                }
                catch (Exception ex)
                {
                    // A failing row is logged and remembered, and the loop goes on with the next
                    // rows. The name reported is the constant's, or the row key if the failure
                    // came before matching.
                    Data.Logger.LogException(ex);
                    var failedConstant = variableName ?? rowKey;
                    if (!string.IsNullOrEmpty(failedConstant))
                    {
                        failedConstants.Add(failedConstant);
                    }
                }

                // Reading stops early once every mapped constant has a value.
                if (remaining.Count == variableMap.Count)
                {
                    break;
                }
            }

            if (failedConstants.Count > 0)
            {
                // All row failures are reported together in one comma-separated message.
                throw new InvalidOperationException(Localization.Format("GlobalConstantsOverrides.FailedConstants", string.Join(", ", failedConstants)));
            }
        }

        private static object ConvertValue(CrmType type, string value)
        {
            if (type == CrmType.DateTime)
            {
                // Dates are parsed with the invariant culture and converted to local time. Text
                // without an offset parses as an unspecified kind, which ToLocalTime treats as
                // UTC, so such stored values are read as UTC.
                return ((DateTime)Convert.ChangeType(value, typeof(DateTime), CultureInfo.InvariantCulture)).ToLocalTime();
            }

            // Text that cannot be converted throws here, and the caller catches it for that row.
            return Convert.ChangeType(value, Data.MetaProperty.GetNativeType(type), CultureInfo.InvariantCulture);
        }

        private static bool TryParseConnectionUri(string connectionUri, out GlobalConstantsUriConnection connection)
        {
            connection = default;

            if (!Uri.TryCreate(connectionUri, UriKind.Absolute, out var uri))
            {
                return false;
            }

            var scheme = ParseScheme(uri.Scheme);
            if (scheme == GlobalConstantsUriScheme.Unknown)
            {
                return false;
            }

            var table = uri.Host.Trim();
            var queryValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Query parameter names are trimmed and matched ignoring case; a repeated name keeps
            // its last value, and a parameter without '=' gets an empty value.
            foreach (var segment in uri.Query.TrimStart('?').Split('&'))
            {
                if (string.IsNullOrEmpty(segment))
                {
                    continue;
                }

                var separatorIndex = segment.IndexOf('=');
                var name = (separatorIndex < 0 ? segment : segment.Substring(0, separatorIndex)).Trim();
                var value = separatorIndex < 0 ? string.Empty : segment.Substring(separatorIndex + 1);
                if (name.Length == 0)
                {
                    continue;
                }

                queryValues[name] = value;
            }

            queryValues.TryGetValue(m_keyParam, out var key);
            queryValues.TryGetValue(m_valueParam, out var valueColumn);
            key = (key ?? string.Empty).Trim();
            valueColumn = (valueColumn ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(valueColumn))
            {
                return false;
            }

            connection = new GlobalConstantsUriConnection
            {
                Scheme = scheme,
                TableName = table,
                KeyColumn = key,
                ValueColumn = valueColumn
            };
            return true;
        }

        private static GlobalConstantsUriScheme ParseScheme(string scheme)
        {
            // Only table is recognized, ignoring case and surrounding spaces.
            if (scheme?.Trim().ToLowerInvariant() == "table")
            {
                return GlobalConstantsUriScheme.Table;
            }

            return GlobalConstantsUriScheme.Unknown;
        }
    }
}
