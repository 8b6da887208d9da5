using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Gibraltar.Agent;

namespace LanleLia.ErrorReporter
{
    /// <summary>
    /// The program's diagnostics log, written through the Gibraltar agent into one local file per
    /// session. Logs are sent by copying them into the upload folder that the environment variable
    /// LANLELIA_ERROR_UPLOAD names, a folder on this machine; with no such setting they stay local.
    /// </summary>
    public static class ErrorLogger
    {
        /// <summary>
        /// Environment variable naming the folder that session logs are uploaded to.
        /// </summary>
        public const string UPLOAD_SETTING = "LANLELIA_ERROR_UPLOAD";
        private const string DEFAULT_CATEGORY = "Exception";
        private const string COMMS_CATEGORY = "Comms";

        private static int sending;

        /// <summary>
        /// Starts a new log session for the product and application.
        /// </summary>
        public static void Start(string product, string application)
        {
            Log.StartSession(product, application);
        }

        /// <summary>
        /// Logs a detail, such as a user action.
        /// </summary>
        public static void Verbose(string category, string caption, string description)
        {
            Log.Verbose(category, caption, description);
        }

        /// <summary>
        /// Logs an information message.
        /// </summary>
        public static void Information(string category, string caption, string description)
        {
            Log.Information(category, caption, description);
        }

        /// <summary>
        /// Logs an exception as an error.
        /// </summary>
        public static void Exception(Exception ex)
        {
            Exception(ex, DEFAULT_CATEGORY);
        }

        /// <summary>
        /// Logs an exception as an error under the given category.
        /// </summary>
        public static void Exception(Exception ex, string category)
        {
            Log.Error(ex, category, ex.GetType().Name, ex.Message);
        }

        /// <summary>
        /// Logs one message sent to or received from an instrument.
        /// </summary>
        public static void LogComms(string message)
        {
            Log.Verbose(COMMS_CATEGORY, "Comms", message);
        }

        /// <summary>
        /// True while logs are being uploaded.
        /// </summary>
        public static bool SendingErrors
        {
            get { return sending > 0; }
        }

        /// <summary>
        /// Uploads this session's log, with any earlier ones not sent yet, when this session has
        /// logged an error.
        /// </summary>
        public static void UploadIfHasErrors()
        {
            if (Log.ErrorCount > 0)
            {
                UploadLoupeFile(true, "", "", "");
            }
        }

        /// <summary>
        /// Uploads, on a pool thread, the earlier sessions' logs that are not in the upload folder
        /// yet, and this session's log when includeCurrentSession is set. The user's name, e-mail
        /// and comment, when not blank, go beside them in a note. SendingErrors is true until done.
        /// </summary>
        public static void UploadLoupeFile(bool includeCurrentSession, string name, string email, string comment)
        {
            string target = Environment.GetEnvironmentVariable(UPLOAD_SETTING);
            if (string.IsNullOrEmpty(target))
            {
                return;
            }
            string current = Log.SessionFile;
            Interlocked.Increment(ref sending);
            ThreadPool.QueueUserWorkItem(delegate(object o)
            {
                try
                {
                    Upload(target, current, includeCurrentSession, name, email, comment);
                }
                catch (IOException ex)
                {
                    Log.Warning(ex, "ErrorLogger", "Upload failed", target);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Warning(ex, "ErrorLogger", "Upload failed", target);
                }
                finally
                {
                    Interlocked.Decrement(ref sending);
                }
            });
        }

        /// <summary>
        /// Copies the session logs of the current session's folder into the target folder. A log
        /// counts as sent when the target holds a file of its name and length.
        /// </summary>
        private static void Upload(string target, string current, bool includeCurrentSession, string name, string email, string comment)
        {
            List<string> files = new List<string>();
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(current), "*.log"))
            {
                bool isCurrent = string.Equals(Path.GetFullPath(file), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase);
                if (isCurrent ? includeCurrentSession : !IsSent(file, target))
                {
                    files.Add(file);
                }
            }
            if (files.Count == 0)
            {
                return;
            }
            Directory.CreateDirectory(target);
            foreach (string file in files)
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            if (!string.IsNullOrEmpty((name + email + comment).Trim()))
            {
                string note = string.Format("Name: {0}\r\nE-mail: {1}\r\nComment: {2}\r\n", name, email, comment);
                File.WriteAllText(Path.Combine(target, Path.GetFileNameWithoutExtension(current) + ".note.txt"), note);
            }
        }

        private static bool IsSent(string file, string target)
        {
            FileInfo sent = new FileInfo(Path.Combine(target, Path.GetFileName(file)));
            return sent.Exists && sent.Length == new FileInfo(file).Length;
        }
    }
}
