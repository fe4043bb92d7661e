/*
 * Wraps COM type information in a native scoped holder allocated through Module1, and answers
 * function-name, function-description, dual-interface and field queries by handing that holder to
 * Module1. Each constructor allocates the holder and initializes it from either an unmanaged
 * ITypeInfo pointer or a managed ITypeInfo. The managed object is kept for GetITypeInfo and is
 * released at teardown only when asked. Teardown runs through Destroy: Dispose() takes the
 * non-finalizer path and suppresses finalization, while the finalizer takes the finalizer path.
 * After Destroy the holder pointer is null, so the three function lookups return false.
 */
using System;
using System.Runtime.InteropServices;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Util;
#pragma warning disable CS1591

namespace VBAEngine.Interop
{
    public class CustomITypeInfo : VBARuntime.Util.ICustomITypeInfo
    {
        /// <summary>
        /// The native holder owned by this instance. It is null only after Destroy has run.
        /// </summary>
        private unsafe ScopedITypeInfo* unmanagedTypeInfo = null;
        /// <summary>
        /// Set only by the private constructor. Destroy clears it after releasing, so the COM
        /// object is released at most once.
        /// </summary>
        private bool needReleaseManagedTypeInfo;
        private System.Runtime.InteropServices.ComTypes.ITypeInfo managedTypeInfo = null;
        private bool createdSimpleFuncDescArray;
        private VBARuntime.Util.ISimpleFuncDesc[] simpleFuncDescArray = null;

        /// <summary>
        /// Builds from a raw pointer with no managed object kept, so GetITypeInfo returns null and
        /// Destroy releases nothing managed.
        /// </summary>
        public unsafe CustomITypeInfo(ITypeInfo* typeInfo)
        {
            unmanagedTypeInfo = Module1.NewScopedITypeInfo();
            needReleaseManagedTypeInfo = false;
            managedTypeInfo = null;
            createdSimpleFuncDescArray = false;
            simpleFuncDescArray = null;
            Module1.InitScopedITypeInfo(unmanagedTypeInfo, typeInfo);
        }

        private unsafe CustomITypeInfo(System.Runtime.InteropServices.ComTypes.ITypeInfo typeInfo, [MarshalAs(UnmanagedType.U1)] bool needRelease)
        {
            unmanagedTypeInfo = Module1.NewScopedITypeInfo();
            needReleaseManagedTypeInfo = needRelease;
            managedTypeInfo = typeInfo;
            createdSimpleFuncDescArray = false;
            simpleFuncDescArray = null;
            Module1.InitScopedITypeInfo(unmanagedTypeInfo, typeInfo);
        }

        /// <summary>
        /// Factory that exposes the private managed-ITypeInfo constructor through the runtime's
        /// interface type.
        /// </summary>
        public static VBARuntime.Util.ICustomITypeInfo CreateCustomITypeInfo(System.Runtime.InteropServices.ComTypes.ITypeInfo typeInfo, [MarshalAs(UnmanagedType.U1)] bool needRelease)
        {
            return new CustomITypeInfo(typeInfo, needRelease);
        }

        /// <summary>
        /// The finalizer reaches Dispose(false), which takes the Destroy(true) path.
        /// </summary>
        ~CustomITypeInfo()
        {
            this.Dispose(false);
        }

        private void OnDestruct()
        {
            this.Destroy(false);
        }

        /// <summary>
        /// Same teardown path as the finalizer.
        /// </summary>
        private void OnFinalize()
        {
            this.Destroy(true);
        }

        public unsafe ScopedITypeInfo* GetScopedITypeInfo()
        {
            return unmanagedTypeInfo;
        }

        public virtual System.Runtime.InteropServices.ComTypes.ITypeInfo GetITypeInfo()
        {
            return managedTypeInfo;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual unsafe bool GetFuncName(ref string result, int memid)
        {
            // Cleared before the holder check, so callers see null whenever false comes back
            // because the holder is gone.
            result = null;
            ScopedITypeInfo* unmanagedTypeInfo = this.unmanagedTypeInfo;
            if (unmanagedTypeInfo == null)
            {
                return false;
            }
            return Module1.GetFuncName(unmanagedTypeInfo, ref result, memid);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual unsafe bool GetFuncDesc(ref VBARuntime.Util.CustomFuncDesc result, int memid)
        {
            ScopedITypeInfo* unmanagedTypeInfo = this.unmanagedTypeInfo;
            if (unmanagedTypeInfo == null)
            {
                return false;
            }
            // Returns false without calling Module1 once Destroy has nulled the holder.
            return Module1.GetFuncDesc(unmanagedTypeInfo, result, memid);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual unsafe bool GetFuncDescByMemberName(ref VBARuntime.Util.CustomFuncDesc result, string memName)
        {
            ScopedITypeInfo* unmanagedTypeInfo = this.unmanagedTypeInfo;
            if (unmanagedTypeInfo == null)
            {
                return false;
            }
            return Module1.GetFuncDescByMemberName(unmanagedTypeInfo, result, memName);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual unsafe bool IsDualInterface()
        {
            return Module1.IsDualInterface(this.unmanagedTypeInfo);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual unsafe bool HasField()
        {
            return Module1.HasField(this.unmanagedTypeInfo);
        }

        private unsafe void Destroy([MarshalAs(UnmanagedType.U1)] bool bFinalizer)
        {
            this.createdSimpleFuncDescArray = true;
            this.simpleFuncDescArray = null;
            ScopedITypeInfo* unmanagedTypeInfo = this.unmanagedTypeInfo;
            if (unmanagedTypeInfo != null)
            {
                // The finalizer path detaches the holder first, then destructs it and frees its
                // memory in separate steps. The Dispose path deletes it with a single call.
                if (bFinalizer)
                {
                    Module1.DetachScopedITypeInfo(unmanagedTypeInfo);
                    ScopedITypeInfo* ptr = this.unmanagedTypeInfo;
                    if (ptr != null)
                    {
                        Module1.DestructScopedITypeInfo(ptr);
                        Module1.delete((void*)ptr, 20u);
                    }
                }
                else
                {
                    Module1.DeleteScopedITypeInfo(unmanagedTypeInfo);
                }
                // Nulling the pointer makes a later Destroy skip native cleanup and makes the
                // lookups return false.
                this.unmanagedTypeInfo = null;
            }
            // Runs only when the factory was called with needRelease true.
            if (this.needReleaseManagedTypeInfo)
            {
                System.Runtime.InteropServices.ComTypes.ITypeInfo tmp = this.managedTypeInfo;
                if (null != tmp)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(tmp);
                    this.needReleaseManagedTypeInfo = false;
                }
            }
            // The reference is dropped even when it was not released.
            this.managedTypeInfo = null;
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.Destroy(false);
            }
            else
            {
                this.Destroy(true);
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Teardown has already run, so finalization is suppressed to avoid a second pass
            // through Destroy.
            System.GC.SuppressFinalize(this);
        }
    }
}
