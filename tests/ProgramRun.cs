/*
 * Sets up a throwaway run of the built program for the tests. It makes a temp folder with a copy
 * of the test output folder, a mono registry holding NatCode, ClinSysID and SourceConfigDir, and a
 * home folder for pgpass.conf. A Python stub on a free loopback port serves the scripts under
 * Files. Tests call Config and Script, then Start or Run, then read Log; Dispose kills the stub
 * and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests {
    /// <summary>
    /// The built program in a folder of its own, run as a user runs it (mono, MONO_IOMAP=all) with its own registry,
    /// config and home folder, and stubs/webservice.py serving its scripts and taking its report.
    /// </summary>
    class ProgramRun : IDisposable {
        /// <summary>
        /// The GUID makes each instance's folder its own, so runs never share files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "rt-" + Guid.NewGuid().ToString("N"));
        public string Program => Path.Combine(Folder, "program");
        public string Files => Path.Combine(Folder, "files");
        /// <summary>
        /// This is where the program's pgpassPath lands under the HOME that Start sets, because
        /// Start removes XDG_CONFIG_HOME.
        /// </summary>
        public string Pgpass => Path.Combine(Folder, "home", "user", ".config", "postgresql", "pgpass.conf");
        public string Log => File.ReadAllText(Path.Combine(Program, "PostgresReferenceTables.log"));
        public readonly string Url;
        readonly Process webService;

        public ProgramRun(int clinSysID) {
            string registry = Path.Combine(Folder, "registry", "LocalMachine", "software", "evmeriaimupdate");
            Directory.CreateDirectory(registry);
            // SourceConfigDir points at Folder, which is where Config writes ReferenceTables.xml,
            // so the program finds that config.
            File.WriteAllText(Path.Combine(registry, "values.xml"), "<values><value name=\"NatCode\" type=\"string\">NAT42</value><value name=\"ClinSysID\" type=\"int\">"
                + clinSysID + "</value><value name=\"SourceConfigDir\" type=\"string\">" + Folder + "</value></values>");
            Directory.CreateDirectory(Program);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(Program, Path.GetFileName(file)));
            Directory.CreateDirectory(Path.GetDirectoryName(Pgpass));
            Directory.CreateDirectory(Files);
            // Port 0 lets the system choose a free port, which is released again so the stub can
            // bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            // Goes four folders up from the test binaries to reach stubs/webservice.py.
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "webservice.py");
            webService = Process.Start(new ProcessStartInfo("python3", stub + " " + port + " " + Files) { UseShellExecute = false });
            // Waits at most 50 × 100 ms = 5 s for the stub to accept connections, then carries on
            // either way.
            for (int i = 0; i < 50 && !listening(port); i++)
                Thread.Sleep(100);
        }
        static bool listening(int port) {
            try {
                new TcpClient("127.0.0.1", port).Close();
                return true;
            } catch (SocketException) {
                return false;
            }
        }
        // Releases with WebReference="WEB" point at the stub.
        public void Config(string releases, string groups) {
            File.WriteAllText(Path.Combine(Folder, "ReferenceTables.xml"), "<ReferenceTables FilesUrl=\"" + Url + "/files\">" + releases.Replace("WEB", Url) + groups + "</ReferenceTables>");
        }
        public void Script(string releaseType, string group, string name, string sql) {
            Directory.CreateDirectory(Path.Combine(Files, releaseType, group));
            File.WriteAllText(Path.Combine(Files, releaseType, group, name), sql);
        }
        public Process Start(string args) {
            // psql takes a pgpass.conf only when nobody else may read it, which a umask of 077 gives on this host.
            var program = new ProcessStartInfo("sh", "-c \"umask 077 && exec mono PostgresReferenceTables.exe " + args + " 2>/dev/null\"") { UseShellExecute = false, WorkingDirectory = Program };
            program.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Points mono at the per-run registry written in the constructor.
            program.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            program.EnvironmentVariables["HOME"] = Path.Combine(Folder, "home", "user");
            program.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            return Process.Start(program);
        }
        // A hidden run, to its end.
        public string Run(string args = "") {
            using (var process = Start(args))
                process.WaitForExit(180000);
            return Log;
        }
        public void Dispose() {
            webService.Kill();
            // Deletes the program copy, the registry, the config, the scripts and the home folder
            // together.
            Directory.Delete(Folder, true);
        }
    }
}
