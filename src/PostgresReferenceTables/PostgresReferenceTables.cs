using EvmeriaIMUpdate_Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PostgresReferenceTables {
    public partial class PostgresReferenceTables : Form {
        bool showUI = false;
        bool ranAsAdmin = false;
        int ClinSysID = 0;
        string releaseType = "unknown";
        string LogLMISessionName = "unknown";
        string returnMessage = "";
        string errorMessages = "";
        bool QA = false;
        /// <summary>
        /// Starts true and is only ever set false by Logging, so the run reports success unless
        /// some entry failed.
        /// </summary>
        bool Result = true;
        string NatCode = "unknown";
        string userName = "unknown";
        string machineName = "unknown";
        string InstallerVersion = "version unknown";
        string ClinSysName = "unknown";
        System.Xml.Linq.XDocument Config;
        string SourceConfigDirValue = "NotSet";
        string webReference = "UNKNOWN";
        int retries = 3;
        string connectionString = "UNKNOWN";

        public PostgresReferenceTables() {
            InitializeComponent();
        }
        /// <summary>
        /// Runs the whole job on the UI thread inside Load, so the window only repaints where
        /// Refresh is called.
        /// </summary>
        private void PostgresReferenceTables_Load(object sender, EventArgs e) {
            //Set up the environment/ Figure out command line arguments
            foreach (string arg in Environment.GetCommandLineArgs()) {
                // Any argument containing the keyword matches, so "/showui" and "-ShowUI" both
                // work; an argument containing both keywords only sets showUI.
                if (arg.ToLower().Contains("showui")) {
                    showUI = true;
                } else if (arg.ToLower().Contains("qateam")) {
                    QA = true;
                } else if (arg.ToLower().Contains("retries")) {
                    try {
                        // The number after "=" is read whatever comes before it, so "retries=5",
                        // "/retries=5" and "-retries=5" all give 5.
                        retries = int.Parse(arg.Substring(arg.IndexOf('=') + 1));
                    } catch {
                        // Without a number the default stays.
                    }
                }
            }
            if (!showUI) {
                // Hide form off the screen.
                this.Visible = false;
                this.ShowIcon = false;
                this.WindowState = FormWindowState.Minimized;
            } else {
                // Set up form.
                this.ShowInTaskbar = true;
                this.ShowIcon = true;
                this.WindowState = FormWindowState.Normal;
            }
            this.Refresh();

            //Retrieve a 'look up' key that will allow us to lookup the correct vendor system for this installation
            var getNatCode = Common.getNatCode(true); NatCode = getNatCode.Item1; LoggingCol(getNatCode.Item2);

            //Retrive the vendor system type (needed to run the correct RT files)
            var getClinSysID = Common.getClinSysID(true); ClinSysID = getClinSysID.Item1; LoggingCol(getClinSysID.Item2);

            //Retrieve the vendor system name
            var getClinSysNameRes = Common.getClinSysName(ClinSysID); ClinSysName = getClinSysNameRes.Item1; LoggingCol(getClinSysNameRes.Item2);

            //Retrieve the username and machineName
            var getUserName = Common.getUserName(); userName = getUserName.Item1; LoggingCol(getUserName.Item2);

            var getMachineName = Common.getMachineName(); machineName = getMachineName.Item1; LoggingCol(getMachineName.Item2);

            var logLMISessionIDRes = Common.LogLMISessionID(); LogLMISessionName = logLMISessionIDRes.Item1; LoggingCol(logLMISessionIDRes.Item2);
            
            //Check is the program is being run as an admin (needed to update the reference table install path)
            var ranAsAdminRes = Common.ranAsAdmin(); ranAsAdmin = ranAsAdminRes.Item1; LoggingCol(ranAsAdminRes.Item2);

            //Set the version of this installer
            InstallerVersion = Application.ProductVersion + " - ReferenceTables";
            
            //Read the config file
            var readConfig = Common.readXMLconfig(Application.ProductName, "ReferenceTables"); Config = readConfig.Item1; LoggingCol(readConfig.Item2);
            // With no root, nothing is downloaded or run, but the result is still reported below.
            if (Config.Root != null) {
                //Check the version number of this program
                var checkVersionRes = Common.checkVersion(Application.ProductVersion, Config, QA); releaseType = checkVersionRes.Item1; LoggingCol(checkVersionRes.Item2);

                //Retrieve the webReference - this should be the latest active webservice
                var getWebReferenceRes = Common.getWebReference(Config, releaseType); webReference = getWebReferenceRes.Item1; LoggingCol(getWebReferenceRes.Item2);
                // An empty release type skips all downloads and cleanup; the web service update
                // still happens.
                if (!string.IsNullOrEmpty(checkVersionRes.Item1)) {
                    // IDs 9 and 14 run their scripts through Firebird; the other listed groups run
                    // PostgreSQL scripts on port 5432.
                    if (ClinSysID == 21 || ClinSysID == 25) {
                        //Vision - needs LETO RT's
                        LoggingCol(Common.downloadFiles(Config, releaseType.ToLower(), "LETO"));
                        LoggingCol(Common.runDownloadedPGSQLFiles(Config, releaseType.ToLower(), "LETO", ClinSysID, QA, 5432));
                    } else if (ClinSysID == 19 || ClinSysID == 22 || ClinSysID == 23) {
                        //SystemOne - needs TPP RT's
                        LoggingCol(Common.downloadFiles(Config, releaseType.ToLower(), "TPP"));
                        LoggingCol(Common.runDownloadedPGSQLFiles(Config, releaseType.ToLower(), "TPP", ClinSysID, QA, 5432));
                    } else if (ClinSysID == 27) {
                        //EMIS Web - needs EMIS RT's
                        LoggingCol(Common.downloadFiles(Config, releaseType.ToLower(), "EMIS"));
                        LoggingCol(Common.runDownloadedPGSQLFiles(Config, releaseType.ToLower(), "EMIS", ClinSysID, QA, 5432));
                    } else if (ClinSysID == 9 || ClinSysID == 14) {
                        //Micetro or INPS - needs INPSLan RT's
                        LoggingCol(Common.downloadFiles(Config, releaseType.ToLower(), "INPSLan"));
                        LoggingCol(Common.runDownloadedFirebirdSQLFiles(Config, releaseType.ToLower(), "INPSLan", ClinSysID, QA));
                    } else {
                        // An unmatched ID is logged as a failure, which sets Result false, and the
                        // pgpass cleanup below still runs for it.
                        Logging("systemID", "ERROR: There was no matching system found to carry out an update of the tables. This System ID is " + ClinSysID, false, true);
                    }

                    //Double check that this file has been removed - fix any issues with earlier failed updates
                    if (ClinSysID != 9 && ClinSysID != 14) {
                        //Do not remove for Micetro or INPS SQLLite 
                        Logging("removePGPassFile", "About to scan C for pgpass.conf files.", true, true);
                        // The cleanup runs after the scripts, for every ID except 9 and 14,
                        // including IDs that matched no group.
                        var cDrivePGPassFiles = Common.returnFiles(@"c:\", "pgpass.conf");
                        Logging("removePGPassFile", "There were " + cDrivePGPassFiles.Count() + " pgpass.conf files found", true, true);
                        LoggingCol(Common.removePGPassFile(cDrivePGPassFiles));

                        Logging("removePGPassFile", "About to scan User directories for pgpass.conf files.", true, true);
                        var userPGPassFiles = Common.returnPGUserRoamingDirectories();
                        Logging("removePGPassFile", "There were " + userPGPassFiles.Count() + " user directories found", true, true);
                        Logging("removePGPassFile", "About to scan all user directories for the pgpass.conf file", true, true);
                        LoggingCol(Common.removePGPassFile(userPGPassFiles));

                        //specific for this system:
                        Logging("removePGPassFile", "About to scan C:\\Postgres\\ for the pgpass.conf file.", true, true);
                        var postgresPGPassFiles = new List<string>();
                        // This fixed path is passed in directly, whether or not the scans found
                        // it.
                        postgresPGPassFiles.Add(@"C:\Postgres\pgpass.conf");
                        LoggingCol(Common.removePGPassFile(postgresPGPassFiles));
                    }
                }
            } else {
                Logging("ConfigXml", "No root elements were found in the config", false, true);
            }

            //Update webservice 
            WebServiceUpdate();

            // A hidden run ends here; with the UI shown, the window stays open so the log can be
            // read.
            if (!showUI)
                Application.Exit();
        }
        private void WebServiceUpdate() {
            bool whileLoop = false;
            // Up to retries attempts (3 unless a retries=N argument says otherwise), with a 30 s
            // sleep after every failed one, so three failures wait 90 s in total.
            int whileMax = retries;
            //Update the servers to confirm successful running of this program
            while (!whileLoop && whileMax > 0) {
                // The message is sent on one line, with apostrophes removed, newlines replaced by
                // " | " and " END." appended.
                var IMKeyDeliverySuccess = Common.IMKeyDeliverySuccess(NatCode, ClinSysID, InstallerVersion, returnMessage.Replace("'", "").Replace(System.Environment.NewLine, " | ") + " END.", Result, webReference);
                whileLoop = IMKeyDeliverySuccess.Item1; LoggingCol(IMKeyDeliverySuccess.Item2);
                whileMax--;
                if (!whileLoop)
                    Thread.Sleep(30000);
            }

            // Logged after the upload and not returned to the dashboard, so it only reaches the
            // text box and the log file.
            Logging("COMPLETE!", "Overall result = " + Result.ToString().Replace("True", "SUCCESS").Replace("False", "FAILED check log"), true, false);
            this.Text = Application.ProductName + " - completed successfully!";
            // The success title is set first and then replaced here when any entry failed.
            if (Result == false) {
                Logging("ERRORS listed above are as follows", errorMessages, true, false);
                this.Text = "Completed with ERRORS!";
            }
        }
        /// <summary>
        /// Each entry goes to the text box, to the log file and, when returnToDash is set, to the
        /// message sent to the web service.
        /// </summary>
        private void Logging(string eventStr, string messageStr, bool success, bool returnToDash) {
            // Write status messages.
            textBoxDetails.Text += DateTime.Now + " - " + eventStr + ": " + messageStr + Environment.NewLine;
            textBoxDetails.SelectionStart = textBoxDetails.TextLength;
            textBoxDetails.ScrollToCaret();
            // Forces a repaint, because the message loop does not run while Load is working.
            this.Refresh();

            //Write this to the log file in the current directory
            try {
                // The log sits next to the executable; write errors are swallowed so that logging
                // never stops the run.
                string path = Application.StartupPath + "\\PostgresReferenceTables.log";
                if (!File.Exists(path)) {
                    // Create a file to write to.
                    using (StreamWriter sw = File.CreateText(path)) {
                        sw.WriteLine(DateTime.Now + " - Log started");
                    }
                }
                using (StreamWriter sw = File.AppendText(path)) {
                    if (success) {
                        sw.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                    } else {
                        sw.WriteLine(DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr);
                        errorMessages = errorMessages + Environment.NewLine + "-------------------------------------" + DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr;
                    }
                }
            } catch {
                //do nothing - this could fail by lacking the permissions to create/ write a to a file
            }

            //For audit purposes - always return the first 200 chars
            if (returnToDash) {
                //Write the 200 characters to be sent to the webservice log
                if (messageStr.Length > 201)
                    messageStr = messageStr.Substring(0, 200) + "...";
                // An entry over 201 characters is cut to its first 200 plus "...": a 250-character
                // message is sent as 203 characters.
                returnMessage = returnMessage + eventStr + ": " + messageStr + " | ";
                //Make sure the number of characters doesn't exceed the eventual 4000 character limit on webservice
                if (returnMessage.Length > 3980)
                    returnMessage = returnMessage.Substring(0, 3980);
            }
            // Result only moves from true to false and is never reset.
            if (!success)
                Result = false;
        }
        private void LoggingCol(Common.LoggingObjCollection loggingCol) {
            // Entries are logged in collection order, each one updating Result and returnMessage.
            foreach (var col in loggingCol) {
                Logging(col.EventStr, col.MessageStr, col.Success, col.ReturnToDash);
                this.Refresh();
            }
        }
    }
}
