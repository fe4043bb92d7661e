/*
 * A marshal_context, when disposed, disposes every object in its clean-up list that implements
 * IDisposable; the two handle classes own unmanaged memory, a buffer freed through
 * Module1.DeleteArray and a UTF-16 string copy freed with FreeHGlobal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using msclr.interop;
using VBAEngine.Interop.Unsafe;

namespace msclr.interop
{
    internal class context_node_base
    {
        public static bool _Needs_Context = true;

        public context_node_base() { }
    }

    internal class marshal_context : IDisposable
    {
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public marshal_context() { }

        private void CleanUp()
        {
            // Entries that do not implement IDisposable are skipped, and the list is left
            // unchanged after the walk.
            foreach (object node in _clean_up_list)
            {
                IDisposable disposable = node as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                CleanUp();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

internal class NativeBufferHandle : context_node_base, IDisposable
{
    private unsafe sbyte* _ptr;

    [HandleProcessCorruptedStateExceptions]
    unsafe protected virtual void Dispose(bool disposing)
    {
        Module1.DeleteArray((void*)_ptr);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

internal class UnicodeStringHandle : context_node_base, IDisposable
{
    private IntPtr _ip;

    unsafe public UnicodeStringHandle(char** toObject, string fromObject)
    {
        // StringToHGlobalUni allocates a null-terminated UTF-16 copy, and the pointer written to
        // *toObject points into that block, so it is valid only until FreeString runs.
        _ip = Marshal.StringToHGlobalUni(fromObject);
        *toObject = (char*)_ip.ToPointer();
    }

    private void FreeString()
    {
        // A zero handle is skipped, so FreeHGlobal is never called when nothing was allocated.
        if (_ip != IntPtr.Zero)
            Marshal.FreeHGlobal(_ip);
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose(bool disposing)
    {
        FreeString();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
