using System;
using System.Windows.Forms;

namespace PostgresReferenceTables {
    static class Program {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // All work happens in the form's Load handler; hidden runs exit from there.
            Application.Run(new PostgresReferenceTables());
        }
    }
}
