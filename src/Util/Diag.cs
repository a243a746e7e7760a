using System;
using System.IO;

namespace RevitLiteShare.Util
{
    /// <summary>The add-in's log file; DrawingExporter keeps its reports in the same folder.</summary>
    public static class Diag
    {
        private static readonly object _lock = new object();

        public static string LogPath
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
                return Path.Combine(root, "RevitLiteShare", "RevitLiteShare.log");
            }
        }

        public static string Version => typeof(Diag).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        /// <summary>Appends the time, context and exception to the log; returns the message for the user.</summary>
        public static string Log(Exception ex, string context)
        {
            try
            {
                string path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Version + "] "
                    + context + ": " + (ex?.ToString() ?? "(no exception)") + Environment.NewLine;
                lock (_lock) File.AppendAllText(path, line);
            }
            catch { /* logging must never break the caller */ }
            return string.IsNullOrWhiteSpace(ex?.Message) ? context : ex.Message;
        }
    }
}
