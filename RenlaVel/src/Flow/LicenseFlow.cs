/*
 * Drives a native license flow created from a License, sending every native flow call through that
 * license's COM thread dispatcher. The constructor creates the flow on that thread, property
 * access, restart and element stepping run there as well, and disposal releases the COM reference.
 */
using RenlaVel.Native;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace RenlaVel.Flow
{
    public class LicenseFlow : IDisposable
    {
        private readonly License _license;
        private INativeLicenseFlow _nativeFlow;

        internal LicenseFlow(License license, FlowType flowType)
        {
            _license = license;
            _license.ComThread.Dispatcher.Invoke(() =>
            {
                _nativeFlow = _license.NativeLicense.CreateFlow(flowType);
            });
        }

        ~LicenseFlow()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_nativeFlow != null)
            {
                Marshal.ReleaseComObject(_nativeFlow);
                _nativeFlow = null;
            }
        }

        /// <summary>
        /// Reads the dispatcher operation's Result, so the caller waits until the COM thread has
        /// run the call.
        /// </summary>
        public object GetProperty(string name) => _license.ComThread.Dispatcher.InvokeAsync(() => _nativeFlow.GetProperty(name)).Result;

        public void SetProperty(string name, object value) => _license.ComThread.Dispatcher.Invoke(() => _nativeFlow.SetProperty(name, value));

        public void Restart() => _license.ComThread.Dispatcher.Invoke(() => _nativeFlow.Restart());

        /// <summary>
        /// The HRESULT picks the outcome: a negative value becomes an exception, 1 (S_FALSE)
        /// completes the task with null, and any other non-negative value returns the element.
        /// </summary>
        public Task<FlowElement?> NextElementAsync() => _license.ComThread.Dispatcher.InvokeAsync(() =>
          {
              var element = FlowElement.Invalid;
              var hr = _nativeFlow.NextElement(out element);
              if (hr < 0)
              {
                  throw Marshal.GetExceptionForHR(hr);
              }
              if (hr == 1)
              {
                  return null;
              }
              return (FlowElement?)element;
          }).Task;
    }
}
