/*
 * Ties a wrapper's native IDispatch and helper pointers to its lifetime. GetIDispatch queries the
 * wrapped managed COM object once and caches the result behind bCastDispatch. InitIDispatch
 * instead adopts an existing IDispatch with a reference of its own and sets the same flag, so no
 * query follows. Destroy releases the parent, the linked wrapper, the scoped pointers and the
 * dispatch pointers under the bDestroyed guard, which InitIDispatch clears again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;
using VBARuntime.Util;

namespace VBAEngine.Interop
{
    public partial class VBAComObject
    {
        internal static VBAComObject From(Object obj)
        {
            return obj as VBAComObject ?? Create(obj);
        }

        /// <summary>
        /// Whatever the first query returns is kept, null included, and bCastDispatch stops further
        /// queries until Destroy clears it; when comObject is null and nothing was adopted, the
        /// stored pointer is returned as is.
        /// </summary>
        internal unsafe IDispatch* GetIDispatch()
        {
            if (!bCastDispatch && null != comObject)
            {
                // The IUnknown from GetIUnknownForObject carries its own reference, so it is
                // released once the query is done; dispatchComObject is the pointer Destroy
                // releases later.
                IntPtr unknown = Marshal.GetIUnknownForObject(comObject);
                dispatchComObject = (IDispatch*)Module1.QueryInterface((void*)unknown, &Module1.g_guids->IID_IDispatch);
                Marshal.Release(unknown);
                bCastDispatch = true;
            }
            return dispatchComObject;
        }

        /// <summary>
        /// Clearing bDestroyed lets the next Destroy run its releases again, and the null typeName
        /// forces a fresh lookup in Debugger_VBAComObject_Type.
        /// </summary>
        private unsafe void InitIDispatch(IDispatch* pDispatch)
        {
            bDestroyed = false;
            refCount = 0;
            typeName = null;
            // When a wrapper is already registered for this pointer, this one calls Add on it, and
            // Destroy pairs that with Release through bRefComObject.
            refComObject = Module1.FindIDispatchWrapper(pDispatch);
            bRefComObject = null != refComObject;
            if (bRefComObject)
            {
                refComObject.Add();
            }
            // This AddRef is the reference that Module1.Release(dispatchComObject) in Destroy
            // gives back.
            Marshal.AddRef((IntPtr)pDispatch);
            dispatchComObject = pDispatch;
            bCastDispatch = true;
        }

        private unsafe void Destroy(Boolean finalizer)
        {
            if (!bDestroyed)
            {
                bDestroyed = true;
                IVBAComObject parent = parentObject;
                parentObject = null;
                parent?.Release();
                if (bRefComObject)
                {
                    refComObject.Release();
                }
                refComObject = null;
                bRefComObject = false;
                if (null != scopedDispatch)
                {
                    scopedDispatchInfo.Clear();
                    Module1.Release(scopedDispatch);
                }
                scopedDispatch = null;
                bInitScopedDispatch = false;
                if (null != scopedUnknown)
                {
                    scopedUnknownInfo.Clear();
                    Module1.Release(scopedUnknown);
                }
                scopedUnknown = null;
                bInitScopedUnknown = false;
                Module1.Release(dispatchComObject);
                dispatchComObject = null;
                bCastDispatch = false;
                Module1.Release(errObjectDispatch);
                Module1.Release(runtimeModuleDispatch);
                comObject = null;
                errObjectDispatch = null;
                runtimeModuleDispatch = null;
                errObject = null;
                runtimeModule = null;
                runtimeProject = null;
                typeName = null;
            }
            // This runs outside the bDestroyed guard, so every non-finalizer call on a cachable
            // instance reaches RegistCache, repeated calls included.
            if (bCachable && !finalizer)
            {
                RegistCache(this);
            }
        }

        /// <summary>
        /// runtimeModule is only overwritten on success; a false result leaves any earlier value in
        /// place.
        /// </summary>
        public unsafe Boolean CastRuntimeModuleBase()
        {
            RuntimeModuleBase module = Module1.GetRuntimeModuleOfDispatch(GetIDispatch());
            if (null != module)
            {
                runtimeModule = module;
            }
            return null != module;
        }

        public unsafe string Debugger_VBAComObject_Type
        {
            get
            {
                // An unnamed type is stored as an empty string so the lookup is not repeated;
                // InitIDispatch and Destroy reset it to null.
                if (null == typeName)
                {
                    using (ITypeInfoResult result = new ITypeInfoResult())
                    {
                        Module1.GetTypeInfoResult(Module1.GetTypeInfoOfScopedITypeInfo(Module1.GetScopedITypeInfo(getScopedIDispatch())), result);
                        typeName = result.GetTypeName() ?? string.Empty;
                    }
                }
                return typeName;
            }
        }

        public partial class VBAComObjectDebugView
        {
            /// <summary>
            /// When typeInfo is null, only the single error entry goes to memberList. Otherwise
            /// each function that FillFuncDesc fills, that is a property get and that takes no
            /// parameters goes to refMemberList as a Member bound to obj.
            /// </summary>
            private static unsafe void CollectMembers(List<Member> memberList, List<Member> refMemberList, VBAComObject obj, ITypeInfo* typeInfo, ScopedITypeInfo* infoPtr, Boolean topLevel)
            {
                if (null == typeInfo)
                {
                    memberList.Add(new Member("※取得エラー", "ITypeInfo が null です。"));
                    return;
                }
                for (uint i = 0; i < Module1.GetTypeAttr(typeInfo).cFuncs; i++)
                {
                    CustomFuncDesc desc = new CustomFuncDesc();
                    if (Module1.FillFuncDesc(typeInfo, i, desc) && (int)System.Runtime.InteropServices.ComTypes.INVOKEKIND.INVOKE_PROPERTYGET == desc.InvokeKind && 0 == desc.ParamTypes.Length)
                    {
                        refMemberList.Add(new Member(obj, desc.MemberId, desc.Name, desc.ReturnType));
                    }
                }
            }
        }

        public partial class Member
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Object Debugger_Member_Value
            {
                get
                {
                    // A non-null fixedReturnValue wins; otherwise the property or variable is read
                    // again on every access.
                    return fixedReturnValue ?? GetPropertyOrVariable();
                }
            }
        }
    }
}
