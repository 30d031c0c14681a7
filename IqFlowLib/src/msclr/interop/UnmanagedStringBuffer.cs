using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace msclr.interop
{
    internal class UnmanagedStringBuffer : context_node_base, IDisposable
    {
        /// <summary>
        /// Holds the address from Marshal.StringToHGlobalUni; FreeBuffer releases it, and a zero
        /// value means there is nothing to free.
        /// </summary>
        private IntPtr _ip;

        // Copies the string into a newly allocated unicode buffer
        // and hands its address to the caller. The buffer lives
        // until this node is disposed.
        public unsafe UnmanagedStringBuffer(char** _to_object, string _from_object)
        {
            IntPtr ip = Marshal.StringToHGlobalUni(_from_object);
            _ip = ip;
            *_to_object = (char*)_ip.ToPointer();
        }

        private void FreeBuffer()
        {
            if (_ip != IntPtr.Zero)
                Marshal.FreeHGlobal(_ip);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Frees the unmanaged buffer whether or not disposing is true, so any pointer handed
            // out by the constructor is invalid afterwards.
            FreeBuffer();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
