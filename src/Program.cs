using System;
using System.Windows.Forms;

namespace DiskSpeedTest
{
    internal static class Program
    {
        /// <summary>
        /// The command-line jobs run without a window so they can be scripted; each SelfTest method
        /// reads its own arguments from args[1] on, and its exit code is the process's.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0].ToLowerInvariant() : "")
            {
                case "--selftest": return SelfTest.Run(args);
                case "--health": return SelfTest.Health(args);
                case "--rawtest": return SelfTest.RawTest(args);
                case "--diagnose": return SelfTest.Diagnose(args);
                case "--inventory": return SelfTest.Inventory(args);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }
}
