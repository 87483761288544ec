/*
 * Gathers what the update programs need from the registry, the machine, an XML config, a download
 * site, PostgreSQL, Firebird and a web service, and hands each result back paired with a
 * LoggingObjCollection of entries saying what happened. Registry reads go through
 * readInstallValue, which adds to a log the caller passes in, while the plain getters build a
 * one-entry log through entry. The config from readXMLconfig feeds checkVersion, getWebReference
 * and the Group lookup shared by downloadFiles and the two run methods. downloadFiles saves into a
 * folder built from the release type and group, and the run methods read from that same folder, so
 * it must be called first with the same two values. Most failures are caught and recorded as
 * entries with Success false rather than thrown.
 */
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;

namespace EvmeriaIMUpdate_Common {
    /// <summary>
    /// What the update programs ask of the machine, the config, the databases and the web service; every member
    /// hands back its log entries.
    /// </summary>
    public class Common {
        /// <summary>
        /// One log entry: EventStr names the step, MessageStr says what happened and Success is
        /// false on failure. ReturnToDash is only carried here; it is true everywhere except where
        /// a caller passes false to readInstallValue, and in removePGPassFile for a file that was
        /// not there.
        /// </summary>
        public class LoggingObj {
            public string EventStr { get; set; }
            public string MessageStr { get; set; }
            public bool Success { get; set; }
            public bool ReturnToDash { get; set; }
        }
        public class LoggingObjCollection : List<LoggingObj> {
            /// <summary>
            /// This overload lets collection initializers take four values per entry, as entry does
            /// with { eventStr, messageStr, success, true }.
            /// </summary>
            public void Add(string eventStr, string messageStr, bool success, bool returnToDash) {
                Add(new LoggingObj { EventStr = eventStr, MessageStr = messageStr, Success = success, ReturnToDash = returnToDash });
            }
        }

        /// <summary>
        /// Subkey under HKEY_LOCAL_MACHINE that holds NatCode, ClinSysID and SourceConfigDir.
        /// </summary>
        const string InstallKey = @"SOFTWARE\EvmeriaIMUpdate";
        /// <summary>
        /// Several IDs share one name. Any ID not listed becomes "unknown" in getClinSysName.
        /// </summary>
        static readonly Dictionary<int, string> ClinSysNames = new Dictionary<int, string> {
            { 21, "Vision" }, { 25, "Vision" }, { 19, "SystemOne" }, { 22, "SystemOne" }, { 23, "SystemOne" },
            { 27, "EMIS Web" }, { 9, "Micetro" }, { 14, "INPS" }
        };

        /// <summary>
        /// ReturnToDash is always true here. success defaults to true, so only the failure paths
        /// pass false.
        /// </summary>
        static Tuple<T, LoggingObjCollection> entry<T>(T value, string eventStr, string messageStr, bool success = true) {
            return Tuple.Create(value, new LoggingObjCollection { { eventStr, messageStr, success, true } });
        }
        // A missing key or value is a failed entry and null.
        static object readInstallValue(string name, bool returnToDash, LoggingObjCollection log) {
            object value;
            // OpenSubKey gives null for a missing subkey, and the ?. then leaves value null
            // instead of throwing.
            using (var key = Registry.LocalMachine.OpenSubKey(InstallKey))
                value = key?.GetValue(name);
            // On success the message shows the value, for example "ClinSysID = 27".
            log.Add(name, value == null ? "ERROR: " + name + " was not found under HKEY_LOCAL_MACHINE\\" + InstallKey : name + " = " + value, value != null, returnToDash);
            return value;
        }
        public static Tuple<string, LoggingObjCollection> getNatCode(bool returnToDash) {
            var log = new LoggingObjCollection();
            // A missing NatCode gives "unknown", but the failed entry from readInstallValue stays
            // in the log.
            return Tuple.Create((readInstallValue("NatCode", returnToDash, log) ?? "unknown").ToString(), log);
        }
        public static Tuple<int, LoggingObjCollection> getClinSysID(bool returnToDash) {
            var log = new LoggingObjCollection();
            // A missing value becomes 0. A registry int of 27 converts straight to 27.
            return Tuple.Create(Convert.ToInt32(readInstallValue("ClinSysID", returnToDash, log) ?? 0), log);
        }
        public static Tuple<string, LoggingObjCollection> getClinSysName(int clinSysID) {
            string name;
            if (!ClinSysNames.TryGetValue(clinSysID, out name))
                name = "unknown";
            // An unlisted ID such as 99 is logged as "ClinSysID 99 is unknown" and still counts as
            // a success.
            return entry(name, "ClinSysName", "ClinSysID " + clinSysID + " is " + name);
        }
        public static Tuple<string, LoggingObjCollection> getUserName() {
            return entry(Environment.UserName, "userName", Environment.UserName);
        }
        public static Tuple<string, LoggingObjCollection> getMachineName() {
            return entry(Environment.MachineName, "machineName", Environment.MachineName);
        }
        public static Tuple<string, LoggingObjCollection> LogLMISessionID() {
            string sessionID = Process.GetCurrentProcess().SessionId.ToString();
            return entry(sessionID, "LogLMISessionID", "Session ID = " + sessionID);
        }
        public static Tuple<bool, LoggingObjCollection> ranAsAdmin() {
            bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            return entry(admin, "ranAsAdmin", "Ran as administrator = " + admin);
        }

