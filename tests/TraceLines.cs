using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Tests
{
    /// <summary>
    /// Collects the Trace lines written while it is listening.
    /// </summary>
    internal sealed class TraceLines : TraceListener
    {
        private readonly List<string> _lines = new List<string>();

        public bool Contains(string text) => Count(text) > 0;

        public int Count(string text)
        {
            lock (_lines) return _lines.Count(line => line.Contains(text));
        }

        public override void Write(string message) => WriteLine(message);

        public override void WriteLine(string message)
        {
            lock (_lines) _lines.Add(message);
        }
    }
}
