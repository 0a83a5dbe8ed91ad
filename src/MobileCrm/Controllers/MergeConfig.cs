/*
 * Reads the per-entity merge rules from the MergeSetup.csv data config file and serves them by
 * property name to the conflict merge form. The constructor finds the header row whose first field
 * is "#" and whose second is the entity name. It then turns each following row into a
 * MergeConfigItem, up to the next "#" row or a row with fewer than two fields. Rows with an
 * unknown option, and hidden or readonly rows without a winner, are dropped and reported together
 * in one log entry and one message box.
 */
using MobileCrm.Controllers;
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.Data;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MobileCrm.Controllers
{
    internal class MergeConfig
    {
        /// <summary>
        /// Holds only rows that passed validation, with lower-cased property names because each
        /// data row is lower-cased before splitting.
        /// </summary>
        private List<MergeConfigItem> m_mergeConfigItems;
        private const string FileName = "MergeSetup.csv";

        /// <summary>
        /// mergeForm is used only to show the error dialog on its Form. Any exception is caught
        /// here and leaves the items added before it in place.
        /// </summary>
        internal MergeConfig(string entityName, SyncConflictMergeForm mergeForm, Configuration config)
        {
            m_mergeConfigItems = new List<MergeConfigItem>();
            try
            {
                if (config.DataConfigExists(FileName))
                {
                    string line;
                    bool found = false;
                    var invalidFields = new StringBuilder();
                    var invalidFieldsCount = 0;
                    using (var sr = config.OpenDataConfig(FileName))
                    {
                        while ((line = sr.ReadLine()) != null)
                        {
                            string[] s = line.Split(';');
                            // The header match is case-sensitive because header lines, unlike data
                            // rows, are not lower-cased.
                            if (s.Length > 1 && s[0] == "#" && s[1] == entityName)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (found)
                        {
                            while ((line = sr.ReadLine()) != null)
                            {
                                // Lower-casing makes option keywords and property names
                                // case-insensitive in the file. An empty line splits into a single
                                // field and so also ends the section.
                                var row = line.ToLower().Split(';');
                                if (row.Length < 2 || row[0] == "#") // break between entities
                                    break;
                                string invalidName = null;
                                string name = row[0];
                                if (!string.IsNullOrEmpty(name))
                                {
                                    var item = new MergeConfigItem() { PropertyName = name };
                                    // Options apply in order, so a later winner overrides an
                                    // earlier one: "name;serverwins;devicewins" ends with Strategy
                                    // 2. An empty field, such as after a trailing semicolon, falls
                                    // to default and marks the row invalid.
                                    for (int i = 1; i < row.Length; i++)
                                    {
                                        switch (row[i])
                                        {
                                            case "hide":
                                                item.IsHidden = true;
                                                continue;
                                            case "readonly":
                                                item.IsReadonly = true;
                                                continue;
                                            case "serverwins":
                                                // The merge form reads 1 as server wins and 2 as
                                                // device wins. A Strategy of 0 lets the user choose.
                                                item.Strategy = 1;
                                                continue;
                                            case "devicewins":
                                                item.Strategy = 2;
                                                continue;
                                            default:
                                                invalidName = name;
                                                continue;
                                        }
                                    }
                                    if (item.IsHidden || item.IsReadonly)
                                    {
                                        // hidden or readonly fields need an automatic strategy
                                        if (item.Strategy == 0)
                                            invalidName = name;
                                    }
                                    //log invalid configuration fileds
                                    if (null != invalidName )
                                    {
                                        // At most four invalid rows are counted. The first three
                                        // are listed as entity.name, the fourth adds "  ..." and
                                        // later ones are dropped silently, so six bad rows give
                                        // three names plus "...".
                                        if (invalidFieldsCount < 4)
                                        {
                                            invalidFieldsCount +=1;
                                            if (invalidFieldsCount == 4)
                                            {
                                                invalidFields.AppendLine("  ...");
                                            }
                                            else
                                            {
                                                invalidFields.AppendLine("  " + entityName + "." + invalidName);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        m_mergeConfigItems.Add(item);
                                    }
                                }
                            }
                        }
                        // Reported only after the whole section has been read. The dialog's
                        // callback does nothing.
                        if (invalidFieldsCount > 0)
                        {
                            var message = "Failed to read merge config, some settings might be ignored.\n" + "Invalid setup for fields:\n";
                            message += invalidFields.ToString();
                            MobileCrm.UI.FormExtensions.Log(message, false);
                            mergeForm.Form.MessageBox((x) =>  { return; }, message, true, null,  Localization.Get("Cmd.Ok"));
                        }
                    }
                }
            }
            catch (Exception ex )
            {
                // Every failure is logged, but the user sees a dialog only when the message equals
                // this exact text.
                MobileCrm.UI.FormExtensions.Log("Failed to read merge config. " + ex?.ToString(), false);
                // end user inform only about syntax error that is our main interest 
                if (ex.Message == "Invalid merge configuration file.")
                {
                    mergeForm.Form.MessageBox((x) => { return; }, ex.ExceptionToString(), true, null, Localization.Get("Cmd.Ok"));
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the stored lower-cased names.
        /// </summary>
        internal MergeConfigItem GetPropertyConfig(string propertyName)
        {
            return m_mergeConfigItems.FirstOrDefault(x => x.PropertyName == propertyName);
        }
    }
}