        // A config that cannot be read gives an empty document, with no root.
        public static Tuple<XDocument, LoggingObjCollection> readXMLconfig(string productName, string configName) {
            var log = new LoggingObjCollection();
            // If SourceConfigDir is missing, the relative folder "NotSet" is used and the failure
            // is logged with that path. For example, SourceConfigDir /tmp/x with configName
            // ReferenceTables gives /tmp/x/ReferenceTables.xml.
            string path = Path.Combine((readInstallValue("SourceConfigDir", true, log) ?? "NotSet").ToString(), configName + ".xml");
            try {
                var config = XDocument.Load(path);
                log.Add("ConfigXml", productName + " read its config " + path, true, true);
                return Tuple.Create(config, log);
            } catch (Exception ex) {
                log.Add("ConfigXml", "ERROR: the config " + path + " could not be read: " + ex.Message, false, true);
                // A new XDocument has a null Root, so callers that reach config.Root must check it
                // first.
                return Tuple.Create(new XDocument(), log);
            }
        }
        // With qa only the QA release counts, without it only the others.
        public static Tuple<string, LoggingObjCollection> checkVersion(string version, XDocument config, bool qa) {
            string releaseType = config.Root.Elements("Release").Where(r => (string)r.Attribute("Version") == version && ((string)r.Attribute("Type") == "QA") == qa).Select(r => (string)r.Attribute("Type")).FirstOrDefault();
            if (releaseType == null)
                return entry("", "checkVersion", "ERROR: version " + version + " is not released" + (qa ? " to QA" : ""), false);
            return entry(releaseType, "checkVersion", "Version " + version + " is released, release type " + releaseType);
        }
        public static Tuple<string, LoggingObjCollection> getWebReference(XDocument config, string releaseType) {
            // This takes the first Release with that Type. A missing WebReference attribute casts
            // to null and is treated the same as no release.
            string webReference = config.Root.Elements("Release").Where(r => (string)r.Attribute("Type") == releaseType).Select(r => (string)r.Attribute("WebReference")).FirstOrDefault();
            if (string.IsNullOrEmpty(webReference))
                return entry("", "getWebReference", "ERROR: there is no web reference for release type " + releaseType, false);
            return entry(webReference, "getWebReference", webReference);
        }

        // The config's Group of that name; none is a failed entry and null.
        static XElement findGroup(XDocument config, string group, LoggingObjCollection log) {
            // Names are compared exactly, including case.
            var groupElement = config.Root.Elements("Group").FirstOrDefault(g => (string)g.Attribute("Name") == group);
            if (groupElement == null)
                log.Add(group, "ERROR: there is no Group " + group + " in the config", false, true);
            return groupElement;
        }
        static string downloadFolder(string releaseType, string group) {
            // For example, base directory /app, releaseType "live" and group "EMIS" give
            // /app/ReferenceTables/live/EMIS. downloadFiles and runFiles both build their paths
            // here.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReferenceTables", releaseType, group);
        }
        static string pgpassPath() {
            // This is the current user's application-data folder plus postgresql/pgpass.conf.
            // runDownloadedPGSQLFiles writes here and points PGPASSFILE at it, and
            // returnPGUserRoamingDirectories derives the other users' paths from it.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "postgresql", "pgpass.conf");
        }
        // Runs each downloaded File of the Group in the config's order: run gives what happened or throws.
        static void runFiles(XElement groupElement, string releaseType, string group, int clinSysID, bool qa, LoggingObjCollection log, string eventStr, Func<string, string> run) {
            // Files run one at a time in document order. A failure is logged and the loop goes on,
            // so later scripts still run after an earlier one failed.
            foreach (var file in groupElement.Elements("File")) {
                // With QA this gives, for example, "ClinSysID 27 (QA): EMIS 01.sql".
                string name = "ClinSysID " + clinSysID + (qa ? " (QA)" : "") + ": " + group + " " + file.Value;
                try {
                    // Whatever run returns is appended right after "ran", so it starts with its
                    // own separator, as in ", psql exit code 0". The Firebird runner returns "",
                    // which leaves just "ran".
                    log.Add(eventStr, name + " ran" + run(Path.Combine(downloadFolder(releaseType, group), file.Value)), true, true);
                } catch (Exception ex) {
                    log.Add(eventStr, "ERROR: " + name + " failed: " + ex.Message, false, true);
                }
            }
        }

