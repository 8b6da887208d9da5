// Stand-in for the Gibraltar (Loupe) agent's Log class, which no registry serves. Each message is
// appended to this session's log file on this machine; nothing is sent anywhere.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Gibraltar.Agent
{
    /// <summary>
    /// Writes log messages to one local file per session.
    /// </summary>
    public static class Log
    {
        private static readonly object fileLock = new object();
        private static string logFolder;
        private static string sessionFile;
        private static int errorCount;

        /// <summary>
        /// Folder holding one sub-folder of session logs per product. Defaults to
        /// "Gibraltar\Local Logs" under the user's local application data.
        /// </summary>
        public static string LogFolder
        {
            get
            {
                if (logFolder == null)
                {
                    logFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gibraltar"), "Local Logs");
                }
                return logFolder;
            }
            set { logFolder = value; }
        }

        /// <summary>
        /// The file this session writes to. A message written before StartSession starts a session
        /// named after the process.
        /// </summary>
        public static string SessionFile
        {
            get
            {
                lock (fileLock)
                {
                    if (sessionFile == null)
                    {
                        StartSession("Application", Process.GetCurrentProcess().ProcessName);
                    }
                    return sessionFile;
                }
            }
        }

        /// <summary>
        /// Number of warnings and errors written in this session.
        /// </summary>
        public static int ErrorCount
        {
            get { return errorCount; }
        }

        /// <summary>
        /// Starts a new session file for the product and application, in the product's folder.
        /// </summary>
        public static void StartSession(string product, string application)
        {
            lock (fileLock)
            {
                string folder = Path.Combine(LogFolder, product);
                Directory.CreateDirectory(folder);
                sessionFile = Path.Combine(folder, string.Format("{0}_{1:yyyyMMdd-HHmmss}_{2}.log", application, DateTime.Now, Process.GetCurrentProcess().Id));
                errorCount = 0;
            }
            Write("Information", null, "Session", "Session started", product + " " + application, null);
        }

        /// <summary>
        /// Writes a detail message, such as one user action.
        /// </summary>
        public static void Verbose(string category, string caption, string description, params object[] args)
        {
            Write("Verbose", null, category, caption, description, args);
        }

        /// <summary>
        /// Writes an information message.
        /// </summary>
        public static void Information(string category, string caption, string description, params object[] args)
        {
            Write("Information", null, category, caption, description, args);
        }

        /// <summary>
        /// Writes a warning with the exception that caused it (may be null).
        /// </summary>
        public static void Warning(Exception exception, string category, string caption, string description, params object[] args)
        {
            errorCount++;
            Write("Warning", exception, category, caption, description, args);
        }

        /// <summary>
        /// Writes an error with the exception that caused it (may be null).
        /// </summary>
        public static void Error(Exception exception, string category, string caption, string description, params object[] args)
        {
            errorCount++;
            Write("Error", exception, category, caption, description, args);
        }

        /// <summary>
        /// Appends one message, and the exception's text when one is given, to the session file.
        /// </summary>
        internal static void Write(string severity, Exception exception, string category, string caption, string description, object[] args)
        {
            if (description != null && args != null && args.Length > 0)
            {
                description = string.Format(description, args);
            }
            StringBuilder text = new StringBuilder();
            text.AppendFormat("{0:yyyy-MM-dd HH:mm:ss.fff} | {1} | {2} | {3} | {4}", DateTime.Now, severity, category, caption, description);
            text.AppendLine();
            if (exception != null)
            {
                text.AppendLine(exception.ToString());
            }
            lock (fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SessionFile));
                File.AppendAllText(SessionFile, text.ToString());
            }
        }
    }
}
