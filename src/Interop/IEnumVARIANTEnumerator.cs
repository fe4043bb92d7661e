/*
 * Wraps a native IEnumVARIANT pointer as an enumerator whose current item is exposed through
 * Current. ResetCurrent releases the current item's IVBAComObject, when there is one, and clears
 * the item. The managed path calls DoDispose(false) and the finalizer path DoDispose(true).
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;
using VBARuntime.Util;

namespace VBAEngine.Interop
{
    partial class IEnumVARIANTEnumerator : IDisposableEnumerator
    {
        private unsafe IEnumVARIANT* pEnumVariant;
        private ValueType current;

        /// <summary>
        /// Stores the pointer as passed without calling into it.
        /// </summary>
        public unsafe IEnumVARIANTEnumerator(IEnumVARIANT* pEV)
        {
            current = null;
            pEnumVariant = pEV;
        }

        ~IEnumVARIANTEnumerator()
        {
            Dispose(false);
        }

        public virtual object Current { get { return current; } }

        /// <summary>
        /// The finally block clears current even when Release throws.
        /// </summary>
        private void ResetCurrent()
        {
            try
            {
                IVBAComObject comObj = GetCurrentVBAComObject();
                if (null != comObj)
                {
                    comObj.Release();
                }
            }
            finally
            {
                current = null;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(
            [MarshalAs(UnmanagedType.U1)]Boolean disposing)
        {
            if (disposing)
            {
                this.DisposeManaged();
            }
            else
            {
                this.DisposeUnmanaged();
            }

        }
        /// <summary>
        /// The argument is inverted relative to Dispose: managed disposal passes false,
        /// finalization passes true.
        /// </summary>
        private void DisposeManaged()
        {
            this.DoDispose(false);
        }
        private void DisposeUnmanaged()
        {
            this.DoDispose(true);
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
