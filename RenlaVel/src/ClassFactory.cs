/*
 * Creates in-process COM objects from the GUIDs of a class type and an interface type, and returns
 * the interface wrapped in a ComObject.
 */
using System;
using System.Runtime.InteropServices;

namespace RenlaVel
{
    internal static class ClassFactory
    {
        private const int CLSCTX_INPROC_SERVER = 1;

        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance([In] ref Guid clsid, IntPtr outer, int context, [In] ref Guid iid, out IntPtr instance);

        /// <summary>
        /// Creates the COM class TClass through its TInterface; a failing HRESULT throws.
        /// </summary>
        public static ComObject<TInterface> CoCreateInstance<TInterface, TClass>()
            where TInterface : class
        {
            // The GUIDs come from the types' Guid attributes, so TClass and TInterface must carry
            // the ones the server registers.
            var clsid = typeof(TClass).GUID;
            var iid = typeof(TInterface).GUID;
            Marshal.ThrowExceptionForHR(CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_INPROC_SERVER, ref iid, out var instance));
            try
            {
                return new ComObject<TInterface>((TInterface)Marshal.GetObjectForIUnknown(instance));
            }
            finally
            {
                // The runtime wrapper holds its own reference, so the raw pointer is released
                // whether or not the cast succeeds.
                Marshal.Release(instance);
            }
        }
    }
}
