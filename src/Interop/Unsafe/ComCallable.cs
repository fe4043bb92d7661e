/*
 * Implements native COM objects in managed code. Each object is a NativeObject block whose vtable
 * holds function pointers made from static delegates. Each delegate finds its managed owner
 * through Of, which reads the GCHandle stored in the block. ComCallable supplies IUnknown with an
 * interlocked reference count that starts at one, and frees the block and handle when the count
 * reaches zero. DispatchBase adds the four IDispatch slots, ScopedDispatch forwards them to an
 * inner IDispatch, and EnumVariant serves IEnumVARIANT over a .NET IEnumerable. Each class builds
 * its vtable once, in a static field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace VBAEngine.Interop.Unsafe
{
    // A COM object built in C#: a NativeObject whose vtable slots call into this managed object.
    internal abstract unsafe class ComCallable
    {
        /// <summary>
        /// Delegate types for vtable slots. Every slot receives the object pointer first, and the
        /// lambdas pass it to Of.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] protected delegate int QueryInterfaceFn(IntPtr self, Guid* iid, IntPtr* ppv);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] protected delegate uint AddRefFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] protected delegate int NoArgFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] protected delegate int GetTypeInfoCountFn(IntPtr self, uint* count);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] protected delegate int GetTypeInfoFn(IntPtr self, uint index, uint lcid, ITypeInfo** ppTInfo);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] protected delegate int GetIDsOfNamesFn(IntPtr self, Guid* riid, char** names, uint cNames, uint lcid, int* ids);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] protected delegate int InvokeFn(IntPtr self, int dispId, Guid* riid, uint lcid, ushort flags, ComTypes.DISPPARAMS* dp, tagVARIANT* result, ScopedEXCEPINFO* excepInfo, uint* argErr);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] protected delegate int NextFn(IntPtr self, uint celt, tagVARIANT* rgVar, uint* fetched);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] protected delegate int GetTypeAttrFn(IntPtr self, ComTypes.TYPEATTR** ppTypeAttr);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] protected delegate int GetFuncDescFn(IntPtr self, uint index, ComTypes.FUNCDESC** ppFuncDesc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] protected delegate int TypeInfoGetIDsOfNamesFn(IntPtr self, char** names, uint cNames, int* ids);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] protected delegate int GetDocumentationFn(IntPtr self, int memid, nint* name, nint* doc, uint* context, nint* helpFile);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] protected delegate void ReleaseDescFn(IntPtr self, IntPtr desc);

        /// <summary>
        /// Holds the slot delegates so the function pointers copied into the vtables keep pointing
        /// at live delegates.
        /// </summary>
        private static readonly List<Delegate> g_slots = new List<Delegate>();
        /// <summary>
        /// The three IUnknown slots shared by every vtable, in QueryInterface, AddRef, Release
        /// order. AddRef returns the count after the increment.
        /// </summary>
        protected static readonly Delegate[] IUnknownSlots =
        {
            (QueryInterfaceFn)((s, iid, ppv) => Of((void*)s).QueryInterface(iid, ppv)),
            (AddRefFn)(s => (uint)Interlocked.Increment(ref Of((void*)s).refCount)),
            (AddRefFn)(s => Of((void*)s).Release()),
        };
        /// <summary>
        /// Fills every slot that is not implemented, returning E_NOTIMPL.
        /// </summary>
        protected static readonly NoArgFn NotImpl = s => Module1.E_NOTIMPL;

        /// <summary>
        /// The native block handed to COM. Its address is both the object's identity and its
        /// interface pointer.
        /// </summary>
        internal readonly NativeObject* self;
        private readonly Guid iid;
        /// <summary>
        /// Starts at one: the creator owns the first reference and must release it.
        /// </summary>
        private int refCount = 1;

        protected ComCallable(void* memory, void** vtbl, Guid iid)
        {
            // Caller memory is used when given, otherwise a block is allocated. Release frees it
            // with Module1.free either way, so caller memory must come from Module1.@new or
            // malloc.
            self = (NativeObject*)(null != memory ? memory : Module1.@new((uint)sizeof(NativeObject)));
            self->lpVtbl = vtbl;
            self->enabled = 1;
            // The GCHandle keeps this managed object alive while native code holds the block, and
            // lets Of map the block back to it. Release frees the handle.
            self->handle = GCHandle.ToIntPtr(GCHandle.Alloc(this));
            this.iid = iid;
        }

        /// <summary>
        /// IUnknown slots come first, then the class's own slots in order, so slot k of the derived
        /// interface lands at index 3 + k.
        /// </summary>
        protected static void** Vtbl(params Delegate[] slots)
        {
            void** vtbl = (void**)Module1.malloc((uint)(sizeof(void*) * (IUnknownSlots.Length + slots.Length)));
            int i = 0;
            foreach (Delegate slot in IUnknownSlots)
                vtbl[i++] = (void*)Marshal.GetFunctionPointerForDelegate(slot);
            foreach (Delegate slot in slots)
                vtbl[i++] = (void*)Marshal.GetFunctionPointerForDelegate(slot);
            g_slots.AddRange(slots);
            return vtbl;
        }

        /// <summary>
        /// Accepts only blocks whose first field is one of the three vtables built here. Any other
        /// pointer, including foreign COM objects, yields null without reading a handle.
        /// </summary>
        internal static ComCallable Of(void* p)
        {
            if (null == p || (*(void***)p != DispatchBase.g_vtbl && *(void***)p != EnumVariant.g_vtbl && *(void***)p != TypeProvider.g_vtbl))
                return null;
            return (ComCallable)GCHandle.FromIntPtr(((NativeObject*)p)->handle).Target;
        }

        /// <summary>
        /// Answers only IUnknown and the single IID given at construction. Both return the same
        /// block and count one more reference.
        /// </summary>
        private int QueryInterface(Guid* riid, IntPtr* ppv)
        {
            if (*riid != Module1.g_guids->IID_IUnknown && *riid != iid)
            {
                *ppv = IntPtr.Zero;
                return Module1.E_NOINTERFACE;
            }
            *ppv = (IntPtr)self;
            Interlocked.Increment(ref refCount);
            return Module1.S_OK;
        }

        /// <summary>
        /// When the count reaches zero, OnFinalRelease runs first, then the handle and the block
        /// are freed.
        /// </summary>
        private uint Release()
        {
            int count = Interlocked.Decrement(ref refCount);
            if (0 == count)
            {
                OnFinalRelease();
                GCHandle.FromIntPtr(self->handle).Free();
                Module1.free(self);
            }
            return (uint)count;
        }

        protected virtual void OnFinalRelease()
        {
        }
    }

    // IDispatch objects: the reflection dispatcher and the scoped wrapper.
    internal abstract unsafe class DispatchBase : ComCallable
    {
        /// <summary>
        /// GetTypeInfoCount always reports one type info. The lcid, riid and argErr arguments are
        /// dropped before the call reaches the derived class.
        /// </summary>
        internal static readonly void** g_vtbl = Vtbl(
            (GetTypeInfoCountFn)((s, count) => { *count = 1; return Module1.S_OK; }),
            (GetTypeInfoFn)((s, index, lcid, pp) => ((DispatchBase)Of((void*)s)).GetTypeInfo(pp)),
            (GetIDsOfNamesFn)((s, riid, names, cNames, lcid, ids) => ((DispatchBase)Of((void*)s)).GetIDsOfNames(names, cNames, ids)),
            (InvokeFn)((s, dispId, riid, lcid, flags, dp, result, excepInfo, argErr) => ((DispatchBase)Of((void*)s)).Invoke(dispId, flags, dp, result, excepInfo)));

        protected DispatchBase(void* memory) : base(memory, g_vtbl, Module1.g_guids->IID_IDispatch)
        {
        }

        protected abstract int GetTypeInfo(ITypeInfo** ppTInfo);
        protected abstract int GetIDsOfNames(char** names, uint cNames, int* ids);
        protected abstract int Invoke(int dispId, ushort flags, ComTypes.DISPPARAMS* dp, tagVARIANT* result, ScopedEXCEPINFO* excepInfo);
    }

    // ScopedIDispatchImpl: forwards to the VBA object's own IDispatch and holds its VBAComObjectInfo.
    internal sealed unsafe class ScopedDispatch : DispatchBase
    {
        /// <summary>
        /// Data about the wrapped VBA object, read through Module1.FindIDispatchWrapper and
        /// GetVBAComObjectInfo, and cleared on final release.
        /// </summary>
        internal readonly VBAComObjectInfo info = new VBAComObjectInfo();
        private IDispatch* inner;
        private ScopedITypeInfo* scopedTypeInfo;

        /// <summary>
        /// Registering under the block address lets Module1 map a native pointer back to this
        /// wrapper. OnFinalRelease removes the entry.
        /// </summary>
        internal ScopedDispatch() : base(null)
        {
            Module1.RegistIDispatchWrapper(this, true);
        }

        /// <summary>
        /// The new pointer is AddRef'd before the old one is released, so passing the current inner
        /// again keeps it alive. Passing null just drops the current one.
        /// </summary>
        internal void SetInner(IDispatch* dispatch)
        {
            if (null != dispatch)
                Marshal.AddRef((IntPtr)dispatch);
            Module1.Release(inner);
            inner = dispatch;
        }

        /// <summary>
        /// Created on first request and then cached. Its typeInfo is taken from inner at that
        /// moment, so a later SetInner does not change it.
        /// </summary>
        internal ScopedITypeInfo* GetScopedITypeInfo()
        {
            if (null == scopedTypeInfo)
            {
                scopedTypeInfo = Module1.NewScopedITypeInfo();
                scopedTypeInfo->typeInfo = null == inner ? null : Module1.GetTypeInfoOfDispatch(inner);
            }
            return scopedTypeInfo;
        }

        /// <summary>
        /// These forward to inner with IID_NULL and locale 0, so inner must be set before any call
        /// arrives.
        /// </summary>
        protected override int GetTypeInfo(ITypeInfo** ppTInfo) { return inner->GetTypeInfo(0, 0, ppTInfo); }
        protected override int GetIDsOfNames(char** names, uint cNames, int* ids) { return inner->GetIDsOfNames(&Module1.g_guids->IID_NULL, names, cNames, 0, ids); }

        protected override int Invoke(int dispId, ushort flags, ComTypes.DISPPARAMS* dp, tagVARIANT* result, ScopedEXCEPINFO* excepInfo)
        {
            uint argErr;
            return inner->Invoke(dispId, &Module1.g_guids->IID_NULL, 0, flags, dp, result, excepInfo, &argErr);
        }

        /// <summary>
        /// The wrapper is unregistered first, so lookups by address stop before its parts are torn
        /// down.
        /// </summary>
        protected override void OnFinalRelease()
        {
            Module1.RegistIDispatchWrapper(this, false);
            if (null != scopedTypeInfo)
                Module1.DeleteScopedITypeInfo(scopedTypeInfo);
            SetInner(null);
            info.Clear();
        }
    }

    // IEnumVARIANT over a .NET IEnumerable, answered for DISPID_NEWENUM.
    internal sealed unsafe class EnumVariant : ComCallable
    {
        /// <summary>
        /// Slot order follows IEnumVARIANT: Next, Skip, Reset, Clone. Skip and Clone return
        /// E_NOTIMPL.
        /// </summary>
        internal static readonly void** g_vtbl = Vtbl(
            (NextFn)((s, celt, rgVar, fetched) => ((EnumVariant)Of((void*)s)).Next(celt, rgVar, fetched)),
            NotImpl,
            (NoArgFn)(s => ((EnumVariant)Of((void*)s)).Reset()),
            NotImpl);

        private readonly IEnumerable source;
        private IEnumerator enumerator;

        internal EnumVariant(IEnumerable source) : base(null, g_vtbl, Module1.g_guids->IID_IEnumVARIANT)
        {
            this.source = source;
            // The enumerator is taken at construction. Reset replaces it with a fresh one from the
            // same source.
            enumerator = source.GetEnumerator();
        }

        /// <summary>
        /// Fills up to celt VARIANTs. For example, celt 3 over a source with 2 remaining items
        /// writes two, sets fetched to 2 and returns 1, the short-count result.
        /// </summary>
        private int Next(uint celt, tagVARIANT* rgVar, uint* fetched)
        {
            uint i = 0;
            for (; i < celt && enumerator.MoveNext(); i++)
            {
                VBARuntime.Model.Variant v = VBARuntime.Model.Variant.FromObject(enumerator.Current);
                ComConverter.ConvertToVARIANT(rgVar + i, (ushort)Constants.VT_VARIANT, null, null, ref v);
            }
            if (null != fetched)
                *fetched = i;
            return i == celt ? Module1.S_OK : 1;
        }

        private int Reset()
        {
            enumerator = source.GetEnumerator();
            return Module1.S_OK;
        }
    }
}
