using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows;
using RocketHelpers;

namespace RocketApp.AppServices
{
    /// <summary>
    /// Routes Trace output into a per-run log file under the temp folder, keeping at most ten files
    /// for this assembly, and can zip them all for export.
    /// </summary>
    public class TraceToLogFileService : Disposable, IAppService
    {
        private readonly DateTime _startTime;
        private readonly string _folderPath;
        private readonly string _assemblyName;
        private readonly string _fileName;
        private readonly string _filePath;

        private TraceListener _fileTraceListener;

        public TraceToLogFileService(string appID)
        {
            _startTime = DateTime.UtcNow;
            _folderPath = Path.Combine(Path.GetTempPath(), appID, "logs");

            _assemblyName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            // The name sorts by UTC start time because every field is zero-padded, for example
            // "App-2024-03-05-09-07-02.0042.txt"; TrimOldLogs relies on this ordering.
            _fileName = $"{_assemblyName}-{_startTime.Year:D4}-{_startTime.Month:D2}-{_startTime.Day:D2}-{_startTime.Hour:D2}-{_startTime.Minute:D2}-{_startTime.Second:D2}.{_startTime.Millisecond:D4}.txt";
            _filePath = Path.Combine(_folderPath, _fileName);
        }

        /// <summary>
        /// Only the listener is released; it is left registered in Trace.Listeners.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _fileTraceListener?.Dispose();
        }

        /// <summary>
        /// The folder must exist and old logs be trimmed before the listener opens the new file, so
        /// this run's file is never counted or deleted.
        /// </summary>
        public bool Start(Application app)
        {
            if (!Directory.Exists(_folderPath))
            {
                Directory.CreateDirectory(_folderPath);
            }

            TrimOldLogs();

            _fileTraceListener = new LogFileTraceListener(_filePath);
            Trace.Listeners.Add(_fileTraceListener);

            Trace.WriteLine("Logging started.");
            Trace.WriteLine($"Application: {app.GetType().Assembly.Location}, {app.GetType().Assembly.GetName().Version}");
            var sp = Environment.OSVersion.ServicePack;
            Trace.WriteLine($"Windows: {Environment.OSVersion.Platform}, {Environment.OSVersion.Version}, {(!string.IsNullOrEmpty(sp) ? sp : "(none)")}");
            Trace.WriteLine($"Culture: {System.Threading.Thread.CurrentThread.CurrentCulture}, {System.Threading.Thread.CurrentThread.CurrentUICulture}");

            // Flushes buffered trace output on exit so the last lines reach the file.
            app.Exit += (sender, e) => Trace.Flush();
            return true;
        }

        /// <summary>
        /// Sorting by full path descending puts the newest first; skipping nine keeps those nine
        /// plus the file about to be created.
        /// </summary>
        void TrimOldLogs()
        {
            foreach (var name in Directory.GetFiles(_folderPath, _assemblyName + "-*.txt")
                .OrderByDescending(name => name)
                .Skip(9))
            {
                // Files that cannot be deleted, such as one held by another running instance, are
                // left in place and the next start tries again.
                try
                {
                    File.Delete(name);
                }
                catch
                {
                }
            }
        }

        public string GetDefaultExportFileName()
        {
            var now = DateTime.UtcNow;
            return $"{Assembly.GetEntryAssembly().GetName().Name} log {now.Year:D4}-{now.Month:D2}-{now.Day:D2}-{now.Hour:D2}-{now.Minute:D2}-{now.Second:D2}.{now.Millisecond:D4}.zip";
        }

        /// <summary>
        /// Flushes first so the current run's file is complete, then overwrites any existing
        /// archive at filePath.
        /// </summary>
        public void ExportLogs(string filePath)
        {
            _fileTraceListener.Flush();

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using (var archive = ZipFile.Open(filePath, ZipArchiveMode.Create))
            {
                foreach (var name in Directory.GetFiles(_folderPath, _assemblyName + "-*.txt")
                    .OrderByDescending(name => name))
                {
                    using (var entryStream = archive.CreateEntry(Path.GetFileName(name)).Open())
                    using (var fileStream = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        fileStream.CopyTo(entryStream);
                    }
                }
            }
        }
    }
}
