/*
 * Tests lookup fields with two fixtures. The first builds a WinForms detail view holding one link
 * item whose handler records clicks. It then sends a mouse down and up near the item's right edge
 * through Control's protected handlers. The second copies the first-start database and metadata
 * into a temporary customization folder, appends field-service entities to the metadata and
 * creates their tables on the opened demo database. Small subclasses call the protected query
 * builders of the asset and equipment lists, and the tests inspect the Fetch those builders fill,
 * or the unit CreateDefaultTasks sets on a service call. Dispose shuts the database down and
 * removes the temporary storage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using Renvaren.UI;
using Renvaren.UI.WindowsMobile;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// Lookups: a click on a lookup field of an edit form (the platform's link item) reaches the
    /// field's handler, which opens the record picker.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class LookupTests
    {
        /// <summary>
        /// Records each click as "text" or "picker" depending on textClick, and shows a prompt in
        /// place of a null value.
        /// </summary>
        class Lookup : IDetailViewItemDelegate
        {
            public readonly List<string> Clicks = new List<string>();
            public void OnClick(object value, bool textClick) { Clicks.Add(textClick ? "text" : "picker"); }
            public string FormatValue(object value) => value == null ? "Click to select" : value.ToString();
        }

        /// <summary>
        /// xUnit constructs the class for each test, so every test gets the platform, the form
        /// factory and a default app style.
        /// </summary>
        public LookupTests()
        {
            Renvaren.UI.WindowsMobile.Platform.Initialize(typeof(AppSettings).Assembly);
            Renvaren.UI.WindowsMobile.FormFactory.Intialize(typeof(AppSettings).Assembly, "Images.MonoTouch", null);
            Renvaren.UI.Platform.Instance.AppStyle = Renvaren.UI.Platform.CreateAppStyleDelegate();
            Renvaren.UI.Platform.Instance.AppStyle.SetDefault(true);
        }

        [Fact]
        public void ClickOnTheLookupFieldOpensThePicker()
        {
            // The fixed client size gives the docked view real bounds, so the item has bounds to
            // click in.
            using (var form = new Form { ClientSize = new Size(400, 300) })
            {
                var view = new DetailViewEx { Dock = DockStyle.Fill };
                form.Controls.Add(view);
                var link = (IDetailItemLink)view.CreateItem(typeof(IDetailItemLink));
                var lookup = new Lookup();
                link.Handler = lookup;
                link.IsEnabled = true;
                view.InsertItem(0, link, null);
                form.Show();

                // The click point is 10 pixels inside the item's right edge, at half its height,
                // and the test expects it to count as a picker click.
                Rectangle r = view.GetItemBounds(view.Items[0]);
                var at = new MouseEventArgs(MouseButtons.Left, 1, r.Right - 10, r.Top + r.Height / 2, 0);
                // Mouse down and then mouse up are raised by invoking Control's protected handlers
                // through reflection, with no real input.
                foreach (string name in new[] { "OnMouseDown", "OnMouseUp" })
                    typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { at });

                // Exactly one click must reach the handler, and it must be reported as a picker
                // click.
                Assert.Equal(new[] { "picker" }, lookup.Clicks);
            }
        }
    }

    /// <summary>
    /// Lookup lists of the field-service records: the query that a lookup list builds from the record it
    /// was opened from. Storage: the program's first-start configuration and demo database, with the field-service
    /// entities the lists read added to its metadata and database.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class FieldLookupTests : IDisposable
    {
        /// <summary>
        /// A folder name unique to each instance, so runs don't share storage; Dispose deletes it.
        /// </summary>
        readonly string m_storage = Path.Combine(Path.GetTempPath(), "MobileCrmLookupTests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Text appended after a newline to the shipped metadata file: each entity begins with an @
        /// line, followed by one line per attribute, and ends with the field-service entities the
        /// lists and tests read.
        /// </summary>
        const string FieldMetadata =
            "@setupoption;id;name;10101;0;0\nid;1;13;;;;;\nname;0;16;;;;;\noptionvalue;0;16;;;;;\n" +
            "@taskstatus;id;name;10102;0;0\nid;1;13;;;;;\nname;0;16;;;;;\n" +
            "@equipment;id;name;10103;0;0\nid;1;13;;;;;\nname;0;16;;;;;\ngpequipmentid;0;16;;;;;\n" +
            "@fs_workorder;fs_workorderid;name;10104;0;0\nfs_workorderid;1;13;;;;;\nname;0;16;;;;;\ncustomerid;0;7;;;;;account\n" +
            "@fs_workorderincident;fs_workorderincidentid;name;10105;0;0\nfs_workorderincidentid;1;13;;;;;\nname;0;16;;;;;\nworkorderid;0;7;;;;;fs_workorder\n" +
            "@fs_asset;fs_assetid;name;10106;0;0\nfs_assetid;1;13;;;;;\nname;0;16;;;;;\ncustomerid;0;7;;;;;account\n" +
            "@laborexpense;id;name;10107;0;0\nid;1;13;;;;;\nname;0;16;;;;;\nappointmentid;0;7;;;;;appointment\n" +
            "@servicecall;id;name;10108;0;0\nid;1;13;;;;;\nname;0;16;;;;;\nlocationid;0;7;;;;;location\ngpservicecallid;0;16;;;;;\ngpequipmentid;0;16;;;;;\n" +
            "@task;id;name;10109;0;0\nid;1;13;;;;;\nname;0;16;;;;;\nservicecallid;0;7;;;;;servicecall\ngpequipmentid;0;16;;;;;\n" +
            "description;0;8;;;;;\ncompletiondate;0;2;;;;;\nequipmentid;0;7;;;;;equipment\ntaskstatusid;0;7;;;;;taskstatus\ngpservicecallid;0;16;;;;;\ngpsublocationid;0;16;;;;;\n" +
            "gpsubtaskcode;0;16;;;;;\ngpsubtasklinenumber;0;5;;;;;\ngptaskcode;0;16;;;;;\ngptasklevel;0;16;;;;;\ngptasklinenumber;0;5;;;;;\ngptasklistid;0;16;;;;;\nrecordlevel;0;5;;;;;\n";

        /// <summary>
        /// SQL run on the demo database after it is opened. It creates tables for setup options,
        /// task statuses, work orders and service calls, and it drops the task table and creates it
        /// again with the field-service columns. Each reference column has a matching Target
        /// column, which the task INSERTs below fill with the target entity name.
        /// </summary>
        const string FieldSchema =
            "CREATE TABLE [setupoption] ([id] UNIQUEIDENTIFIER NOT NULL CONSTRAINT PK_setupoption PRIMARY KEY, [name] NVARCHAR(400) COLLATE NOCASE NULL, [optionvalue] NVARCHAR(400) COLLATE NOCASE NULL, [versionnumber] BIGINT NULL);\n\n" +
            "CREATE TABLE [taskstatus] ([id] UNIQUEIDENTIFIER NOT NULL CONSTRAINT PK_taskstatus PRIMARY KEY, [name] NVARCHAR(400) COLLATE NOCASE NULL, [versionnumber] BIGINT NULL);\n\n" +
            "CREATE TABLE [fs_workorder] ([fs_workorderid] UNIQUEIDENTIFIER NOT NULL CONSTRAINT PK_fs_workorder PRIMARY KEY, [name] NVARCHAR(400) COLLATE NOCASE NULL, [customerid] UNIQUEIDENTIFIER NULL, [customeridTarget] NVARCHAR(100) NULL COLLATE NOCASE, [versionnumber] BIGINT NULL);\n\n" +
            "CREATE TABLE [servicecall] ([id] UNIQUEIDENTIFIER NOT NULL CONSTRAINT PK_servicecall PRIMARY KEY, [name] NVARCHAR(400) COLLATE NOCASE NULL, [locationid] UNIQUEIDENTIFIER NULL, [locationidTarget] NVARCHAR(100) NULL COLLATE NOCASE, [gpservicecallid] NVARCHAR(400) COLLATE NOCASE NULL, [gpequipmentid] NVARCHAR(400) COLLATE NOCASE NULL, [versionnumber] BIGINT NULL);\n\n" +
            "DROP TABLE [task];\n\nCREATE TABLE [task] ([id] UNIQUEIDENTIFIER NOT NULL CONSTRAINT PK_task PRIMARY KEY, [name] NVARCHAR(400) COLLATE NOCASE NULL, [servicecallid] UNIQUEIDENTIFIER NULL, [servicecallidTarget] NVARCHAR(100) NULL COLLATE NOCASE, [gpequipmentid] NVARCHAR(400) COLLATE NOCASE NULL, " +
            "[description] NTEXT NULL, [completiondate] DATETIME NULL, [equipmentid] UNIQUEIDENTIFIER NULL, [equipmentidTarget] NVARCHAR(100) NULL COLLATE NOCASE, [taskstatusid] UNIQUEIDENTIFIER NULL, [taskstatusidTarget] NVARCHAR(100) NULL COLLATE NOCASE, " +
            "[gpservicecallid] NVARCHAR(400) COLLATE NOCASE NULL, [gpsublocationid] NVARCHAR(400) COLLATE NOCASE NULL, [gpsubtaskcode] NVARCHAR(400) COLLATE NOCASE NULL, [gpsubtasklinenumber] INT NULL, [gptaskcode] NVARCHAR(400) COLLATE NOCASE NULL, " +
            "[gptasklevel] NVARCHAR(400) COLLATE NOCASE NULL, [gptasklinenumber] INT NULL, [gptasklistid] NVARCHAR(400) COLLATE NOCASE NULL, [recordlevel] INT NULL, [versionnumber] BIGINT NULL);\n";

        /// <summary>
        /// Exposes the asset list's protected CustomizeQuery, called with null search text.
        /// </summary>
        class AssetLookup : MobileCrm.Controllers.Field.AssetList
        {
            public void Query(Fetch fetch) => CustomizeQuery(null, fetch);
        }

        /// <summary>
        /// Exposes the equipment list's protected CustomizeQuery, setting the list view first.
        /// </summary>
        class EquipmentLookup : MobileCrm.Controllers.DalveRo.EquipmentList
        {
            public void Query(IFilterListView view, string filterText, Fetch fetch)
            {
                // The view is assigned before the query is built, so the query sees the view the
                // test prepared, such as one captioned with the unassigned view's name.
                ListView = view;
                CustomizeQuery(filterText, fetch);
            }
        }

        public FieldLookupTests()
        {
            Configuration.Initialize(typeof(AppSettings).Assembly, null, typeof(AppSettings), null, m_storage);
            var config = Configuration.Instance;
            // Legacy configuration is read from the MobileCrm.LegacyV1.zip resource embedded in
            // the application assembly.
            config.InitializeLegacyConfig(() => typeof(AppSettings).Assembly.GetManifestResourceStream("MobileCrm.LegacyV1.zip"));
            string customization = Path.Combine(m_storage, "Customization");
            Directory.CreateDirectory(customization);
            // Copies the database and metadata files from the data configuration into the
            // customization folder; only the metadata file gets the field-service entities
            // appended.
            foreach (var name in new[] { "Database.sqlite", Metadata.FileName })
            {
                using (var reader = config.OpenDataConfig(name))
                    File.WriteAllText(Path.Combine(customization, name), reader.ReadToEnd() + (name == Metadata.FileName ? "\n" + FieldMetadata : ""));
            }
            // The configuration now points at the copied folder, and the metadata cache is
            // cleared, so the next metadata read includes the appended entities.
            config.CustomizationDirectory = customization;
            Metadata.ClearCache();
            Localization.Initialize(config);
            AppDatabase.Initialize();
            // The first start installs the demo database; the field-service tables are added to it.
            AppDatabase.EnsureOpen();
            // The schema runs only after EnsureOpen, on the database it opened, so the task table
            // it drops already exists.
            Renvaren.Data.Database.Instance.ExecuteScript(FieldSchema);
            Renvaren.UI.WindowsMobile.Platform.Initialize(typeof(AppSettings).Assembly);
            Renvaren.UI.WindowsMobile.FormFactory.Intialize(typeof(AppSettings).Assembly, "Images.MonoTouch", null);
            Renvaren.UI.Platform.Instance.AppStyle = Renvaren.UI.Platform.CreateAppStyleDelegate();
            Renvaren.UI.Platform.Instance.AppStyle.SetDefault(true);
        }

        public void Dispose()
        {
            // The database is shut down before its folder is deleted; an IOException from the
            // delete is swallowed so cleanup can't fail the test.
            AppDatabase.Shutdown();
            Metadata.ClearCache();
            try { Directory.Delete(m_storage, true); } catch (IOException) { }
        }

        [Fact]
        public void AssetLookupFromASavedRecordIsNarrowedToItsWorkOrdersCustomer()
        {
            var customer = new DynamicEntity("account");
            customer.InitializeNewEntity();
            customer.TrySetValue("name", "Contoso");
            // The customer and work order are saved, so the asset list can follow the chain from
            // incident to work order to customer.
            customer.Save();
            var workOrder = new DynamicEntity("fs_workorder");
            workOrder.InitializeNewEntity();
            workOrder.TrySetValue("name", "WO-1");
            workOrder.TrySetValue("customerid", new Reference(customer.Id, "account", "Contoso"));
            workOrder.Save();

            // The incident as a loaded record holds it: its work order is a reference.
            var incident = new DynamicEntity("fs_workorderincident");
            incident.InitializeNewEntity();
            incident.TrySetValue("workorderid", new Reference(workOrder.Id, "fs_workorder", "WO-1"));

            // The lookup is opened from the incident's assetid relationship; the incident itself
            // is never saved.
            var list = new AssetLookup { LookupSource = new Relationship("assetid") { Target = incident } };
            var fetch = new Fetch("fs_asset");
            list.Query(fetch);

            // The filled fetch must hold a customerid condition equal to the saved customer's id,
            // reached through the work order the incident refers to.
            Assert.Contains(fetch.Entity.Filter.Conditions, c => c.Attribute == "customerid" && customer.Id.Equals(c.Value));
        }

        [Fact]
        public void EquipmentLookupFromConsumedInventoryKeepsTheSearchTextWhenQueriedAgain()
        {
            using (var form = new Renvaren.UI.WindowsMobile.BaseForm())
            {
                // The form creates the filter list view that the equipment list reads.
                var view = (IFilterListView)form.CreateView(typeof(IFilterListView), "equipment", "Equipment");
                var list = new EquipmentLookup { LookupSource = new Relationship("equipmentid") };
                // Opened from a consumed inventory; its first query has retargeted the lookup to the service call.
                typeof(MobileCrm.Controllers.DalveRo.EquipmentList).GetField("_isFromConsumedInventory", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(list, true);
                list.LookupSource.Target = new Reference(Guid.NewGuid(), "servicecall", "Call 1");

                var fetch = new Fetch("equipment");
                list.Query(view, "pump", fetch);

                // After querying again, the serialized fetch must still contain the search text.
                Assert.Contains("pump", fetch.Serialize());
            }
        }

        [Fact]
        public void UnassignedEquipmentOfAServiceCallWithoutALocationLeavesOutTheAssignedUnits()
        {
            // A saved call with no location, and a task of it that has unit EQ-7 assigned.
            var call = new MobileCrm.Model.servicecall();
            call.InitializeNewEntity();
            call.TrySetValue("name", "Call 1");
            call.Save();
            // The task row is inserted through SQL, linked to the call by id and target name, with
            // unit EQ-7 in gpequipmentid.
            Renvaren.Data.Database.Instance.ExecuteNonQuery("INSERT INTO [task] ([id], [name], [servicecallid], [servicecallidTarget], [gpequipmentid]) VALUES (?, 'Repair', ?, 'servicecall', 'EQ-7')", Guid.NewGuid(), call.Id);
            using (var form = new Renvaren.UI.WindowsMobile.BaseForm())
            {
                var view = (IFilterListView)form.CreateView(typeof(IFilterListView), "equipment", "Equipment");
                // The list captions its view with the chosen view's name.
                view.Caption = MobileCrm.Controllers.DalveRo.EquipmentList.ViewUnassigned;
                var list = new EquipmentLookup { LookupSource = new Relationship("equipmentid") { Target = call } };
                // The private flag marks the list as opened from a service call.
                typeof(MobileCrm.Controllers.DalveRo.EquipmentList).GetField("_isFromServiceCall", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(list, true);

                var fetch = new Fetch("equipment");
                list.Query(view, null, fetch);

                // The fetch must carry a gpequipmentid condition naming EQ-7, the unit the call's
                // task already holds.
                Assert.Contains(fetch.Entity.Filter.Conditions, c => c.Attribute == "gpequipmentid" && "EQ-7".Equals(c.Value));
            }
        }

        [Fact]
        public void AssigningTheOnlyRealUnitToACallWithAPendingUnitTaskSetsTheCallsUnit()
        {
            var call = new MobileCrm.Model.servicecall();
            call.InitializeNewEntity();
            // The call is known by gpservicecallid SC-1, and the task below links to it by that
            // value, not by the call's id.
            call.gpservicecallid = "SC-1";
            call.Save();
            // A task of the call whose unit still carries the pending marker is no assigned unit.
            Renvaren.Data.Database.Instance.ExecuteNonQuery("INSERT INTO [task] ([id], [name], [gpservicecallid], [gpequipmentid]) VALUES (?, 'New unit', 'SC-1', ?)", Guid.NewGuid(), Localization.Get("PendingString"));
            var unit = new MobileCrm.Model.equipment();
            unit.InitializeNewEntity();
            // The unit is never saved; only its gpequipmentid is set.
            unit.gpequipmentid = "EQ-7";

            // The pending task doesn't count as an assigned unit, so EQ-7 is the call's only real
            // unit and should become its gpequipmentid.
            MobileCrm.Controllers.DalveRo.EquipmentList.CreateDefaultTasks(call, unit, null);

            Assert.Equal("EQ-7", call.gpequipmentid);
        }

        [Fact]
        public void EquipmentLookupFromALaborExpenseWithoutAnAppointmentKeepsTheSearchText()
        {
            using (var form = new Renvaren.UI.WindowsMobile.BaseForm())
            {
                var view = (IFilterListView)form.CreateView(typeof(IFilterListView), "equipment", "Equipment");
                // A labor expense not recorded against an appointment leads to no service call.
                var list = new EquipmentLookup { LookupSource = new Relationship("equipmentid") { Target = new MobileCrm.Model.laborexpense() } };
                // The private flag marks the list as opened from a labor expense, whose target
                // here has no appointment.
                typeof(MobileCrm.Controllers.DalveRo.EquipmentList).GetField("_isFromLaborExpense", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(list, true);

                var fetch = new Fetch("equipment");
                list.Query(view, "pump", fetch);

                // The search text must still appear in the serialized fetch.
                Assert.Contains("pump", fetch.Serialize());
            }
        }
    }
}
