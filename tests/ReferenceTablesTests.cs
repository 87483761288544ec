/*
 * xUnit tests of the reference-table program and of Common. Most start the built program through
 * ProgramRun against a config and scripts served by the stub. They then check the program's log,
 * the database it changed, whether pgpass.conf is left behind, and the report the stub wrote to
 * deliveries.log. They need a local PostgreSQL with the rtupdate role and emis database, a
 * Firebird 3 server with its SYSDBA password file, psql, python3 and mono.
 */
using EvmeriaIMUpdate_Common;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Tests {
    public class ReferenceTablesTests {
        const string LiveRelease = "<Release Type=\"Live\" Version=\"1.0.0.0\" WebReference=\"WEB\" />";
        /// <summary>
        /// Each test instance gets its own table name, so runs do not collide in the shared
        /// database.
        /// </summary>
        readonly string table = "rt_" + Guid.NewGuid().ToString("N");

        // The EMIS group on the PostgreSQL role and database that .ci/run makes.
        static string Emis(params string[] files) {
            // For example, Emis("01.sql") gives <Group Name="EMIS" Database="emis" User="rtupdate"
            // Password="rtupdate"><File>01.sql</File></Group>.
            return "<Group Name=\"EMIS\" Database=\"emis\" User=\"rtupdate\" Password=\"rtupdate\">" + string.Concat(files.Select(f => "<File>" + f + "</File>")) + "</Group>";
        }
        static string Psql(string sql) {
            // -tA prints bare unaligned rows with no header, so a one-value query comes back as
            // plain text such as "A1,B2".
            var psql = new ProcessStartInfo("psql", "-h localhost -U rtupdate -d emis -tAc \"" + sql + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            psql.EnvironmentVariables["PGPASSWORD"] = "rtupdate";
            using (var process = Process.Start(psql))
                return process.StandardOutput.ReadToEnd().Trim();
        }

        [Fact]
        public void QATeamRunTakesTheQAReleaseAndGoesOnToItsGroup() {
            using (var run = new ProgramRun(27)) {
                run.Config("<Release Type=\"Live\" Version=\"0.9.0.0\" WebReference=\"WEB\" /><Release Type=\"QA\" Version=\"1.0.0.0\" WebReference=\"WEB\" />", Emis("01.sql"));
                run.Script("qa", "EMIS", "01.sql", "SELECT 1;");
                string log = run.Run("/qateam");
                Assert.Contains("release type QA", log);
                Assert.Contains("ClinSysID 27 (QA): EMIS 01.sql ran", log);
            }
        }

        [Fact]
        public void ShowUIRunStaysOpenAfterItCompletes() {
            using (var run = new ProgramRun(99)) {
                run.Config(LiveRelease, "");
                using (var process = run.Start("/showui")) {
                    // Polls for up to 600 × 100 ms = 60 s. The extra 2 s then gives the program
                    // time to exit if it were going to.
                    for (int i = 0; i < 600 && !(File.Exists(Path.Combine(run.Program, "PostgresReferenceTables.log")) && run.Log.Contains("COMPLETE!")); i++)
                        Thread.Sleep(100);
                    Thread.Sleep(2000);
                    Assert.Contains("COMPLETE!", run.Log);
                    Assert.False(process.HasExited);
                    process.Kill();
                }
            }
        }

        [Fact]
        public void CheckVersionWithoutQATeamIgnoresTheQARelease() {
            var config = XDocument.Parse("<ReferenceTables><Release Type=\"QA\" Version=\"1.0.0.0\" WebReference=\"x\" /></ReferenceTables>");
            var result = Common.checkVersion("1.0.0.0", config, false);
            Assert.Equal("", result.Item1);
            Assert.False(result.Item2.Single().Success);
        }

        [Fact]
        public void MissingConfigGivesNoRootAndAFailedEntryNamingIt() {
            using (var run = new ProgramRun(27)) {
                // This sets the variable in the test process itself, so Common reads ProgramRun's
                // registry. No config file is written, so the load fails.
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(run.Folder, "registry"));
                var result = Common.readXMLconfig("PostgresReferenceTables", "ReferenceTables");
                Assert.Null(result.Item1.Root);
                Assert.Contains(result.Item2, e => !e.Success && e.MessageStr.Contains(Path.Combine(run.Folder, "ReferenceTables.xml")));
            }
        }

        [Fact]
        public void EmisRunUpdatesPostgreSQLLeavesNoPgpassAndIsReported() {
            using (var run = new ProgramRun(27)) {
                run.Config(LiveRelease, Emis("01_tables.sql", "02_rows.sql"));
                run.Script("live", "EMIS", "01_tables.sql", "CREATE TABLE " + table + " (code varchar(10));");
                run.Script("live", "EMIS", "02_rows.sql", "INSERT INTO " + table + " VALUES ('A1'), ('B2');");
                string log = run.Run();
                Assert.Equal("A1,B2", Psql("SELECT string_agg(code, ',' ORDER BY code) FROM " + table));
                Psql("DROP TABLE " + table);
                Assert.Contains("EMIS 01_tables.sql ran, psql exit code 0", log);
                Assert.Contains("EMIS 02_rows.sql ran, psql exit code 0", log);
                Assert.False(File.Exists(run.Pgpass));
                // The stub writes one line per report with tab-separated fields. Exactly one line
                // must be there, with Result=True.
                Assert.Matches("^NatCode=NAT42\tClinSysID=27\tInstallerVersion=1.0.0.0 - ReferenceTables\tMessage=.* END.\tResult=True\n$", File.ReadAllText(Path.Combine(run.Files, "deliveries.log")));
            }
        }

        [Fact]
        public void ScriptWithAnSQLErrorFailsTheRun() {
            using (var run = new ProgramRun(27)) {
                run.Config(LiveRelease, Emis("01.sql"));
                // "SELEC" is a syntax error, so psql stops and exits 3, and that file's entry
                // fails.
                run.Script("live", "EMIS", "01.sql", "SELEC 1;");
                string log = run.Run();
                Assert.Matches("FAILED\\*\\*\\* ERROR: ClinSysID 27: EMIS 01.sql failed: psql exit code 3: .*syntax error", log);
                Assert.Contains("Overall result = FAILED", log);
            }
        }

        [Fact]
        public void INPSRunUpdatesFirebirdWithoutPgpassCleanup() {
            // Reads the SYSDBA password from the Firebird server's password file, so the Group can
            // log in with it.
            string password = Regex.Match(File.ReadAllText("/etc/firebird/3.0/SYSDBA.password"), "ISC_PASSWORD=\"(.*)\"").Groups[1].Value;
            string database = Path.Combine(Path.GetTempPath(), table + ".fdb");
            string connection = "DataSource=localhost;User=SYSDBA;Password=" + password + ";Database=" + database;
            FbConnection.CreateDatabase(connection);
            using (var run = new ProgramRun(14)) {
                run.Config(LiveRelease, "<Group Name=\"INPSLan\" DataSource=\"localhost\" Database=\"" + database + "\" User=\"SYSDBA\" Password=\"" + password + "\"><File>01.sql</File><File>02.sql</File></Group>");
                run.Script("live", "INPSLan", "01.sql", "CREATE TABLE RT_CODES (CODE VARCHAR(10));");
                run.Script("live", "INPSLan", "02.sql", "INSERT INTO RT_CODES VALUES ('A1');\nINSERT INTO RT_CODES VALUES ('B2');");
                string log = run.Run();
                using (var fb = new FbConnection(connection)) {
                    fb.Open();
                    Assert.Equal(2, Convert.ToInt32(new FbCommand("SELECT COUNT(*) FROM RT_CODES", fb).ExecuteScalar()));
                }
                // Closing pooled connections first keeps them from holding the database open while
                // it is dropped.
                FbConnection.ClearAllPools();
                FbConnection.DropDatabase(connection);
                Assert.Contains("ClinSysID 14: INPSLan 02.sql ran", log);
                // ClinSysID 14 takes the Firebird path, which logs no pgpass cleanup.
                Assert.DoesNotContain("removePGPassFile", log);
            }
        }

        [Fact]
        public void UnmatchedIDFailsButStillRemovesAStrayPgpass() {
            using (var run = new ProgramRun(99)) {
                run.Config(LiveRelease, "");
                // 99 matches no Group, yet the file written here must still be removed.
                File.WriteAllText(run.Pgpass, "localhost:5432:*:someone:secret\n");
                string log = run.Run();
                Assert.False(File.Exists(run.Pgpass));
                Assert.Contains("There were 1 user directories found", log);
                Assert.Contains("Deleted " + run.Pgpass, log);
                Assert.Contains("Overall result = FAILED", log);
            }
        }

        [Fact]
        public void LongRunIsStillReportedWithinTheMessageLimit() {
            using (var run = new ProgramRun(27)) {
                // Range(10, 30) gives 30 names, script_10.sql to script_39.sql, all of the same
                // length.
                var names = Enumerable.Range(10, 30).Select(i => "script_" + i + ".sql").ToArray();
                foreach (string name in names)
                    run.Script("live", "EMIS", name, "SELECT 1;");
                run.Config(LiveRelease, Emis(names));
                run.Run();
                string message = File.ReadAllText(Path.Combine(run.Files, "deliveries.log")).Split('\t').Single(f => f.StartsWith("Message="));
                // Thirty successful entries make a long log, and the reported Message must still
                // be 3900 to 4000 characters.
                Assert.InRange(message.Length - "Message=".Length, 3900, 4000);
            }
        }

        [Fact]
        public void ReturnFilesSearchesSubfoldersAndGivesNoneForAMissingFolder() {
            using (var run = new ProgramRun(27)) {
                File.WriteAllText(run.Pgpass, "");
                // Only the file under home/user/.config/postgresql matches, which shows the
                // recursion; a missing folder gives an empty list.
                Assert.Equal(new[] { run.Pgpass }, Common.returnFiles(run.Folder, "pgpass.conf"));
                Assert.Empty(Common.returnFiles(Path.Combine(run.Folder, "missing"), "pgpass.conf"));
            }
        }
    }
}
