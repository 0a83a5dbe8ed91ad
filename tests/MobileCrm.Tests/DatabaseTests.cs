/*
 * Checks the SQLiteDatabase wrapper end to end on a temporary file: script execution, table
 * lookup, nested transactions, parameter binding and value round trips.
 */
using System;
using System.IO;
using Renvaren.Data;
using Renvaren.Data.SQLite;
using Xunit;

namespace MobileCrm.Tests
{
    public class SQLiteDatabaseTests
    {
        [Fact]
        public void ScriptCreatesTablesAndNestedTransactionsRollBackOnlyTheirOwnWrites()
        {
            var path = Path.Combine(Path.GetTempPath(), "db-" + Guid.NewGuid().ToString("N") + ".sqlite");
            var db = new SQLiteDatabase();
            db.CreateDatabase(path);
            db.ConnectionString = Database.MakeConnectionString(path);
            try
            {
                // The script has CRLF line ends and a trailing comment line, and ExecuteScript
                // must accept both.
                db.ExecuteScript("CREATE TABLE account (id uniqueidentifier PRIMARY KEY ROWGUIDCOL DEFAULT (newid()), name nvarchar(100), modified datetime);\r\n-- comment\r\n");
                // TableExists is asked with the name in upper case, so the lookup must ignore
                // case.
                Assert.True(db.TableExists("ACCOUNT"));
                Assert.True(db.IsTableEmpty("account"));

                var id = Guid.NewGuid();
                var when = new DateTime(2024, 5, 1, 10, 30, 0);
                using (var outer = db.BeginTransaction())
                {
                    db.ExecuteNonQuery("INSERT INTO account (id, name, modified) VALUES (?, ?, ?)", id, "Kept", when);
                    using (var inner = db.BeginTransaction())
                    {
                        // Only a name is given, so id takes its newid() default. Rolling back this
                        // inner transaction must drop just this row, while the outer commit keeps
                        // Kept, leaving a count of 1.
                        db.ExecuteNonQuery("INSERT INTO account (name) VALUES (?)", "Dropped");
                        inner.Rollback();
                    }
                    outer.Commit();
                }

                Assert.Equal(1L, Convert.ToInt64(db.ExecuteScalar("SELECT COUNT(*) FROM account")));
                using (var r = db.ExecuteReader("SELECT id, name, modified FROM account WHERE name = ?", "Kept"))
                {
                    Assert.True(r.Read());
                    // The GUID and the DateTime bound as parameters must come back as equal
                    // values.
                    Assert.Equal(id, r.GetValue(0));
                    Assert.Equal(when, r.GetDateTime(2));
                }
            }
            finally
            {
                // Runs whether or not an assertion failed, so the temporary file is removed in
                // either case.
                db.Close();
                File.Delete(path);
            }
        }
    }
}