        public static LoggingObjCollection downloadFiles(XDocument config, string releaseType, string group) {
            var log = new LoggingObjCollection();
            var groupElement = findGroup(config, group, log);
            if (groupElement == null)
                return log;
            string folder = downloadFolder(releaseType, group);
            // This creates the folder and any missing parents, and does nothing if it already
            // exists. DownloadFile overwrites a file of the same name left there by an earlier
            // run.
            Directory.CreateDirectory(folder);
            using (var client = new WebClient()) {
                foreach (var file in groupElement.Elements("File")) {
                    string url = (string)config.Root.Attribute("FilesUrl") + "/" + releaseType + "/" + group + "/" + file.Value;
                    try {
                        // One WebClient serves every file. A failed download is logged and the
                        // loop moves on to the next file.
                        client.DownloadFile(url, Path.Combine(folder, file.Value));
                        log.Add("downloadFiles", "Downloaded " + url, true, true);
                    } catch (Exception ex) {
                        log.Add("downloadFiles", "ERROR: " + url + " could not be downloaded: " + ex.Message, false, true);
                    }
                }
            }
            return log;
        }
        // The Group's credentials are in pgpass.conf only while the files run.
        public static LoggingObjCollection runDownloadedPGSQLFiles(XDocument config, string releaseType, string group, int clinSysID, bool qa, int port) {
            var log = new LoggingObjCollection();
            var groupElement = findGroup(config, group, log);
            if (groupElement == null)
                return log;
            string user = (string)groupElement.Attribute("User"), database = (string)groupElement.Attribute("Database"), pgpass = pgpassPath();
            Directory.CreateDirectory(Path.GetDirectoryName(pgpass));
            // Writes one line in the pgpass form host:port:database:user:password, for example
            // localhost:5432:emis:rtupdate:rtupdate. Anything already at that path is overwritten,
            // and the finally below deletes the file.
            File.WriteAllText(pgpass, "localhost:" + port + ":" + database + ":" + user + ":" + (string)groupElement.Attribute("Password") + "\n");
            // The finally deletes the file even if an exception escapes runFiles, so the
            // credentials do not outlive the run.
            try {
                runFiles(groupElement, releaseType, group, clinSysID, qa, log, "runDownloadedPGSQLFiles", file => {
                    // -w stops psql from ever prompting, so a missing pgpass match fails instead
                    // of waiting for input. ON_ERROR_STOP=1 makes psql stop at the first failing
                    // statement and exit nonzero; the tests expect 3 for a syntax error.
                    var psql = new ProcessStartInfo("psql", "-h localhost -p " + port + " -U \"" + user + "\" -d \"" + database + "\" -w -v ON_ERROR_STOP=1 -f \"" + file + "\"") {
                        UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
                    };
                    // PGPASSFILE points psql at the file written above.
                    psql.EnvironmentVariables["PGPASSFILE"] = pgpass;
                    using (var process = Process.Start(psql)) {
                        // Reading stderr to its end before WaitForExit stops psql from blocking on
                        // a full pipe. Standard output is not redirected.
                        string errors = process.StandardError.ReadToEnd();
                        process.WaitForExit();
                        // A nonzero exit becomes an exception, which runFiles logs as a failure
                        // together with psql's error text.
                        if (process.ExitCode != 0)
                            throw new Exception("psql exit code " + process.ExitCode + ": " + errors);
                        return ", psql exit code 0";
                    }
                });
            } finally {
                File.Delete(pgpass);
            }
            return log;
        }
        public static LoggingObjCollection runDownloadedFirebirdSQLFiles(XDocument config, string releaseType, string group, int clinSysID, bool qa) {
            var log = new LoggingObjCollection();
            var groupElement = findGroup(config, group, log);
            if (groupElement == null)
                return log;
            // The connection string is built once and shared by every file of the Group.
            string connectionString = new FbConnectionStringBuilder {
                DataSource = (string)groupElement.Attribute("DataSource"), Database = (string)groupElement.Attribute("Database"),
                UserID = (string)groupElement.Attribute("User"), Password = (string)groupElement.Attribute("Password")
            }.ToString();
            runFiles(groupElement, releaseType, group, clinSysID, qa, log, "runDownloadedFirebirdSQLFiles", file => {
                // Each file gets its own connection, which is disposed when the file finishes.
                using (var connection = new FbConnection(connectionString)) {
                    var script = new FbScript(File.ReadAllText(file));
                    // Parse splits the file text into statements before they are appended; a file
                    // with two INSERT lines gives two statements.
                    script.Parse();
                    var batch = new FbBatchExecution(connection);
                    batch.AppendSqlStatements(script);
                    // The statements run in order. An error throws, and runFiles records it
                    // against this file.
                    batch.Execute();
                    return "";
                }
            });
            return log;
        }

