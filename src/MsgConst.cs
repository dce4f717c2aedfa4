/*
 * Fixed English texts for trace messages; many are fragments joined to values, so their leading
 * and trailing spaces and punctuation matter.
 */
namespace CLPrintMini
{
    /// <summary>
    /// The texts of the trace lines.
    /// </summary>
    public static class MsgConst
    {
        /// <summary>
        /// Four placeholders in order: file, fit flag, first page, last page; string.Format with
        /// fewer arguments throws FormatException.
        /// </summary>
        public const string Msg_PathInfo = "file {0}, fit to page {1}, from page {2}, to page {3}";
        public const string Msg_VariableAndValue = "Variables and values: ";
        public const string Msg_BadFileName = "No file name given, nothing to print.";
        /// <summary>
        /// With values between them these read as one line: Printing file X for user Y on machine Z
        /// to printer W.
        /// </summary>
        public const string Msg_PrintingFile = "Printing file ";
        public const string Msg_ForUser = " for user ";
        public const string Msg_MachineNamePrinter = " on machine ";
        public const string Msg_PrinterName = " to printer ";
        public const string Msg_AfterPrintAllFit = "Print handed to the viewer.";
        /// <summary>
        /// Spaced on both sides so it can sit between two other values.
        /// </summary>
        public const string Msg_EnterFunction = " [enter] ";
        public const string Msg_ExitFunction = " [exit] ";
        public const string Msg_NullEvent = "no event";
        /// <summary>
        /// Chained like the printer fragments: job X, document Y, event Z, status W.
        /// </summary>
        public const string Msg_PrintJob = "job ";
        public const string Msg_DocName = ", document ";
        public const string Msg_EventType = ", event ";
        public const string Msg_Status = ", status ";
        public const string Msg_PrinterFound = "The job has left the printer's queue.";
        public const string Msg_PrinterMissing = "The job is still in the printer's queue.";
        /// <summary>
        /// Each ends in a colon and space so details can follow.
        /// </summary>
        public const string Msg_monitor_JobDeleted = "monitor_JobDeleted: ";
        public const string Msg_monitor_JobWritten = "monitor_JobWritten: ";
        public const string Msg_monitor_JobSet = "monitor_JobSet: ";
        public const string Msg_AlreadyPrinted = "Already printed: ";
        public const string Msg_Printed = "The job has printed.";
        public const string Msg_Closing_Form = "Closing the form.";
        public const string Msg_FormClosed = "Form closed.";
        public const string Msg_EXIT_FUNCTION = "Closing failed, exiting the application: ";
        public const string Msg_adobeScriptOverrides = "Setting the Adobe print overrides in the registry.";
        public const string Msg_cannotOverride = "Cannot set the Adobe print overrides: ";
        public const string Msg_exitAdobeScriptOverrides = "Done with the Adobe print overrides.";
    }
}
