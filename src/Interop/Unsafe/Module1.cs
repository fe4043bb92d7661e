/*
 * Gathers the helpers the interop layer calls into. These are HRESULT and DISPID constants, a
 * heap-allocated table of interface IDs, allocation wrappers over the HGlobal heap, and
 * null-tolerant reference counting. It builds the reflection and scoped dispatchers of
 * ComCallable.cs and hands them out under the pointer types the rest of the code uses. It keeps a
 * lock-protected map from ScopedDispatch blocks to their wrappers and a map from forms to their
 * event advisers. It also turns ITypeInfo queries into CustomFuncDesc and ITypeInfoResult objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using msclr.interop;
using VBARuntime.Model;
using VBARuntime.Runtime;
using VBARuntime.Util;
using Windows;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace VBAEngine.Interop.Unsafe
{
    internal static unsafe partial class Module1
    {
        internal const int S_OK = 0, E_NOTIMPL = unchecked((int)0x80004001), E_NOINTERFACE = unchecked((int)0x80004002),
            E_ABORT = unchecked((int)0x80004004), DISP_E_MEMBERNOTFOUND = unchecked((int)0x80020003),
            DISP_E_UNKNOWNNAME = unchecked((int)0x80020006), DISP_E_EXCEPTION = unchecked((int)0x80020009),
            DISPID_VALUE = 0, DISPID_PROPERTYPUT = -3, DISPID_NEWENUM = -4, MEMBERID_NIL = -1;

        /// <summary>
        /// A heap block, so callers can take stable pointers into it such as
        /// &amp;g_guids-&gt;IID_NULL.
        /// </summary>
        internal static readonly GuidTable* g_guids = CreateGuidTable();
        private static readonly Dictionary<IntPtr, ScopedDispatch> g_wrappers = new Dictionary<IntPtr, ScopedDispatch>();
        private static readonly Dictionary<object, IntPtr> g_userFormMap = new Dictionary<object, IntPtr>();
        private static readonly Stack<IntPtr> g_dArrays = new Stack<IntPtr>();
        private static object g_lastDotNetDispatch;

        private static GuidTable* CreateGuidTable()
        {
            GuidTable* table = (GuidTable*)malloc((uint)sizeof(GuidTable));
            table->IID_NULL = Guid.Empty;
            table->IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
            table->IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");
            table->IID_ITypeInfo = new Guid("00020401-0000-0000-C000-000000000046");
            table->IID_IEnumVARIANT = new Guid("00020404-0000-0000-C000-000000000046");
            return table;
        }

        internal static void* @new(uint size) { return (void*)Marshal.AllocHGlobal((IntPtr)size); }
        internal static void delete(void* p, uint size) { free(p); }
        internal static void* malloc(uint size) { return (void*)Marshal.AllocHGlobal((IntPtr)size); }
        internal static void free(void* p) { Marshal.FreeHGlobal((IntPtr)p); }
        internal static void DeleteArray(void* p) { free(p); }

        internal static int CoInitialize(nint reserved) { return Ole32.CoInitialize((void*)reserved); }
        internal static void CoUninitialize() { Ole32.CoUninitialize(); }

        /// <summary>
        /// Null-tolerant, so callers may pass pointers that are already cleared.
        /// </summary>
        internal static void Release(void* p)
        {
            if (null != p)
                Marshal.Release((IntPtr)p);
        }

        /// <summary>
        /// Returns null instead of an HRESULT when the interface is missing. A non-null result
        /// carries a reference.
        /// </summary>
        internal static void* QueryInterface(void* p, Guid* iid)
        {
            IntPtr result;
            return 0 <= Marshal.QueryInterface((IntPtr)p, ref *iid, out result) ? (void*)result : null;
        }

        // DotNetDispatch, ErrObjectDispatch, RuntimeModuleDispatch and the event advisers: one reflection dispatcher.
        // The caller keeps no reference to a DotNetDispatch but its RCW: make that RCW here, and hold it until the
        // caller has fetched it, so that Mono's RCW owns the only reference.
        internal static DotNetDispatch* ConstructDotNetDispatch(DotNetDispatch* memory, object obj)
        {
            Dispatcher dispatcher = new Dispatcher(memory, obj, null);
            g_lastDotNetDispatch = Marshal.GetObjectForIUnknown((IntPtr)dispatcher.self);
            Release(dispatcher.self);
            return (DotNetDispatch*)dispatcher.self;
        }

        /// <summary>
        /// Both return the dispatcher still holding its initial reference, which the caller owns.
        /// </summary>
        internal static ErrObjectDispatch* ConstructErrObjectDispatch(ErrObjectDispatch* memory, ErrObject errObj) { return (ErrObjectDispatch*)new Dispatcher(memory, errObj, null).self; }
        internal static RuntimeModuleDispatch* ConstructRuntimeModuleDispatch(RuntimeModuleDispatch* memory, RuntimeModuleBase module, string prefix = null) { return (RuntimeModuleDispatch*)new Dispatcher(memory, module, prefix).self; }
        /// <summary>
        /// Only clears enabled. Later Invoke calls fail with E_ABORT while the block stays alive
        /// for outstanding references.
        /// </summary>
        internal static void StopInvoke(RuntimeModuleDispatch* dispatch) { ((NativeObject*)dispatch)->enabled = 0; }
        internal static void StopInvoke(ErrObjectDispatch* dispatch) { ((NativeObject*)dispatch)->enabled = 0; }

        /// <summary>
        /// Yields null for foreign pointers, for other ComCallable kinds and for dispatchers whose
        /// target is not a runtime module.
        /// </summary>
        internal static RuntimeModuleBase GetRuntimeModuleOfDispatch(IDispatch* p)
        {
            return (ComCallable.Of(p) as Dispatcher)?.target as RuntimeModuleBase;
        }

        /// <summary>
        /// Each form keeps at most one adviser in g_userFormMap: a new one replaces the old, and
        /// the map's reference to the old one is released. The map keeps the new adviser's initial
        /// reference, and the returned RCW takes its own.
        /// </summary>
        internal static object CreateUserFormEventAdviser(RuntimeModuleBase module, string prefix, object form, UserFormEventAdviser** adviser)
        {
            IntPtr old;
            *adviser = (UserFormEventAdviser*)ConstructRuntimeModuleDispatch((RuntimeModuleDispatch*)@new((uint)sizeof(NativeObject)), module, prefix);
            if (g_userFormMap.TryGetValue(form, out old))
                Release((void*)old);
            g_userFormMap[form] = (IntPtr)(*adviser);
            return Marshal.GetObjectForIUnknown((IntPtr)(*adviser));
        }

        internal static void CleanUserFormMap()
        {
            foreach (IntPtr adviser in g_userFormMap.Values)
                Release((void*)adviser);
            g_userFormMap.Clear();
        }

        // ScopedIDispatchImpl / ScopedIUnknownImpl: the wrapper a VBA object is handed to COM as.
        internal static ScopedIDispatchImpl* NewScopedIDispatchImpl() { return (ScopedIDispatchImpl*)new ScopedDispatch().self; }
        /// <summary>
        /// Of returns null for pointers it did not build, so these expect a pointer made by
        /// NewScopedIDispatchImpl.
        /// </summary>
        internal static VBAComObjectInfo GetVBAComObjectInfo(ScopedIDispatchImpl* impl) { return ((ScopedDispatch)ComCallable.Of(impl)).info; }
        internal static void InitScopedImpl(ScopedIDispatchImpl* impl, VBAComObject obj) { ((ScopedDispatch)ComCallable.Of(impl)).SetInner(obj.GetIDispatch()); }
        /// <summary>
        /// The IUnknown variants reuse the IDispatch wrapper, so both kinds of scoped pointer refer
        /// to a ScopedDispatch block.
        /// </summary>
        internal static ScopedIUnknownImpl* NewScopedIUnknownImpl() { return (ScopedIUnknownImpl*)NewScopedIDispatchImpl(); }
        internal static VBAComObjectInfo GetVBAComObjectInfo(ScopedIUnknownImpl* impl) { return GetVBAComObjectInfo((ScopedIDispatchImpl*)impl); }
        internal static void InitScopedImpl(ScopedIUnknownImpl* impl, VBAComObject obj) { InitScopedImpl((ScopedIDispatchImpl*)impl, obj); }
        internal static ScopedITypeInfo* GetScopedITypeInfo(ScopedIDispatchImpl* impl) { return ((ScopedDispatch)ComCallable.Of(impl)).GetScopedITypeInfo(); }

        /// <summary>
        /// Matches only the exact wrapper block address, not the inner object's own IDispatch.
        /// </summary>
        internal static IVBAComObject FindIDispatchWrapper(IDispatch* p)
        {
            ScopedDispatch wrapper;
            lock (g_wrappers)
                return g_wrappers.TryGetValue((IntPtr)p, out wrapper) ? wrapper.info.GetIVBAComObject() : null;
        }

        // Wrappers are also released from the finalizer thread.
        internal static void RegistIDispatchWrapper(ScopedDispatch wrapper, bool regist)
        {
            lock (g_wrappers)
            {
                if (regist)
                    g_wrappers[(IntPtr)wrapper.self] = wrapper;
                else
                    g_wrappers.Remove((IntPtr)wrapper.self);
            }
        }

        internal static void RemoveAllIDispatchWrapper()
        {
            // Clears the map without releasing any wrapper.
            lock (g_wrappers)
                g_wrappers.Clear();
        }

        // ScopedITypeInfo
        internal static ScopedITypeInfo* NewScopedITypeInfo()
        {
            ScopedITypeInfo* s = (ScopedITypeInfo*)@new((uint)sizeof(ScopedITypeInfo));
            s->typeInfo = null;
            return s;
        }

        /// <summary>
        /// This overload adds a reference to the native pointer. The ComTypes overload relies on
        /// the reference carried by GetComInterfaceForObject. Either way DestructScopedITypeInfo
        /// releases exactly one.
        /// </summary>
        internal static void InitScopedITypeInfo(ScopedITypeInfo* s, ITypeInfo* typeInfo)
        {
            s->typeInfo = typeInfo;
            if (null != typeInfo)
                Marshal.AddRef((IntPtr)typeInfo);
        }

        internal static void InitScopedITypeInfo(ScopedITypeInfo* s, ComTypes.ITypeInfo typeInfo)
        {
            s->typeInfo = null == typeInfo ? null : (ITypeInfo*)Marshal.GetComInterfaceForObject(typeInfo, typeof(ComTypes.ITypeInfo));
        }

        internal static ITypeInfo* GetTypeInfoOfScopedITypeInfo(ScopedITypeInfo* s) { return s->typeInfo; }
        internal static bool GetFuncName(ScopedITypeInfo* s, ref string name, int memid) { return GetDefaultMemberName(s->typeInfo, ref name, memid); }
        internal static bool GetFuncDesc(ScopedITypeInfo* s, CustomFuncDesc result, int memid) { return FindFuncDesc(s->typeInfo, result, memid); }

        /// <summary>
        /// fixed pins the string so its address can be passed as the single name. A missing
        /// typeInfo or failed lookup returns false.
        /// </summary>
        internal static bool GetFuncDescByMemberName(ScopedITypeInfo* s, CustomFuncDesc result, string name)
        {
            int memid;
            fixed (char* p = name)
            {
                char* names = p;
                if (null == s->typeInfo || s->typeInfo->GetIDsOfNames(&names, 1, &memid) < 0)
                    return false;
            }
            return FindFuncDesc(s->typeInfo, result, memid);
        }

        /// <summary>
        /// Both read a fresh TYPEATTR copy on every call.
        /// </summary>
        internal static bool IsDualInterface(ScopedITypeInfo* s) { return null != s->typeInfo && 0 != (GetTypeAttr(s->typeInfo).wTypeFlags & ComTypes.TYPEFLAGS.TYPEFLAG_FDUAL); }
        internal static bool HasField(ScopedITypeInfo* s) { return null != s->typeInfo && 0 < GetTypeAttr(s->typeInfo).cVars; }
        /// <summary>
        /// Forgets the pointer without releasing it.
        /// </summary>
        internal static void DetachScopedITypeInfo(ScopedITypeInfo* s) { s->typeInfo = null; }

        internal static void DestructScopedITypeInfo(ScopedITypeInfo* s)
        {
            Release(s->typeInfo);
            s->typeInfo = null;
        }

        internal static void DeleteScopedITypeInfo(ScopedITypeInfo* s)
        {
            DestructScopedITypeInfo(s);
            delete(s, (uint)sizeof(ScopedITypeInfo));
        }

        /// <summary>
        /// Copies the TYPEATTR and hands the native block back at once, so callers never hold it.
        /// </summary>
        internal static ComTypes.TYPEATTR GetTypeAttr(ITypeInfo* typeInfo)
        {
            ComTypes.TYPEATTR* attr;
            typeInfo->GetTypeAttr(&attr);
            ComTypes.TYPEATTR result = *attr;
            typeInfo->ReleaseTypeAttr(attr);
            return result;
        }

        /// <summary>
        /// With MEMBERID_NIL this yields the type's name, which GetTypeInfoResult uses.
        /// </summary>
        internal static bool GetDefaultMemberName(ITypeInfo* typeInfo, ref string name, int memid)
        {
            nint bstr;
            if (null == typeInfo || typeInfo->GetDocumentation(memid, &bstr, null, null, null) < 0)
                return false;
            name = Marshal.PtrToStringBSTR((IntPtr)bstr);
            Marshal.FreeBSTR((IntPtr)bstr);
            return true;
        }

        internal static void GetTypeInfoResult(ITypeInfo* typeInfo, ITypeInfoResult result)
        {
            string name = null;
            if (GetDefaultMemberName(typeInfo, ref name, MEMBERID_NIL))
            {
                result.SetTypeName(name);
                result.guid = GetTypeAttr(typeInfo).guid;
                result.bGuid = true;
            }
        }

        /// <summary>
        /// The FUNCDESC fields are copied into result before ReleaseFuncDesc frees the block. Then
        /// result.Name comes from GetDocumentation, and a missing name makes the whole call return
        /// false.
        /// </summary>
        internal static bool FillFuncDesc(ITypeInfo* typeInfo, uint index, CustomFuncDesc result)
        {
            ComTypes.FUNCDESC* desc;
            if (typeInfo->GetFuncDesc(index, &desc) < 0)
                return false;
            result.MemberId = desc->memid;
            result.InvokeKind = (int)desc->invkind;
            result.ParamTypes = new ushort[desc->cParams];
            for (int i = 0; i < desc->cParams; i++)
                result.ParamTypes[i] = (ushort)((ComTypes.ELEMDESC*)desc->lprgelemdescParam)[i].tdesc.vt;
            result.OptionalParamCount = desc->cParamsOpt;
            result.ReturnType = (ushort)desc->elemdescFunc.tdesc.vt;
            typeInfo->ReleaseFuncDesc(desc);
            return GetDefaultMemberName(typeInfo, ref result.Name, result.MemberId);
        }

        /// <summary>
        /// result is overwritten at each index, so after a false return it holds the last
        /// description read.
        /// </summary>
        internal static bool FindFuncDesc(ITypeInfo* typeInfo, CustomFuncDesc result, int memid)
        {
            if (null == typeInfo)
                return false;
            for (uint i = 0; i < GetTypeAttr(typeInfo).cFuncs; i++)
            {
                if (FillFuncDesc(typeInfo, i, result) && result.MemberId == memid)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null on failure. On success the caller owns the returned reference, as
        /// ScopedDispatch does until DeleteScopedITypeInfo.
        /// </summary>
        internal static ITypeInfo* GetTypeInfoOfDispatch(IDispatch* dispatch)
        {
            ITypeInfo* typeInfo = null;
            return dispatch->GetTypeInfo(0, 0, &typeInfo) < 0 ? null : typeInfo;
        }
    }
}
