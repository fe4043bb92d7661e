/*
 * Holds weak references to a COM wrapper and to a runtime module, so this record never keeps
 * either of them alive. Getters return null once a target has been collected. Each access is
 * wrapped in a try/catch that logs through MacroErrInfoUtil and falls back to null or no change
 * instead of propagating. SetIVBAComObjectAndRuntimeModuleBase keeps the two references in step by
 * taking the module from the wrapper. Dispose only clears the references and releases neither
 * object.
 */
using System;
using System.Runtime.ExceptionServices;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;
using VBARuntime.Util;

namespace VBAEngine.Interop
{
    public class VBAComObjectInfo : IDisposable
    {
        public WeakReference<IVBAComObject> pVBAComObject = new WeakReference<IVBAComObject>(null);
        public WeakReference<RuntimeModuleBase> pRuntimeModuleBase = new WeakReference<RuntimeModuleBase>(null);
        public VBAComObjectInfo() { }

        /// <summary>
        /// Each reference is cleared in its own try block, so a failure on the module reference
        /// does not stop the wrapper reference from being cleared. SetTarget(null) runs only while
        /// a target is alive, because a collected target already reads as empty.
        /// </summary>
        unsafe public void Clear()
        {
            RuntimeModuleBase targetRuntimeModuleBase = null;
            IVBAComObject targetIVBAComObject = null;

            try
            {
                if (pRuntimeModuleBase.TryGetTarget(out targetRuntimeModuleBase))
                {
                    pRuntimeModuleBase.SetTarget(null);
                }
            }
            catch (Exception ex)
            {
                MacroErrInfoUtil.MacroExecuteErrLog(ex, "VBAComObjectInfo::Clear-1");
            }
            try
            {
                if (pVBAComObject.TryGetTarget(out targetIVBAComObject))
                {
                    pVBAComObject.SetTarget(null);
                }
            }
            catch (Exception ex)
            {
                MacroErrInfoUtil.MacroExecuteErrLog(ex, "VBAComObjectInfo::Clear-2");
            }
        }

        /// <summary>
        /// Returns null both when the module has been collected and when the lookup throws.
        /// </summary>
        unsafe public RuntimeModuleBase GetRuntimeModuleBase()
        {
            RuntimeModuleBase mVBA = null;
            try
            {
                if (pRuntimeModuleBase.TryGetTarget(out mVBA))
                    return mVBA;
            }
            catch (Exception ex)
            {
                MacroErrInfoUtil.MacroExecuteErrLog(ex, "VBAComObjectInfo::GetRuntimeModuleBase");
            }
            return null;
        }

        /// <summary>
        /// A non-null argument replaces the target, and null clears it.
        /// </summary>
        unsafe public void SetRuntimeModuleBase(RuntimeModuleBase rmb)
        {
            RuntimeModuleBase outRuntimeModuleBase = null;
            if (rmb != null)
            {
                try
                {
                    pRuntimeModuleBase.SetTarget(rmb);
                }
                catch (Exception ex)
                {
                    MacroErrInfoUtil.MacroExecuteErrLog(ex, "VBAComObjectInfo::SetRuntimeModuleBase-1");
                }
            }
            else
            {
                try
                {
                    if (pRuntimeModuleBase.TryGetTarget(out outRuntimeModuleBase))
                    {
                        pRuntimeModuleBase.SetTarget(null);
                    }
                }
                catch (Exception ex)
                {
                    MacroErrInfoUtil.MacroExecuteErrLog(ex, "VBAComObjectInfo::SetRuntimeModuleBase-2");
                }
            }
        }

        unsafe public IVBAComObject GetIVBAComObject()
        {
            IVBAComObject mVBA = null;
            try
            {
                if (pVBAComObject.TryGetTarget(out mVBA))
                    return mVBA;
            }
            catch (Exception ex)
            {
                MacroErrInfoUtil.MacroExecuteErrLog(ex, "VBAComObjectInfo::GetIVBAComObject");
            }
            return null;
        }

        unsafe public void SetIVBAComObjectAndRuntimeModuleBase(IVBAComObject comObj)
        {
            IVBAComObject outComObj = null;
            if (comObj != null)
            {
                try
                {
                    pVBAComObject.SetTarget(comObj);
                }
                catch (Exception ex)
                {
                    MacroErrInfoUtil.MacroExecuteErrLog(ex, "VBAComObjectInfo::SetIVBAComObjectAndRuntimeModuleBase-1");
                }
            }
            else
            {
                try
                {
                    if (pVBAComObject.TryGetTarget(out outComObj))
                    {
                        pVBAComObject.SetTarget(null);
                    }
                }
                catch (Exception ex)
                {
                    MacroErrInfoUtil.MacroExecuteErrLog(ex, "VBAComObjectInfo::SetIVBAComObjectAndRuntimeModuleBase-2");
                }
            }
            // The module reference is always overwritten from the wrapper. Passing null therefore
            // clears both references, and a wrapper without a module also clears any module set
            // earlier through SetRuntimeModuleBase.
            SetRuntimeModuleBase(comObj != null ? comObj.GetRuntimeModuleBase() : null);
        }

        /// <summary>
        /// disposing is ignored; both paths only clear the weak references.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            Clear();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
