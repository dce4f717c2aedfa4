using System;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace CLPrintMini
{
    /// <summary>
    /// The start: CLPrintMini.exe FILE [FROM TO] [fit]. Prints FILE through the hidden Adobe1 form
    /// and ends when the form closes.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Adobe1.AdobeScriptFix();
            Adobe1 adobe = new Adobe1();
            adobe.Name = args.Length > 0 ? args[0] : "";
            if (args.Length > 2 && args[1] != "fit")
            {
                adobe.PrintFromPage = int.Parse(args[1]);
                adobe.PrintTOPage = int.Parse(args[2]);
            }
            adobe.FitToPage = args.Length > 1 && args[args.Length - 1] == "fit";
            // The viewer prints to the default printer, so that is the queue to watch.
            adobe.PrinterName = new PrinterSettings().PrinterName;
            Application.Run(adobe);
        }

        public static void TraceInfo(string message, LogLevel level)
        {
            Console.WriteLine(string.Concat(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), " ", level, " ", message));
        }

        public static string GetPrintUser()
        {
            return Environment.UserName;
        }
    }
}
