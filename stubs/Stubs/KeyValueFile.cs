// Helper of the stand-ins: the small text files (one Name=Value a line) that describe a volume or a disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stubs
{
    internal static class KeyValueFile
    {
        public static Dictionary<string, string> Read(string path)
        {
            return File.ReadAllLines(path)
                .Select(line => line.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
        }

        public static void Write(string path, Dictionary<string, string> values)
        {
            File.WriteAllLines(path, values.Select(pair => $"{pair.Key}={pair.Value}"));
        }

        /// <summary>
        /// Watches a folder for files with the extension that are created, written or moved in.
        /// </summary>
        public static FileSystemWatcher Watch(string folder, string extension, Action<string> onFile)
        {
            var watcher = new FileSystemWatcher(folder, "*" + extension);
            watcher.Created += (sender, e) => onFile(e.FullPath);
            watcher.Changed += (sender, e) => onFile(e.FullPath);
            watcher.Renamed += (sender, e) =>
            {
                if (e.FullPath.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) onFile(e.FullPath);
            };
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
    }
}
