/*
 * Severity levels; Program.TraceInfo writes the level's name into each line.
 */
namespace CLPrintMini
{
    public enum LogLevel
    {
        All,
        Debug
    }
}
