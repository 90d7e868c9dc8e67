// Stand-in for the maker's logging library (DLLogger, DLProjectWrapper): a plain logger that writes to
// the console (Text) or appends to the log file that InitLog names (File), and a wrapper that records the
// program's path under HKCU\Software\<product>. Not the maker's code.
using System;
using System.IO;
using Microsoft.Win32;

public class DLLogger
{
    public enum LogDataType_Enum { Text, File }

    public enum LogSeverity_Enum { Informational, Warning, Error, Critical }

    private static readonly object FileLock = new object();

    public DLLogger(LogDataType_Enum logType)
    {
        LogType = logType;
    }

    public LogDataType_Enum LogType { get; set; }

    public string LogFile { get; set; }

    public void Write(string message, string source = "", LogSeverity_Enum severity = LogSeverity_Enum.Informational)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{severity}] {source}: {message}";
        if (LogType == LogDataType_Enum.File && LogFile != null)
        {
            lock (FileLock)
            {
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
        else
        {
            Console.WriteLine(line);
        }
    }
}

namespace GalteZa.Common
{
    public class DLProjectWrapper
    {
        public DLLogger myLogger;

        public DLProjectWrapper(DLLogger logger)
        {
            myLogger = logger;
        }

        public void InitLog(string appName, int logType)
        {
            myLogger.LogType = (DLLogger.LogDataType_Enum)logType;
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);
            Directory.CreateDirectory(folder);
            myLogger.LogFile = Path.Combine(folder, appName + ".log");
        }

        public void InitReg(string productName, string exePath)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\" + productName))
            {
                key.SetValue("Path", exePath);
            }
        }

        public void WriteDebug(string message, string source = "", DLLogger.LogSeverity_Enum severity = DLLogger.LogSeverity_Enum.Informational)
        {
            myLogger?.Write(message, source, severity);
        }

        public void ReportError(Exception e, string source, DLLogger.LogSeverity_Enum severity, bool writeToConsole = false, string details = "")
        {
            var message = e.Message + (string.IsNullOrEmpty(details) ? "" : " " + details);
            myLogger?.Write(message, source, severity);
            if (writeToConsole)
            {
                Console.WriteLine(message);
            }
        }
    }
}
