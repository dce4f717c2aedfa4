/*
 * Runs Program.Main on an STA thread with command-line style arguments and checks the default CUPS
 * printer and the current user's registry. Each test snapshots completed job ids first, so NewJob
 * can pick the single job the run added; nothing else may print to that queue meanwhile. Print
 * options are read from the job's raw control file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CLPrintMini;
using Microsoft.Win32;
using Xunit;

namespace CLPrintMini.Tests
{
    /// <summary>
    /// Each job runs the program as its start does, against CUPS's default printer (a raw queue).
    /// </summary>
    public class JobTests
    {
        private static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "clprintmini-tests")).FullName;

        [Fact]
        public void PrintsWholePdf()
        {
            string[] before = CompletedJobs();
            Finish(Start(Pdf("whole.pdf")), 30);
            string control = ControlFile(NewJob(before));
            Assert.DoesNotContain("page-ranges", control);
            Assert.DoesNotContain("fit-to-page", control);
        }

        [Fact]
        public void PrintsPageRangeFittedToPage()
        {
            string[] before = CompletedJobs();
            // Since args[1] is not "fit", Main parses 2 and 3 as the range, and the trailing "fit"
            // sets FitToPage.
            Finish(Start(Pdf("range.pdf"), "2", "3", "fit"), 30);
            string control = ControlFile(NewJob(before));
            // IPP encoding: value length 8, then the two 4-byte big-endian bounds 2 and 3;
            // fit-to-page below is a one-byte true.
            Assert.Contains("page-ranges\0\x08\0\0\0\x02\0\0\0\x03", control);
            Assert.Contains("fit-to-page\0\x01\x01", control);
        }

        [Fact]
        public void WaitsWhileTheJobIsQueued()
        {
            string[] before = CompletedJobs();
            Cups("cupsdisable", Printer());
            Thread run;
            try
            {
                run = Start(Pdf("held.pdf"));
                // Past the first queue check at 10 seconds.
                Assert.False(run.Join(TimeSpan.FromSeconds(13)));
                Assert.Contains("held.pdf", Cups("lpq", "-P " + Printer()));
            }
            finally
            {
                // Re-enabled in finally so a failed assertion does not leave the queue stopped for
                // later tests.
                Cups("cupsenable", Printer());
            }
            Finish(run, 20);
            NewJob(before);
        }

        [Fact]
        public void ViewerErrorEndsTheRun()
        {
            string[] before = CompletedJobs();
            // The run must end quickly even though nothing can be spooled, leaving no completed or
            // queued job.
            Finish(Start(Path.Combine(Dir, "missing.pdf")), 5);
            Assert.Equal(before, CompletedJobs());
            Assert.DoesNotContain("missing.pdf", Cups("lpq", "-P " + Printer()));
        }

        [Fact]
        public void StartWithNoFileEnds()
        {
            string[] before = CompletedJobs();
            // Main gives the form an empty file name here; "no entries" is what lpq prints for an
            // empty queue.
            Finish(Start(), 5);
            Assert.Equal(before, CompletedJobs());
            Assert.Contains("no entries", Cups("lpq", "-P " + Printer()));
        }

        [Fact]
        public void StartDivertsPrintsForVersionsWithLockDown()
        {
            // The false argument skips a missing key instead of throwing, so each run starts from
            // a fresh tree.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Adobe", false);
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Policies\\Adobe", false);
            Registry.CurrentUser.CreateSubKey("Software\\Adobe\\Acrobat Reader\\11.0\\FeatureLockDown").Close();
            Registry.CurrentUser.CreateSubKey("Software\\Policies\\Adobe\\Acrobat Reader\\9.0\\FeatureLockDown").Close();
            Registry.CurrentUser.CreateSubKey("Software\\Adobe\\Adobe Acrobat\\DC").Close();
            // Main calls AdobeScriptFix before reading any argument, so a run with no file still
            // applies the registry change.
            Finish(Start(), 5);
            Assert.Equal(1, Registry.GetValue("HKEY_CURRENT_USER\\Software\\Adobe\\Acrobat Reader", "DivertAllPrintsToLocalPrinter", null));
            Assert.Equal(1, Registry.GetValue("HKEY_CURRENT_USER\\Software\\Policies\\Adobe\\Acrobat Reader", "DivertAllPrintsToLocalPrinter", null));
            Assert.Null(Registry.GetValue("HKEY_CURRENT_USER\\Software\\Adobe\\Adobe Acrobat", "DivertAllPrintsToLocalPrinter", null));
        }

        private static string Pdf(string name)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, "%PDF-1.4\n%%EOF\n");
            return path;
        }

        /// <summary>
        /// Shared by Start and Finish, so this class's tests must run one at a time, as xUnit does
        /// by default within a class.
        /// </summary>
        private static Exception failure;

        private static Thread Start(params string[] args)
        {
            failure = null;
            Thread run = new Thread(delegate ()
            {
                try
                {
                    Program.Main(args);
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
            });
            // Main's STAThread attribute does not apply when called on another thread, and its
            // Windows Forms message loop needs STA.
            run.SetApartmentState(ApartmentState.STA);
            run.Start();
            return run;
        }

        private static void Finish(Thread run, int seconds)
        {
            Assert.True(run.Join(TimeSpan.FromSeconds(seconds)), "the program did not end");
            Assert.Null(failure);
        }

        private static string Printer()
        {
            return new System.Drawing.Printing.PrinterSettings().PrinterName;
        }

        private static string Cups(string command, string args)
        {
            ProcessStartInfo start = new ProcessStartInfo(command, args);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static string[] CompletedJobs()
        {
            // Keeps each lpstat line's first word, the job id such as lab-printer-42, and sorts so
            // Assert.Equal ignores output order.
            return Cups("lpstat", "-W completed -o " + Printer()).Split('\n').Select(l => l.Split(' ')[0]).Where(l => l != "").OrderBy(l => l).ToArray();
        }

        /// <summary>The one job completed since, by its number.</summary>
        private static int NewJob(string[] before)
        {
            string job = Assert.Single(CompletedJobs().Except(before));
            // LastIndexOf handles hyphenated printer names: lab-printer-42 gives 42.
            return int.Parse(job.Substring(job.LastIndexOf('-') + 1));
        }

        /// <summary>CUPS rewrites a job's control file by renaming, so it can be gone for a moment.</summary>
        private static string ControlFile(int job)
        {
            for (int tries = 1; ; tries++)
            {
                try
                {
                    // Job 42 reads c00042; ISO-8859-1 maps each byte to one char, so binary
                    // attribute bytes survive Contains.
                    return Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(string.Format("/var/spool/cups/c{0:D5}", job)));
                }
                catch (FileNotFoundException) when (tries < 50)
                {
                    // Tries 1 to 49 sleep 100 ms; on the 50th the filter fails and the exception
                    // propagates.
                    Thread.Sleep(100);
                }
            }
        }
    }
}
