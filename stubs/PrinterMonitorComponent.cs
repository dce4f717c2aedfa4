// Working replacement for the PrinterMonitorTW print queue monitor library, which cannot be had
// here. It watches this machine's CUPS queues by reading `lpq -P PRINTER` about once a second,
// off the UI thread, and raises its events on that thread. Only the members that Adobe1 uses.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PrinterMonitorTW
{
    public class MonitoredJobInfo
    {
        public string FileName { get; set; }

        public string User { get; set; }
    }

    public class PrintJob
    {
        public int JobId { get; set; }

        public string Document { get; set; }

        /// <summary>The job's rank in lpq (active, 1st, 2nd...), or deleted once it has left.</summary>
        public string StatusCode { get; set; }

        public string MachineName { get; set; }

        /// <summary>True while the job waits in the queue; false once it prints or has gone.</summary>
        public bool Spooling { get; set; }

        internal string Size;
    }

    public class PrintJobEventArgs : EventArgs
    {
        public PrintJob PrintJob { get; set; }

        public string EventType { get; set; }
    }

    public class PrinterMonitorComponent
    {
        public delegate void PrintJobEventHandler(object sender, PrintJobEventArgs e);

        /// <summary>The monitored job has appeared in the queue, or its status has changed.</summary>
        public event PrintJobEventHandler JobSet;

        /// <summary>The monitored job's size in the queue has changed.</summary>
        public event PrintJobEventHandler JobWritten;

        /// <summary>The monitored job has left the queue.</summary>
        public event PrintJobEventHandler JobDeleted;

        // One stop flag a watched printer. Removing or disconnecting sets it and never waits for
        // the watching thread, since both are called from inside this monitor's own events.
        private readonly Dictionary<string, Stop> watches = new Dictionary<string, Stop>();

        public void AddPrinter(string printer, MonitoredJobInfo job)
        {
            Stop stopped = new Stop();
            RemovePrinter(printer);
            lock (watches)
            {
                watches[printer] = stopped;
            }
            Thread thread = new Thread(delegate () { Watch(printer, job, stopped); });
            thread.IsBackground = true;
            thread.Start();
        }

        public void RemovePrinter(string printer)
        {
            lock (watches)
            {
                Stop stopped;
                if (watches.TryGetValue(printer, out stopped))
                {
                    stopped.Value = true;
                    watches.Remove(printer);
                }
            }
        }

        public void Disconnect()
        {
            lock (watches)
            {
                foreach (Stop stopped in watches.Values)
                {
                    stopped.Value = true;
                }
                watches.Clear();
            }
        }

        public bool DoesPrinterContainsMonitoredJob(string printer, MonitoredJobInfo job)
        {
            return FindJob(printer, job) != null;
        }

        private void Watch(string printer, MonitoredJobInfo job, Stop stopped)
        {
            PrintJob seen = null;
            while (!stopped.Value)
            {
                PrintJob now = FindJob(printer, job);
                if (now == null && seen != null)
                {
                    seen.StatusCode = "deleted";
                    seen.Spooling = false;
                    Raise(JobDeleted, seen, "JobDeleted", stopped);
                }
                if (now != null && (seen == null || now.StatusCode != seen.StatusCode))
                {
                    Raise(JobSet, now, "JobSet", stopped);
                }
                if (now != null && seen != null && now.Size != seen.Size)
                {
                    Raise(JobWritten, now, "JobWritten", stopped);
                }
                seen = now;
                Thread.Sleep(1000);
            }
        }

        private void Raise(PrintJobEventHandler handler, PrintJob printJob, string eventType, Stop stopped)
        {
            if (handler != null && !stopped.Value)
            {
                handler(this, new PrintJobEventArgs { PrintJob = printJob, EventType = eventType });
            }
        }

        // lpq prints one job a line in fixed columns: rank 7, owner cut to 7, job id 7, the
        // document's title (the file's name) cut to 31, then the size.
        private static PrintJob FindJob(string printer, MonitoredJobInfo job)
        {
            string document = Cut(Path.GetFileName(job.FileName), 31);
            string owner = Cut(job.User, 7);
            Process lpq = new Process();
            lpq.StartInfo = new ProcessStartInfo("lpq", "-P \"" + printer + "\"");
            lpq.StartInfo.UseShellExecute = false;
            lpq.StartInfo.RedirectStandardOutput = true;
            lpq.Start();
            string[] lines = lpq.StandardOutput.ReadToEnd().Split('\n');
            lpq.WaitForExit();
            foreach (string line in lines)
            {
                int jobId;
                if (line.Length > 56 && int.TryParse(line.Substring(16, 7), out jobId) && line.Substring(8, 7).TrimEnd() == owner && line.Substring(24, 31).TrimEnd() == document)
                {
                    string rank = line.Substring(0, 7).TrimEnd();
                    return new PrintJob { JobId = jobId, Document = document, StatusCode = rank, MachineName = Environment.MachineName, Spooling = rank != "active", Size = line.Substring(56).Trim() };
                }
            }
            return null;
        }

        private class Stop
        {
            public volatile bool Value;
        }

        private static string Cut(string text, int length)
        {
            return text.Length > length ? text.Substring(0, length) : text;
        }
    }
}
