using System.Diagnostics;
using System.IO;

namespace RocketApp.AppServices
{
    /// <summary>
    /// Writes trace output to one log file. The file is shared for reading and writing, so
    /// ExportLogs can copy it while it is still open.
    /// </summary>
    internal class LogFileTraceListener : TraceListener
    {
        private readonly StreamWriter _writer;

        public LogFileTraceListener(string filePath)
        {
            _writer = new StreamWriter(new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
        }

        public override void Write(string message) => _writer.Write(message);

        public override void WriteLine(string message) => _writer.WriteLine(message);

        public override void Flush() => _writer.Flush();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _writer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