        // Folders that cannot be read are skipped.
        public static List<string> returnFiles(string folder, string fileName) {
            var files = new List<string>();
            try {
                // The pattern is matched in this folder only; the recursion below covers the
                // subfolders.
                files.AddRange(Directory.GetFiles(folder, fileName));
                foreach (string subFolder in Directory.GetDirectories(folder))
                    files.AddRange(returnFiles(subFolder, fileName));
            } catch (UnauthorizedAccessException) {
            } catch (IOException) {
            }
            return files;
        }
        // For every user profile folder, the same place under it as the current user's pgpass.conf.
        public static List<string> returnPGUserRoamingDirectories() {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string underProfile = pgpassPath().Substring(profile.Length).TrimStart(Path.DirectorySeparatorChar);
            return Directory.GetDirectories(Path.GetDirectoryName(profile)).Select(p => Path.Combine(p, underProfile)).ToList();
        }
        public static LoggingObjCollection removePGPassFile(List<string> files) {
            var log = new LoggingObjCollection();
            foreach (string file in files) {
                try {
                    bool there = File.Exists(file);
                    if (there)
                        File.Delete(file);
                    // A file that was not there still counts as a success, but with ReturnToDash
                    // false.
                    log.Add("removePGPassFile", (there ? "Deleted " : "Not there: ") + file, true, there);
                } catch (Exception ex) {
                    log.Add("removePGPassFile", "ERROR: " + file + " could not be deleted: " + ex.Message, false, true);
                }
            }
            return log;
        }

        public static Tuple<bool, LoggingObjCollection> IMKeyDeliverySuccess(string natCode, int clinSysID, string installerVersion, string message, bool result, string webReference) {
            string answer;
            try {
                using (var client = new WebClient()) {
                    // Posts the five form fields to webReference + "/IMKeyDeliverySuccess" and
                    // decodes the reply body as UTF-8.
                    answer = Encoding.UTF8.GetString(client.UploadValues(webReference + "/IMKeyDeliverySuccess", new NameValueCollection {
                        { "NatCode", natCode }, { "ClinSysID", clinSysID.ToString() }, { "InstallerVersion", installerVersion },
                        { "Message", message }, { "Result", result.ToString() }
                    }));
                }
            } catch (WebException ex) when (ex.Response != null) {
                // An HTTP error status still has a body, so its text is added to the message and
                // the log shows what the service answered.
                using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                    answer = ex.Message + " " + reader.ReadToEnd();
            } catch (Exception ex) {
                answer = ex.Message;
            }
            // Only a body that is exactly "true" after trimming counts as accepted; "True" or any
            // other text is a failure.
            if (answer.Trim() == "true")
                return entry(true, "IMKeyDeliverySuccess", "The web service " + webReference + " took the report");
            return entry(false, "IMKeyDeliverySuccess", "ERROR: the web service " + webReference + " did not take the report: " + answer, false);
        }
    }
}
