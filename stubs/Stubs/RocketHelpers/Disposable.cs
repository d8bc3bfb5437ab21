// Stand-in for the maker's RocketHelpers library: the Disposable base class its callers derive from.
using System;

namespace RocketHelpers
{
    public abstract class Disposable : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
