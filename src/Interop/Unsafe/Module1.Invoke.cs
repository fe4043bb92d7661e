/*
 * Manages the native pieces of one IDispatch call: the DISPPARAMS argument block, the
 * named-argument ids, and the target interface with its type info. All of these are freed
 * afterward. Argument buffers come from a pool in g_dArrays; SetVariantArray hands them out,
 * FreeInvoke returns them, and CleanDArray frees the pool. Strings passed to GetIDsOfNames live in
 * a marshal_context kept in the argument block until FreeInvoke disposes it.
 */
using System;
using System.Runtime.InteropServices;
using msclr.interop;
using VBARuntime.Model;
using VBARuntime.Runtime;
using VBARuntime.Util;
using Windows;

namespace VBAEngine.Interop.Unsafe
{
    // One call's EXCEPINFO, target and DISPPARAMS.
    internal static unsafe partial class Module1
    {
        /// <summary>
        /// Room for MaxArgs argument VARIANTs plus as many by-reference temporaries at 24 bytes
        /// each: 64 * 2 * 24 = 3072 bytes.
        /// </summary>
        private const int DArraySize = ScopedVARIANTArray.MaxArgs * 2 * 24;

        internal static char* marshal_as(this marshal_context context, string value)
        {
            char* result;
            // The handle on the context's cleanup list owns the native string, so the pointer
            // stays valid only until the context is disposed.
            context._clean_up_list.AddLast(new UnicodeStringHandle(&result, value));
            return result;
        }

        internal static void CleanTypeProvider() { TypeProvider.CleanTypeProvider(); }

        internal static void CleanDArray()
        {
            while (0 < g_dArrays.Count)
                free((void*)g_dArrays.Pop());
        }

        /// <summary>
        /// Frees the three BSTRs and zeroes the structure, which also resets scode to 0.
        /// </summary>
        internal static void SetEXCEPINFO(ScopedEXCEPINFO* excepInfo)
        {
            Marshal.FreeBSTR((IntPtr)excepInfo->bstrSource);
            Marshal.FreeBSTR((IntPtr)excepInfo->bstrDescription);
            Marshal.FreeBSTR((IntPtr)excepInfo->bstrHelpFile);
            *excepInfo = default(ScopedEXCEPINFO);
        }

        internal static int* GetEXCEPINFOcode(ScopedEXCEPINFO* excepInfo) { return &excepInfo->scode; }

        internal static void InitScopedIDispatch(ScopedIDispatch* disp, Variant instance)
        {
            VBAComObject obj = VBAComObject.From(instance.GetObject());
            // A value that yields no VBAComObject raises error 91.
            if (null == obj)
                throw VBARuntimeException.CreateException(91);
            disp->dispatch = obj.GetIDispatch();
            // This added reference is the one FreeInvoke releases.
            Marshal.AddRef((IntPtr)disp->dispatch);
        }

        internal static IDispatch* GetValuePointerFromScopedIDispatch(ScopedIDispatch* disp) { return disp->dispatch; }

        internal static ITypeInfo* GetTypeInfoOfScopedIDispatch(ScopedIDispatch* disp)
        {
            // The type info is fetched once per call and cached; FreeInvoke releases it.
            if (null == disp->typeInfo)
                disp->typeInfo = GetTypeInfoOfDispatch(disp->dispatch);
            return disp->typeInfo;
        }

        internal static int MakeArguments(ScopedVARIANTArray* args, int memid, int[] paramNames, bool[] copyBack)
        {
            int count = null == paramNames ? 0 : paramNames.Length;
            args->dispId = memid;
            // Named-argument ids are stored in reverse, matching the reversed argument order in
            // rgvarg.
            for (int i = 0; i < count; i++)
                args->namedArgs[i] = paramNames[count - 1 - i];
            args->dispParams.cNamedArgs = count;
            for (int i = 0; null != copyBack && i < copyBack.Length; i++)
            {
                // Bit i of byRefMask marks parameter i to be passed by reference.
                if (copyBack[i])
                    args->byRefMask |= 1UL << i;
            }
            return S_OK;
        }

