using System;
using System.IO;
using System.Threading;
using Gibraltar.Agent;
using LanleLia.ErrorReporter;
using Xunit;

namespace LanleLia.Tests
{
    public class ErrorLoggerTests
    {
        [Fact]
        public void ExceptionIsWrittenToTheSessionLogAndUploadedOnClose()
        {
            string root = Path.Combine(Path.GetTempPath(), "ErrorLoggerTests-" + Guid.NewGuid().ToString("N"));
            string upload = Path.Combine(root, "upload");
            Log.LogFolder = Path.Combine(root, "logs");
            Environment.SetEnvironmentVariable(ErrorLogger.UPLOAD_SETTING, upload);
            try
            {
                ErrorLogger.Start("AnalyzerPlus", "Application");
                ErrorLogger.UploadIfHasErrors();
                Assert.False(Directory.Exists(upload));

                ErrorLogger.Exception(new InvalidOperationException("disk gone"), "Error.USB");
                ErrorLogger.UploadIfHasErrors();
                while (ErrorLogger.SendingErrors)
                {
                    Thread.Sleep(10);
                }

                string log = File.ReadAllText(Log.SessionFile);
                Assert.Contains("| Error | Error.USB | InvalidOperationException | disk gone", log);
                Assert.Equal(log, File.ReadAllText(Path.Combine(upload, Path.GetFileName(Log.SessionFile))));
            }
            finally
            {
                Environment.SetEnvironmentVariable(ErrorLogger.UPLOAD_SETTING, null);
                Directory.Delete(root, true);
            }
        }
    }
}
