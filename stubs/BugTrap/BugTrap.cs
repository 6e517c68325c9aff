// Stand-in for the BugTrap crash reporting library (IntelleSoft.BugTrap), which no registry
// serves: it keeps the crash report settings the program makes, and its LogFile writes the
// entries appended to it to its file. It sends no reports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;

namespace IntelleSoft.BugTrap
{
    [Flags]
    public enum FlagsType
    {
        None = 0,
        DetailedMode = 1,
        EditMail = 2,
        AttachReport = 4,
        ScreenCapture = 8,
        DescribeError = 16
    }

    public enum ReportFormatType
    {
        Xml,
        Text
    }

    public enum MinidumpType
    {
        Normal
    }

    public enum LogFormatType
    {
        Xml,
        Text
    }

    /// <summary>
    /// The settings of crash reports.
    /// </summary>
    public static class ExceptionHandler
    {
        public static string AppName { get; set; }
        public static FlagsType Flags { get; set; }
        public static ReportFormatType ReportFormat { get; set; }
        public static MinidumpType DumpType { get; set; }
        public static string SupportEMail { get; set; }
    }

    /// <summary>
    /// A log file that keeps its last LogSizeInEntries entries (all of them when 0).
    /// </summary>
    public class LogFile
    {
        private readonly LogFormatType format;
        private readonly List<string> entries = new List<string>();

        public LogFile(string fileName, LogFormatType format)
        {
            FileName = Path.GetFullPath(fileName);
            this.format = format;
        }

        public string FileName { get; private set; }

        public int LogSizeInEntries { get; set; }

        public void Append(string entry)
        {
            entries.Add(DateTime.Now.ToString("s") + " " + entry);
            if (LogSizeInEntries > 0 && entries.Count > LogSizeInEntries)
            {
                entries.RemoveRange(0, entries.Count - LogSizeInEntries);
            }
            var lines = format == LogFormatType.Xml
                ? new[] { "<log>" }.Concat(entries.Select(e => "  <entry>" + SecurityElement.Escape(e) + "</entry>")).Concat(new[] { "</log>" })
                : entries;
            File.WriteAllLines(FileName, lines);
        }
    }

    /// <summary>
    /// A file to attach to crash reports.
    /// </summary>
    public class LogFileEntry
    {
        public LogFileEntry(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; private set; }
    }

    /// <summary>
    /// The files attached to crash reports.
    /// </summary>
    public static class LogFiles
    {
        private static readonly List<LogFileEntry> files = new List<LogFileEntry>();

        public static void Add(LogFileEntry entry)
        {
            files.Add(entry);
        }
    }
}
