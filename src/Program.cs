/*
 * Starts the checker: with --self-test it runs the self-tests, passing the next argument if there
 * is one, and returns their exit code; otherwise it shows the form, in demo mode if --demo
 * appears.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace AlvaRio.SellerChecker
{
    internal static class Program
    {
        [STAThread]
        internal static int Main(string[] args)
        {
            var selfTest = Array.IndexOf(args, "--self-test");
            if (selfTest >= 0) return SelfTests.Run(selfTest + 1 < args.Length ? args[selfTest + 1] : null);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new CheckerForm(args.Contains("--demo")));
            return 0;
        }
    }
}
