/*
 * Prints a PDF through a hidden Acrobat ActiveX control on an invisible form, then watches the
 * printer's queue to decide when the form may close. Load registers the file and user as a
 * monitored job on PrinterName, hooks the monitor's job events, starts the print and starts a
 * polling timer. Job events pass through monitor_JobSpooled, which ends the run once a job is no
 * longer spooling. The timer ends it once the printer no longer holds the monitored job. Both
 * paths claim the finish through SetPrintFinished, so only the first one removes the printer,
 * disconnects and clicks the hidden button that closes the form.
 */
using AxAcroPDFLib;
using Microsoft.Win32;
using PrinterMonitorTW;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace CLPrintMini
{
    public class Adobe1 : Form
    {
        /// <summary>
        /// First page to print; together with _printToPage, 0 and 0 means the whole document.
        /// </summary>
        private int _printFromPage = 0;

        private int _printToPage = 0;

        /// <summary>
        /// Passed as the fit argument to both printAllFit and printPagesFit.
        /// </summary>
        private bool FitAdobe = false;

        /// <summary>
        /// Written only inside SetPrintFinished under printFinishedLock; monitor_JobSpooled also
        /// reads it without the lock, but only as an early exit.
        /// </summary>
        private bool HasPrintFinished = false;

        private object printFinishedLock = new object();

        private IContainer components;

        private AxAcroPDF pdfPrinter;

        private Button finishedPrinting;

        private PrinterMonitorComponent monitor;

        private string _printerstring;

        private string FileToPrint = "";

        /// <summary>
        /// Identifies the job to the monitor by file name and print user; Load replaces this
        /// instance with a fresh one.
        /// </summary>
        private MonitoredJobInfo JobInfo = new MonitoredJobInfo();

        /// <summary>
        /// With only System.Windows.Forms imported, this is the Forms timer, so its ticks run on
        /// the UI thread.
        /// </summary>
        private Timer checkTime = new Timer();

        /// <summary>
        /// Load assigns a new PrinterMonitorComponent, so a monitor set here before Load is
        /// replaced.
        /// </summary>
        public PrinterMonitorComponent Pmon
        {
            get
            {
                return monitor;
            }
            set
            {
                monitor = value;
            }
        }

        /// <summary>
        /// Setting Name stores the path to print rather than the control's name;
        /// InitializeComponent sets the control name through base.Name.
        /// </summary>
        public string Name
        {
            set
            {
                FileToPrint = value;
            }
        }

        /// <summary>
        /// Must be set before Load, because AddPrinter, DoesPrinterContainsMonitoredJob and
        /// RemovePrinter all look the printer up by this string.
        /// </summary>
        public string PrinterName
        {
            get
            {
                return _printerstring;
            }
            set
            {
                _printerstring = value;
            }
        }

        public int PrintFromPage
        {
            set
            {
                _printFromPage = value;
            }
        }

        public int PrintTOPage
        {
            set
            {
                _printToPage = value;
            }
        }

        public bool FitToPage
        {
            set
            {
                FitAdobe = value;
            }
        }

        public Adobe1()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Runs once the form loads; all printing starts here, so every property must be set before
        /// the form is shown.
        /// </summary>
        private void Adobe1_Load(object sender, EventArgs e)
        {
            Program.TraceInfo("In Adobe1 Form Load", LogLevel.All);
            Program.TraceInfo(MsgConst.Msg_VariableAndValue + string.Format(MsgConst.Msg_PathInfo, FileToPrint, FitAdobe, _printFromPage, _printToPage), LogLevel.Debug);
            // Without a file name, nothing is printed, and no monitor or timer is started. The form
            // closes once Load has returned.
            if (string.IsNullOrEmpty(FileToPrint))
            {
                Program.TraceInfo(MsgConst.Msg_BadFileName, LogLevel.All);
                BeginInvoke(new RunEndTestCallback(runEndTest), new object[] { false });
                return;
            }
            monitor = new PrinterMonitorComponent();
            JobInfo = new MonitoredJobInfo();
            // Setting src loads the document into the control before either print call uses it.
            pdfPrinter.src = FileToPrint;
            JobInfo.FileName = FileToPrint;
            JobInfo.User = Program.GetPrintUser();
            Program.TraceInfo(string.Concat(MsgConst.Msg_PrintingFile, FileToPrint, MsgConst.Msg_ForUser, JobInfo.User, MsgConst.Msg_MachineNamePrinter, Environment.MachineName, MsgConst.Msg_PrinterName, PrinterName), LogLevel.All);
            monitor.AddPrinter(PrinterName, JobInfo);
            monitor.JobSet += new PrinterMonitorComponent.PrintJobEventHandler(monitor_JobSet);
            monitor.JobWritten += new PrinterMonitorComponent.PrintJobEventHandler(monitor_JobWritten);
            monitor.JobDeleted += new PrinterMonitorComponent.PrintJobEventHandler(monitor_JobDeleted);
            pdfPrinter.OnError += new EventHandler(pdfPrinter_OnError);
            // From 0 to 0 prints everything, while From 2 to 5 calls printPagesFit(2, 5,
            // FitAdobe); a single nonzero bound also takes the page path.
            if (_printFromPage == 0 && _printToPage == 0)
            {
                pdfPrinter.printAllFit(FitAdobe);
            }
            else
            {
                pdfPrinter.printPagesFit(_printFromPage, _printToPage, FitAdobe);
            }
            Program.TraceInfo(MsgConst.Msg_AfterPrintAllFit, LogLevel.All);
            // The first check comes after 10 seconds; each tick then sets the interval to 5
            // seconds.
            checkTime.Interval = 10000;
            checkTime.Tick += new EventHandler(checkHasPrinted_Tick);
            checkTime.Start();
            Program.TraceInfo("In Adobe1 Form Load", LogLevel.All);
        }

        /// <summary>
        /// A job counts as printed as soon as Spooling is false, even if it is still in the queue.
        /// </summary>
        private bool IsPrintJobPrinted(PrintJob printJob)
        {
            Program.TraceInfo(MsgConst.Msg_EnterFunction + "IsPrintJobPrinted", LogLevel.All);
            bool hasPrinted = !printJob.Spooling;
            Program.TraceInfo("has printed? " + hasPrinted + MsgConst.Msg_ExitFunction, LogLevel.All);
            return hasPrinted;
        }

        /// <summary>
        /// Builds log text only; because any exception is swallowed, a null PrintJob leaves the
        /// text empty instead of failing the event handler.
        /// </summary>
        private string PrintJobToString(PrintJobEventArgs Event)
        {
            Program.TraceInfo(MsgConst.Msg_EnterFunction + "PrintJobToString", LogLevel.All);
            string str = "";
            if (Event == null)
            {
                str = MsgConst.Msg_NullEvent;
            }
            else
            {
                try
                {
                    str = str + MsgConst.Msg_PrintJob + Event.PrintJob.JobId;
                    str = str + MsgConst.Msg_DocName + Event.PrintJob.Document;
                    str = str + MsgConst.Msg_EventType + Event.EventType;
                    str = str + MsgConst.Msg_Status + Event.PrintJob.StatusCode;
                    str = str + MsgConst.Msg_MachineNamePrinter + Event.PrintJob.MachineName;
                }
                catch (Exception)
                {
                }
            }
            Program.TraceInfo(MsgConst.Msg_ExitFunction + "PrintJobToString", LogLevel.All);
            return str;
        }

        /// <summary>
        /// Polling fallback for when no job event reports the finish.
        /// </summary>
        private void checkHasPrinted_Tick(object sender, EventArgs e)
        {
            Program.TraceInfo(MsgConst.Msg_EnterFunction + "checkHasPrinted_Tick", LogLevel.All);
            checkTime.Interval = 5000;
            // The && order means SetPrintFinished runs only after the job has left the queue, so
            // the flag is never claimed while the job is still listed; otherwise the timer keeps
            // ticking.
            if (!monitor.DoesPrinterContainsMonitoredJob(PrinterName, JobInfo) && SetPrintFinished())
            {
                Program.TraceInfo(MsgConst.Msg_PrinterFound, LogLevel.All);
                monitor.RemovePrinter(PrinterName);
                monitor.Disconnect();
                runEndTest(true);
                return;
            }
            Program.TraceInfo(MsgConst.Msg_PrinterMissing, LogLevel.All);
        }

        private void monitor_JobDeleted(object sender, PrintJobEventArgs Event)
        {
            Program.TraceInfo(MsgConst.Msg_monitor_JobDeleted + PrintJobToString(Event) + MsgConst.Msg_EnterFunction, LogLevel.All);
            monitor_JobSpooled(Event.PrintJob);
            Program.TraceInfo(MsgConst.Msg_monitor_JobDeleted + PrintJobToString(Event) + MsgConst.Msg_ExitFunction, LogLevel.All);
        }

        /// <summary>
        /// Shared by the JobSet, JobWritten and JobDeleted handlers; the flag check is a fast exit,
        /// and SetPrintFinished makes the final decision under the lock.
        /// </summary>
        private void monitor_JobSpooled(PrintJob printJob)
        {
            Program.TraceInfo(MsgConst.Msg_EnterFunction + "monitor_JobSpooled HasPrinted has value: ", LogLevel.All);
            if (HasPrintFinished)
            {
                Program.TraceInfo(string.Concat(MsgConst.Msg_AlreadyPrinted, HasPrintFinished, MsgConst.Msg_ExitFunction), LogLevel.All);
                return;
            }
            // SetPrintFinished is called only for a job that is no longer spooling, so a spooling
            // job leaves the finish open for a later event or the timer.
            if (IsPrintJobPrinted(printJob) && SetPrintFinished())
            {
                monitor.RemovePrinter(PrinterName);
                monitor.Disconnect();
                Program.TraceInfo(MsgConst.Msg_Printed, LogLevel.All);
                runEndTest(true);
            }
            Program.TraceInfo(MsgConst.Msg_ExitFunction + "monitor_JobSpooled", LogLevel.All);
        }

        /// <summary>
        /// Sets HasPrintFinished and tells whether this call was the one that set it. The monitor
        /// events and the timer all end the print through it, so only one of them goes on.
        /// </summary>
        private bool SetPrintFinished()
        {
            lock (printFinishedLock)
            {
                // The first caller sees false and returns true; every later caller sees true and
                // returns false.
                bool wasFinished = HasPrintFinished;
                HasPrintFinished = true;
                return !wasFinished;
            }
        }

        private void monitor_JobWritten(object sender, PrintJobEventArgs Event)
        {
            Program.TraceInfo(MsgConst.Msg_monitor_JobWritten + PrintJobToString(Event) + MsgConst.Msg_EnterFunction, LogLevel.All);
            monitor_JobSpooled(Event.PrintJob);
            Program.TraceInfo(MsgConst.Msg_monitor_JobWritten + PrintJobToString(Event) + MsgConst.Msg_ExitFunction, LogLevel.All);
        }

        /// <summary>
        /// A control error ends the run through the same hidden button as a finished print.
        /// </summary>
        private void pdfPrinter_OnError(object sender, EventArgs e)
        {
            runEndTest(true);
        }

        private void monitor_JobSet(object sender, PrintJobEventArgs Event)
        {
            Program.TraceInfo(MsgConst.Msg_monitor_JobSet + PrintJobToString(Event) + MsgConst.Msg_EnterFunction, LogLevel.All);
            monitor_JobSpooled(Event.PrintJob);
            Program.TraceInfo(MsgConst.Msg_monitor_JobSet + PrintJobToString(Event) + MsgConst.Msg_ExitFunction, LogLevel.All);
        }

        /// <summary>
        /// Ends the run by clicking finishedPrinting. When called off the button's thread, Invoke
        /// runs this method again on that thread and waits for it, so PerformClick always runs on
        /// the UI thread.
        /// </summary>
        private void runEndTest(object info)
        {
            Program.TraceInfo(MsgConst.Msg_EnterFunction + "runEndTest", LogLevel.All);
            if (finishedPrinting.InvokeRequired)
            {
                finishedPrinting.Invoke(new RunEndTestCallback(runEndTest), new object[] { info });
            }
            else
            {
                finishedPrinting.PerformClick();
            }
            Program.TraceInfo(MsgConst.Msg_ExitFunction + "runEndTest", LogLevel.All);
        }

        /// <summary>
        /// Click handler of the hidden button and the single place where the form closes.
        /// </summary>
        private void StopPrintProcess(object sender, EventArgs e)
        {
            Program.TraceInfo(MsgConst.Msg_EnterFunction + "StopPrintProcess Button Event", LogLevel.All);
            try
            {
                Program.TraceInfo(MsgConst.Msg_Closing_Form, LogLevel.All);
                // The timer is stopped before Close so that no further tick polls a monitor that
                // has already been disconnected.
                checkTime.Stop();
                Close();
                Program.TraceInfo(MsgConst.Msg_FormClosed, LogLevel.All);
            }
            catch (Exception exception)
            {
                Program.TraceInfo(MsgConst.Msg_EXIT_FUNCTION + exception.Message, LogLevel.All);
                // If Close throws, the whole application exits instead of leaving the hidden form
                // open.
                Application.Exit();
            }
            Program.TraceInfo(MsgConst.Msg_ExitFunction + "StopPrintProcess Button Event", LogLevel.All);
        }

        /// <summary>
        /// For each listed Acrobat or Reader product key under the current user, the code checks
        /// for a FeatureLockDown subkey. If it exists, DivertAllPrintsToLocalPrinter = 1 is written
        /// to the product's parent key, which is created if it is missing. For example, if only
        /// Reader 11.0's FeatureLockDown exists, only that block writes. The first exception skips
        /// every remaining block and is only logged.
        /// </summary>
        public static void AdobeScriptFix()
        {
            try
            {
                Program.TraceInfo(MsgConst.Msg_adobeScriptOverrides, LogLevel.All);
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Software\\Policies\\Adobe\\Acrobat Reader\\9.0\\FeatureLockDown", true);
                if (registryKey != null)
                {
                    // The ?? falls back to CreateSubKey when the writable open returns null,
                    // because the key does not exist.
                    registryKey = Registry.CurrentUser.OpenSubKey("Software\\Policies\\Adobe\\Acrobat Reader", true) ?? Registry.CurrentUser.CreateSubKey("Software\\Policies\\Adobe\\Acrobat Reader");
                    if (registryKey != null)
                    {
                        registryKey.SetValue("DivertAllPrintsToLocalPrinter", 1);
                    }
                }
                registryKey = Registry.CurrentUser.OpenSubKey("Software\\Adobe\\Acrobat Reader\\9.0\\FeatureLockDown", true);
                if (registryKey != null)
                {
                    registryKey = Registry.CurrentUser.OpenSubKey("Software\\Adobe\\Acrobat Reader", true) ?? Registry.CurrentUser.CreateSubKey("Software\\Adobe\\Acrobat Reader");
                    if (registryKey != null)
                    {
                        registryKey.SetValue("DivertAllPrintsToLocalPrinter", 1);
                    }
                }
                registryKey = Registry.CurrentUser.OpenSubKey("Software\\Adobe\\Acrobat Reader\\10.0\\FeatureLockDown", true);
                if (registryKey != null)
                {
                    registryKey = Registry.CurrentUser.OpenSubKey("Software\\Adobe\\Acrobat Reader", true) ?? Registry.CurrentUser.CreateSubKey("Software\\Adobe\\Acrobat Reader");
                    if (registryKey != null)
                    {
                        registryKey.SetValue("DivertAllPrintsToLocalPrinter", 1);
                    }
                }
                registryKey = Registry.CurrentUser.OpenSubKey("Software\\Adobe\\Acrobat Reader\\11.0\\FeatureLockDown", true);
                if (registryKey != null)
                {
                    registryKey = Registry.CurrentUser.OpenSubKey("Software\\Adobe\\Acrobat Reader", true) ?? Registry.CurrentUser.CreateSubKey("Software\\Adobe\\Acrobat Reader");
                    if (registryKey != null)
                    {
                        registryKey.SetValue("DivertAllPrintsToLocalPrinter", 1);
                    }
                }
                // The DC FeatureLockDown key is checked twice; the first match writes under Adobe
                // Acrobat and the second under Acrobat Reader.
                registryKey = Registry.CurrentUser.OpenSubKey("Software\\Adobe\\Adobe Acrobat\\DC\\FeatureLockDown", true);
                if (registryKey != null)
                {
                    registryKey = Registry.CurrentUser.OpenSubKey("Software\\Adobe\\Adobe Acrobat", true) ?? Registry.CurrentUser.CreateSubKey("Software\\Adobe\\Adobe Acrobat");
                    if (registryKey != null)
                    {
                        registryKey.SetValue("DivertAllPrintsToLocalPrinter", 1);
                    }
                }
                registryKey = Registry.CurrentUser.OpenSubKey("Software\\Adobe\\Adobe Acrobat\\DC\\FeatureLockDown", true);
                if (registryKey != null)
                {
                    registryKey = Registry.CurrentUser.OpenSubKey("Software\\Adobe\\Acrobat Reader", true) ?? Registry.CurrentUser.CreateSubKey("Software\\Adobe\\Acrobat Reader");
                    if (registryKey != null)
                    {
                        registryKey.SetValue("DivertAllPrintsToLocalPrinter", 1);
                    }
                }
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }
            catch (Exception exception)
            {
                Program.TraceInfo(MsgConst.Msg_cannotOverride + exception.Message, LogLevel.All);
            }
            Program.TraceInfo(MsgConst.Msg_exitAdobeScriptOverrides, LogLevel.All);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Keeps the form out of sight: 1x1 client size, no border or control box, minimized, not
        /// shown in the taskbar, with both controls placed at -100,-100. The ActiveX state is
        /// restored from resources between BeginInit and EndInit. Load is hooked here.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(Adobe1));
            this.finishedPrinting = new Button();
            this.pdfPrinter = new AxAcroPDF();
            ((ISupportInitialize)this.pdfPrinter).BeginInit();
            base.SuspendLayout();
            this.finishedPrinting.FlatStyle = FlatStyle.Flat;
            this.finishedPrinting.ForeColor = SystemColors.Control;
            this.finishedPrinting.Location = new Point(-100, -100);
            this.finishedPrinting.Name = "finishedPrinting";
            this.finishedPrinting.Size = new System.Drawing.Size(1, 1);
            this.finishedPrinting.TabIndex = 1;
            this.finishedPrinting.UseVisualStyleBackColor = true;
            this.finishedPrinting.Click += new EventHandler(this.StopPrintProcess);
            this.pdfPrinter.Enabled = true;
            this.pdfPrinter.Location = new Point(-100, -100);
            this.pdfPrinter.Name = "pdfPrinter";
            this.pdfPrinter.OcxState = (AxHost.State)componentResourceManager.GetObject("pdfPrinter.OcxState");
            this.pdfPrinter.Size = new System.Drawing.Size(1, 1);
            this.pdfPrinter.TabIndex = 0;
            base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(1, 1);
            base.ControlBox = false;
            base.Controls.Add(this.finishedPrinting);
            base.Controls.Add(this.pdfPrinter);
            base.FormBorderStyle = FormBorderStyle.None;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "Adobe1";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.Manual;
            this.Text = "";
            base.TransparencyKey = SystemColors.Control;
            base.WindowState = FormWindowState.Minimized;
            base.Load += new EventHandler(this.Adobe1_Load);
            ((ISupportInitialize)this.pdfPrinter).EndInit();
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Matches runEndTest so it can be passed to Invoke and BeginInvoke.
        /// </summary>
        private delegate void RunEndTestCallback(object item);
    }
}
