// Helper of the stand-ins: the small text files (one Name=Value a line) that describe a volume or a disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stubs
{
    internal static class KeyValueFile
    {
        /// <summary>
        /// Reading and writing share the file, so a watcher reading it never fails a write.
        /// </summary>
        public static Dictionary<string, string> Read(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd().Split('\n')
                    .Select(line => line.Split(new[] { '=' }, 2))
                    .Where(pair => pair.Length == 2)
                    .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
            }
        }

        public static void Write(string path, Dictionary<string, string> values)
        {
            using (var writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)))
            {
                writer.Write(string.Concat(values.Select(pair => $"{pair.Key}={pair.Value}\n")));
            }
        }

        /// <summary>
        /// Watches a folder for files with the extension that are created, written, moved in or
        /// renamed to it.
        /// </summary>
        public static FileSystemWatcher Watch(string folder, string extension, Action<string> onFile)
        {
            var watcher = new FileSystemWatcher(folder);
            FileSystemEventHandler handler = (sender, e) =>
            {
                if (e.FullPath.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) onFile(e.FullPath);
            };
            watcher.Created += handler;
            watcher.Changed += handler;
            watcher.Renamed += (sender, e) => handler(sender, e);
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
    }
}
