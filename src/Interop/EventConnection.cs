/*
 * Holds one connection-point subscription as a native dispatch pointer, a connection point and its
 * cookie, all starting at null or 0. Dispose(true) calls Unadvise, while Dispose(false) does
 * nothing.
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
    public partial class EventConnection : IDisposable
    {
        // IDispatch, IUnknown キャスト用
        private unsafe RuntimeModuleDispatch* dispatch;

        private unsafe IConnectionPoint* connectionPoint;
        /// <summary>
        /// Starts at 0 until a subscription sets it.
        /// </summary>
        private UInt32 dwCookie;

        public unsafe EventConnection()
        {
            dispatch = null;
            connectionPoint = null;
            dwCookie = 0;
        }

        #region Dispose
        /// <summary>
        /// Only the managed path unadvises; with false nothing is released.
        /// </summary>
        protected virtual void Dispose(
            [MarshalAs(UnmanagedType.U1)]Boolean disposing)
        {
            if (disposing)
            {
                this.DisposeManaged();
            }
        }
        private void DisposeManaged()
        {
            this.Unadvise();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