        internal static int MakeArgumentsWithName(ScopedVARIANTArray* args, IDispatch* dispatch, string memberName, string[] paramNames, bool isSetType)
        {
            int count = null == paramNames ? 0 : paramNames.Length;
            int offset = isSetType ? 1 : 0;
            marshal_context context = new marshal_context();
            char** names = stackalloc char*[count + 1];
            int* ids = stackalloc int[count + 1];
            CustomFuncDesc desc = new CustomFuncDesc();

            // The context is stored before the lookup, so FreeInvoke disposes it even when
            // GetIDsOfNames fails.
            args->context = GCHandle.ToIntPtr(GCHandle.Alloc(context));
            names[0] = context.marshal_as(memberName);
            for (int i = 0; i < count; i++)
                names[i + 1] = context.marshal_as(paramNames[i]);
            // ids[0] receives the member's id and ids[1] onward the parameter ids, in the order of
            // names.
            int hr = dispatch->GetIDsOfNames(&g_guids->IID_NULL, names, (uint)(count + 1), 0, ids);
            if (hr < 0)
                return hr;
            args->dispId = ids[0];
            if (isSetType)
            {
                // For Let and Set the first named argument is DISPID_PROPERTYPUT, followed by the
                // parameter ids. With names a and b the list becomes PROPERTYPUT, id(b), id(a),
                // and cNamedArgs is 3.
                args->propName = names[0];
                args->namedArgs[0] = DISPID_PROPERTYPUT;
            }
            for (int i = 0; i < count; i++)
                args->namedArgs[offset + i] = ids[count - i];
            args->dispParams.cNamedArgs = count + offset;
            // Calls by name mark every argument as by reference.
            args->byRefMask = ulong.MaxValue;
            ITypeInfo* typeInfo = GetTypeInfoOfDispatch(dispatch);
            // memType is the member's invoke kind from its function description, or 0 when none is
            // found.
            args->memType = FindFuncDesc(typeInfo, desc, ids[0]) ? desc.InvokeKind : 0;
            Release(typeInfo);
            return hr;
        }

        internal static void SetVariantArray(ScopedVARIANTArray* args, Variant[] paramValues, bool doForceByVal)
        {
            int count = null == paramValues ? 0 : paramValues.Length;
            // A pooled buffer is reused when one is available; otherwise a new one is allocated.
            args->dArray = (byte*)(0 < g_dArrays.Count ? (void*)g_dArrays.Pop() : malloc(DArraySize));
            tagVARIANT* rgvarg = (tagVARIANT*)args->dArray;
            tagVARIANT* temps = rgvarg + ScopedVARIANTArray.MaxArgs;
            // All 128 slots are zeroed so that FreeInvoke can clear every one of them, used or
            // not.
            for (int i = 0; i < 2 * ScopedVARIANTArray.MaxArgs; i++)
                rgvarg[i] = default(tagVARIANT);
            for (int i = 0; i < count; i++)
            {
                bool used = false;
                bool byRef = !doForceByVal && 0 != (args->byRefMask & (1UL << i));
                // Parameter i goes to slot count - 1 - i and, when passed by reference, uses
                // temporary slot i.
                ComConverter.ConvertToVARIANT(rgvarg + count - 1 - i, (ushort)(byRef ? Constants.VT_BYREF | Constants.VT_VARIANT : Constants.VT_VARIANT), temps + i, &used, ref paramValues[i]);
            }
            args->dispParams.rgvarg = (IntPtr)rgvarg;
            args->dispParams.rgdispidNamedArgs = (IntPtr)args->namedArgs;
            args->dispParams.cArgs = count;
        }

        internal static int GetDispId(ScopedVARIANTArray* args) { return args->dispId; }
        internal static int GetMemType(ScopedVARIANTArray* args) { return args->memType; }
        internal static char* GetPropNamePointer(ScopedVARIANTArray* args) { return args->propName; }

        internal static void FreeInvoke(ScopedEXCEPINFO* excepInfo, ScopedIDispatch* disp, ScopedVARIANTArray* args)
        {
            SetEXCEPINFO(excepInfo);
            Release(disp->typeInfo);
            Release(disp->dispatch);
            if (null != args->dArray)
            {
                for (int i = 0; i < 2 * ScopedVARIANTArray.MaxArgs; i++)
                    OleAut32.VariantClear((tagVARIANT*)args->dArray + i);
                g_dArrays.Push((IntPtr)args->dArray);
            }
            if (0 != args->context)
            {
                GCHandle handle = GCHandle.FromIntPtr(args->context);
                ((marshal_context)handle.Target).Dispose();
                handle.Free();
            }
        }
    }
}
