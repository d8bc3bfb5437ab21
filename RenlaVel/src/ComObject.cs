/*
 * Wraps a COM interface so that disposing or finalizing it fully releases the runtime callable
 * wrapper with FinalReleaseComObject, then clears the field so that later calls do nothing.
 */
using System.Runtime.InteropServices;

namespace RenlaVel
{
    internal class ComObject<TInterface> : System.IDisposable
        where TInterface : class
    {
        private TInterface _native;

        public ComObject(TInterface nativeInterface)
        {
            _native = nativeInterface;
        }

        ~ComObject()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_native != null)
            {
                Marshal.FinalReleaseComObject(_native);
                _native = null;
            }
        }

        /// <summary>
        /// Returns null once the object has been disposed.
        /// </summary>
        public TInterface Native => _native;
    }
}
