// Stand-in for Adobe's ActiveX PDF viewer control (AxAcroPDFLib.AxAcroPDF), which cannot be had
// here. It renders nothing: printing hands the file to the default printer's queue with CUPS's lp,
// as the real control prints to the default printer. Only the members that Adobe1 uses.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

namespace AxAcroPDFLib
{
    public class AxAcroPDF : Control, ISupportInitialize
    {
        public AxHost.State OcxState { get; set; }

        /// <summary>The path of the PDF.</summary>
        public string src { get; set; }

        /// <summary>Raised, on another thread, when the spooler refuses the file.</summary>
        public event EventHandler OnError;

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void printAllFit(bool shrinkToFit)
        {
            Print("", shrinkToFit);
        }

        public void printPagesFit(int from, int to, bool shrinkToFit)
        {
            Print(string.Concat("-P ", from, "-", to, " "), shrinkToFit);
        }

        // Does not wait for lp: its exit is reported later, as the real control's events are.
        private void Print(string pages, bool shrinkToFit)
        {
            Process lp = new Process();
            lp.StartInfo = new ProcessStartInfo("lp", string.Concat(pages, shrinkToFit ? "-o fit-to-page " : "", "-- \"", src, "\""));
            lp.StartInfo.UseShellExecute = false;
            lp.EnableRaisingEvents = true;
            lp.Exited += delegate
            {
                if (lp.ExitCode != 0 && OnError != null)
                {
                    OnError(this, EventArgs.Empty);
                }
            };
            lp.Start();
        }
    }
}
