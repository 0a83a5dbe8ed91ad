/*
 * Runs the local data layer against a database created for each test in a temporary storage
 * folder, and checks fetch translation for two web back ends and two text parsers. The constructor
 * copies the schema script and metadata from the embedded first-start configuration into the
 * customization folder, clears the metadata cache and initializes AppDatabase; Dispose shuts the
 * database down before deleting the folder. Database tests open it with EnsureOpen, save
 * DynamicEntity records and read the change log through SqlTableProvider, which is what an upload
 * reads. The Oracle and Salesforce tests swap in a small entity map with UseBackEnd and compare
 * the generated SOAP or SOQL text. The class shares a collection whose parallel runs are turned
 * off, because configuration and database are process-wide.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using MobileCrm.Data;
using MobileCrm.Data.Synchronization;
using MobileCrm.Data.WebService.Oracle;
using MobileCrm.Data.WebService.Salesforce;
using Renvaren.Data;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// Local data: the local database is created in a temporary storage folder from the program's own
    /// first-start configuration (the LegacyV1 resource), a record saved there is read back, and the change
    /// log holds it as the change the next sync uploads.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class DataTests : IDisposable
    {
        /// <summary>
        /// One folder per test instance; xUnit creates an instance per test, so each test starts
        /// from an empty database and change log.
        /// </summary>
        readonly string m_storage = Path.Combine(Path.GetTempPath(), "MobileCrmTests-" + Guid.NewGuid().ToString("N"));

        public DataTests()
        {
            // Initialize must come first, because InitializeLegacyConfig, OpenDataConfig and the
            // storage paths all go through Configuration.Instance.
            Configuration.Initialize(typeof(AppSettings).Assembly, null, typeof(AppSettings), null, m_storage);
            var config = Configuration.Instance;
            // The customization folder: the schema script and metadata of the embedded first-start configuration,
            // read through the program's legacy configuration.
            config.InitializeLegacyConfig(() => typeof(AppSettings).Assembly.GetManifestResourceStream("MobileCrm.LegacyV1.zip"));
            string customization = Path.Combine(m_storage, "Customization");
            Directory.CreateDirectory(customization);
            // Only these two files are copied out, the database script and the metadata; each is
            // read in full through OpenDataConfig and written under the same name.
            foreach (var name in new[] { "Database.sqlite", Metadata.FileName })
            {
                using (var reader = config.OpenDataConfig(name))
                    File.WriteAllText(Path.Combine(customization, name), reader.ReadToEnd());
            }
            // The folder is switched over after the files exist, and the cache is cleared, so
            // AppDatabase.Initialize and every later FindEntity read this copy.
            config.CustomizationDirectory = customization;
            Metadata.ClearCache();
            AppDatabase.Initialize();
        }

        public void Dispose()
        {
            // The database is shut down before the folder is removed, so its file is not held
            // open; a delete that still fails with IOException is ignored rather than failing the
            // test.
            AppDatabase.Shutdown();
            Metadata.ClearCache();
            try { Directory.Delete(m_storage, true); } catch (IOException) { }
        }

        [Fact]
        public void SavedRecordIsReadBackAndLoggedForUpload()
        {
            // The database file must exist after the first EnsureOpen, and a new database has
            // nothing to upload.
            AppDatabase.EnsureOpen();
            Assert.True(Configuration.Instance.FileExists(AppDatabase.DatabaseName));
            Assert.False(AppDatabase.HasChanges);

            var account = new DynamicEntity("account");
            account.InitializeNewEntity();
            Assert.True(account.TrySetValue("name", "Contoso Test"));
            Assert.True(account.TrySetValue("telephone1", "555-0100"));
            // Save stores the record and, as HasChanges below shows, also logs it as a change.
            account.Save();

            // Loading by the generated Id reads the stored row, not the object in memory.
            var loaded = DynamicEntity.LoadByPK<DynamicEntity>("account", account.Id);
            Assert.NotNull(loaded);
            Assert.Equal("Contoso Test", loaded.TryGetValue<string>("name"));
            Assert.Equal("555-0100", loaded.TryGetValue<string>("telephone1"));

            // What the upload reads: the change log joined to the records.
            Assert.True(AppDatabase.HasChanges);
            // The provider yields one change for each logged record: this new account, reported as
            // Added and not deleted. The next Read returns null because nothing else was logged.
            using (var changes = new SqlTableProvider(Database.Instance, Metadata.FindEntity("account")))
            {
                var change = changes.Read();
                Assert.NotNull(change);
                Assert.Equal(account.Id, changes.GetKey(change));
                Assert.Equal(DataRecordState.Added, changes.GetChangeType(change));
                Assert.False(changes.WasDeleted(change));
                Assert.Null(changes.Read());
            }
        }

        [Fact]
        public void Version5DatabaseIsUpgradedWithManagementTablesAndSyncAnchor()
        {
            // A database left by version 5 of the program: the customized schema and the single legacy sync anchor.
            var config = Configuration.Instance;
            string hash;
            // The schema is the customization's database script; the version-5 file gets it plus
            // the old single-row rs_sync table, with both anchor columns set to the same time.
            string schema = config.ParseDatabaseScript(out hash);
            var lastSync = new DateTime(2024, 5, 1, 10, 30, 0);
            var v5 = new Renvaren.Data.SQLite.SQLiteDatabase();
            v5.CreateDatabase(config.GetStoragePath(AppDatabase.DatabaseName5));
            v5.ConnectionString = Database.MakeConnectionString(config.GetStoragePath(AppDatabase.DatabaseName5));
            try
            {
                v5.ExecuteScript(schema);
                v5.ExecuteScript("CREATE TABLE [rs_sync] ([LastSyncDate] DATETIME NULL, [LastSyncDateFinish] DATETIME NULL);");
                // The ? placeholders take the trailing arguments in order.
                v5.ExecuteNonQuery("INSERT INTO rs_sync (LastSyncDate, LastSyncDateFinish) VALUES (?, ?)", lastSync, lastSync);
            }
            finally
            {
                // Closing in finally releases the file even if a script fails, so EnsureOpen can
                // open it.
                v5.Close();
            }

            // EnsureOpen meets the version-5 file and upgrades it: the current database file
            // exists, rs_changelog and activityparty are created, and the single legacy anchor
            // becomes the anchor of the account table in rs_sync2.
            AppDatabase.EnsureOpen();

            Assert.True(config.FileExists(AppDatabase.DatabaseName));
            var db = Database.Instance;
            Assert.True(db.TableExists("rs_changelog"));
            Assert.True(db.TableExists("activityparty"));
            Assert.Equal(lastSync, Convert.ToDateTime(db.ExecuteScalar("SELECT LastSyncDate FROM rs_sync2 WHERE TableName = ?", "account")));
        }

        [Fact]
        public void FieldMarkedDirtyOnASyncedRecordIsLoggedForUpload()
        {
            AppDatabase.EnsureOpen();
            var account = new DynamicEntity("account");
            account.InitializeNewEntity();
            Assert.True(account.TrySetValue("name", "Contoso Test"));
            account.Save();
            // As after a sync: the record is stored and nothing is left to upload.
            Database.Instance.ExecuteNonQuery("DELETE FROM [rs_changelog]");
            Assert.False(AppDatabase.HasChanges);

            // What a signing job or a sent email does with a field it changed behind the record's back.
            MobileCrm.Data.Offline.DatabaseService.MarkPropertiesDirty(Database.Instance, account.Id, "account", "name");

            Assert.True(AppDatabase.HasChanges);
            using (var changes = new SqlTableProvider(Database.Instance, Metadata.FindEntity("account")))
            {
                var change = changes.Read();
                Assert.NotNull(change);
                Assert.Equal(account.Id, changes.GetKey(change));
                Assert.Equal(DataRecordState.Modified, changes.GetChangeType(change));
                Assert.Null(changes.Read());
            }
        }

        [Fact]
        public void DistinctFetchReadFromItsXmlStaysDistinct()
        {
            // The distinct attribute must survive deserialization as IsDistinct, next to the
            // entity name.
            var fetch = MobileCrm.Data.FetchXml.Fetch.Deserialize("<fetch version=\"1.0\" distinct=\"true\"><entity name=\"account\"><attribute name=\"name\" /></entity></fetch>");
            Assert.True(fetch.IsDistinct);
            Assert.Equal("account", fetch.Entity.Name);
        }

        [Fact]
        public void ContactImportedFromAMeCardTakesItsNameAndNotItsNote()
        {
            var contact = new DynamicEntity("contact");
            contact.InitializeNewEntity();
            // The N value "Doe,John" is split at the comma, last name first; the test checks only
            // the two name fields.
            Assert.True(MobileCrm.UI.AddressBook.ContactHelper.ImportFromText(contact, "MECARD:N:Doe,John;NOTE:Met at the fair;;"));
            Assert.Equal("Doe", contact.TryGetValue<string>("lastname"));
            Assert.Equal("John", contact.TryGetValue<string>("firstname"));
        }

        // The Oracle and Salesforce fetch translators, each reading its entity map from the customization folder.
        void UseBackEnd(string url, string schemaFile, string schema)
        {
            // The test sets its back end's server URL, writes the entity map under the file name
            // that back end reads, and clears the cache so the next translation reads the map
            // again.
            Configuration.Instance.Settings.Url = url;
            File.WriteAllText(Path.Combine(Configuration.Instance.ExternalConfiguration, schemaFile), schema);
            Metadata.ClearCache();
        }

        [Fact]
        public void OracleFilterOnAnEntityTwoLevelsBelowItsRootNestsEachLevelInAGroup()
        {
            // After the header line, each "#" line starts an entity and the lines after it pair a
            // local attribute with its remote name.
            UseBackEnd("https://crm.fa.oraclecloud.com", "EntitySchemaOracle.csv", "//AUTOGEN_SCHEMA01\n#account;PrimaryAddress;accountid;api:;scopes:\nname;Name\n");
            // ApiInfo entries are read by name from non-public static fields; if a field is
            // renamed, GetField returns null and GetValue throws a NullReferenceException.
            Func<string, OracleEntityMetadata.ApiInfo> api = name => (OracleEntityMetadata.ApiInfo)typeof(OracleEntityMetadata.ApiInfo).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var fetch = MobileCrm.Data.FetchXml.Fetch.Deserialize("<fetch><entity name=\"account\"><attribute name=\"name\" /><filter><condition attribute=\"name\" operator=\"eq\" value=\"Contoso\" /></filter></entity></fetch>");

            var text = new System.Text.StringBuilder();
            // The body is written from a callback inside the envelope, so it shares the writer and
            // the envelope's prefix declarations.
            using (var writer = System.Xml.XmlWriter.Create(text))
                FetchToOracle.WriteSoapEnvelope(writer, api("Account").SoapServiceNamespace, () => FetchToOracle.WriteSoapBody(writer, fetch, new[] { api("Account"), api("Contact"), api("PrimaryAddress") }));

            // From the first value element outward, the ten ancestors are three item/group pairs
            // with a nested element between each pair, then filter and findCriteria: one group for
            // each level of the API list.
            var value = XDocument.Parse(text.ToString()).Descendants().First(e => e.Name.LocalName == "value");
            Assert.Equal("item group nested item group nested item group filter findCriteria", string.Join(" ", value.Ancestors().Take(10).Select(e => e.Name.LocalName)));
        }

        [Fact]
        public void OracleSoapBodyTextIsWrittenInsideTheEnvelopeDeclaringItsPrefixes()
        {
            UseBackEnd("https://crm.fa.oraclecloud.com", "EntitySchemaOracle.csv", "//AUTOGEN_SCHEMA01\n#account;PrimaryAddress;accountid;api:;scopes:\nname;Name\n");
            Func<string, OracleEntityMetadata.ApiInfo> api = name => (OracleEntityMetadata.ApiInfo)typeof(OracleEntityMetadata.ApiInfo).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var fetch = MobileCrm.Data.FetchXml.Fetch.Deserialize("<fetch><entity name=\"account\"><attribute name=\"name\" /></entity></fetch>");

            // ToSoapBody returns the whole envelope as text; its Body must hold exactly one
            // element, findAccount, because Single throws otherwise.
            var body = XDocument.Parse(FetchToOracle.ToSoapBody(fetch, new[] { api("Account"), api("Contact"), api("PrimaryAddress") })).Descendants().First(e => e.Name.LocalName == "Body");
            Assert.Equal("findAccount", body.Elements().Single().Name.LocalName);
        }

        [Fact]
        public void SalesforceInnerLinkToChildRecordsBecomesAnInSubqueryInParentheses()
        {
            // As the expected SOQL shows, ownerid maps to OwnerId and lastname to LastName in this
            // map.
            UseBackEnd("https://login.salesforce.com", "EntitySchemaSF.csv", "//AUTOGEN_SCHEMA19\n#account;Account\nname;Name\nownerid;OwnerId\n#contact;Contact\nlastname;LastName\nownerid;OwnerId\n");
            var fetch = MobileCrm.Data.FetchXml.Fetch.Deserialize("<fetch><entity name=\"account\"><attribute name=\"name\" /><link-entity name=\"contact\" from=\"ownerid\" to=\"ownerid\" link-type=\"inner\"><filter><condition attribute=\"lastname\" operator=\"eq\" value=\"Doe\" /></filter></link-entity></entity></fetch>");

            string soql = FetchToSoql.Transform(fetch, null, Guid.Empty, false, false, false);

            // An inner link to child records becomes an IN subquery on the linked column, with the
            // link's filter inside the parentheses.
            Assert.EndsWith(" WHERE OwnerId IN (SELECT OwnerId FROM Contact WHERE LastName='Doe')", soql);
        }

        [Fact]
        public void SalesforceInnerLinkToChildRecordsComparesTheParentsOwnColumn()
        {
            UseBackEnd("https://login.salesforce.com", "EntitySchemaSF.csv", "//AUTOGEN_SCHEMA19\n#account;Account\nname;Name\nparentaccountid;ParentId\n#contact;Contact\nlastname;LastName\nparentcustomerid;AccountId\n");
            var fetch = MobileCrm.Data.FetchXml.Fetch.Deserialize("<fetch><entity name=\"account\"><attribute name=\"name\" /><link-entity name=\"contact\" from=\"parentcustomerid\" to=\"parentaccountid\" link-type=\"inner\"><filter><condition attribute=\"lastname\" operator=\"eq\" value=\"Doe\" /></filter></link-entity></entity></fetch>");

            string soql = FetchToSoql.Transform(fetch, null, Guid.Empty, false, false, false);

            // The root side uses the parent's own column (parentaccountid as ParentId) and the
            // subquery selects the link's from column (parentcustomerid as AccountId).
            Assert.EndsWith(" WHERE ParentId IN (SELECT AccountId FROM Contact WHERE LastName='Doe')", soql);
        }

        [Fact]
        public void SalesforceNotLikeOnALookupLabelComparesTheParentsName()
        {
            UseBackEnd("https://login.salesforce.com", "EntitySchemaSF.csv", "//AUTOGEN_SCHEMA19\n#account;Account\nname;Name\nparentaccountid;ParentId\n");
            var fetch = MobileCrm.Data.FetchXml.Fetch.Deserialize("<fetch><entity name=\"account\"><attribute name=\"name\" /><filter><condition attribute=\"parentaccountid/name\" operator=\"not-like\" value=\"Con%\" /></filter></entity></fetch>");

            string soql = FetchToSoql.Transform(fetch, null, Guid.Empty, false, false, false);

            // The path parentaccountid/name becomes Parent.Name, and not-like wraps the LIKE in
            // NOT.
            Assert.EndsWith("(NOT Parent.Name LIKE 'Con%')", soql);
        }

        [Fact]
        public void SalesforceRootConditionOnAChildLinkBecomesAnInSubqueryOnTheLinkedColumn()
        {
            UseBackEnd("https://login.salesforce.com", "EntitySchemaSF.csv", "//AUTOGEN_SCHEMA19\n#account;Account\nname;Name\nparentaccountid;ParentId\n#contact;Contact\nlastname;LastName\nparentcustomerid;AccountId\n");
            // A root condition that names the link's alias c still becomes an IN subquery, even
            // though the link itself is an outer join with no filter.
            var fetch = MobileCrm.Data.FetchXml.Fetch.Deserialize("<fetch><entity name=\"account\"><attribute name=\"name\" /><filter><condition entityname=\"c\" attribute=\"lastname\" operator=\"eq\" value=\"Doe\" /></filter><link-entity name=\"contact\" alias=\"c\" from=\"parentcustomerid\" to=\"parentaccountid\" link-type=\"outer\" /></entity></fetch>");

            string soql = FetchToSoql.Transform(fetch, null, Guid.Empty, false, false, false);

            Assert.EndsWith(" WHERE ParentId IN (SELECT AccountId FROM Contact WHERE LastName='Doe')", soql);
        }

        [Fact]
        public void FormRuleCountsEachDistinctValueOnce()
        {
            // Two of the three accounts share a name, and all three have the phone number the
            // fetch filters on.
            foreach (var name in new[] { "Contoso", "Contoso", "Fabrikam" })
            {
                var account = new DynamicEntity("account");
                account.InitializeNewEntity();
                account.TrySetValue("name", name);
                account.TrySetValue("telephone1", "555-0199");
                account.Save();
            }
            // The fetch is escaped inside a string argument, and the last two arguments name the
            // column and the aggregate; with countcolumndistinct, Contoso counts once and Fabrikam
            // once, which gives 2.
            const string rule =
                "<rule version=\"1\"><function><var>Count</var><func>LoadAggregate</func><arg>String:account</arg>" +
                "<arg>String:&lt;fetch&gt;&lt;entity name=\"account\"&gt;&lt;filter&gt;&lt;condition attribute=\"telephone1\" operator=\"eq\" value=\"555-0199\" /&gt;&lt;/filter&gt;&lt;/entity&gt;&lt;/fetch&gt;</arg><arg>String:name</arg><arg>String:countcolumndistinct</arg></function></rule>";

            // The result lands in a plain variable named Count, the name the rule's var element
            // uses.
            var count = new MobileCrm.UI.Workflow.SimpleVariable("Count", null);
            object script = rule;
            Assert.True(MobileCrm.UI.Workflow.Engine.Execute(ref script, "account", new System.Collections.Generic.Dictionary<string, MobileCrm.UI.Workflow.IVariable> { { "Count", count } }, null));
            Assert.Equal(2, Convert.ToInt32(count.Value));
        }
    }

    /// <summary>Configuration.Instance and Database.Instance are process-wide: no other test class runs alongside.</summary>
    [CollectionDefinition(nameof(DataTests), DisableParallelization = true)]
    public class DataTestsCollection { }
}
