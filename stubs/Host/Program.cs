// The example host standing in for Word, Excel or PowerPoint (not a real Office program): its start.
using System;
using System.Windows.Forms;

namespace GarneRa.Host
{
    static class Program
    {
        /// <summary>args[0]: word, excel or powerpoint.</summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 1 || Array.IndexOf(HostForm.Kinds, args[0].ToLowerInvariant()) < 0)
            {
                Console.Error.WriteLine("usage: GarneRa.Host word|excel|powerpoint");
                Environment.Exit(1);
            }

            // Like Office, exceptions from add-in code (also through BeginInvoke) are shown, not fatal.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) => HostForm.ShowError(e.Exception);

            Application.Run(new HostForm(args[0].ToLowerInvariant()));
        }
    }
}
