/*
 * Dispatches VBA member access to COM objects through IDispatch. The public Let, Set, Get and Call
 * entry points pass an invoke flag to Invoke. A null member name selects lookup by member id, and
 * any other name, even an empty one, selects lookup by name. Invoke keeps three stack structures
 * for the call's exception data, target interface and argument buffer, releases them through
 * FreeInvoke on every exit, and turns a failing HRESULT left in the exception data into a
 * VBARuntimeException. Default-member access and enumeration build on the same calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using VBAEngine.Compiler;
using VBARuntime.Model;
using VBARuntime.Runtime;
using VBARuntime.Util;
using Windows;
using Module1 = VBAEngine.Interop.Unsafe.Module1;
using Constants = VBAEngine.Interop.Unsafe.Constants;

namespace VBAEngine.Interop
{
    public partial class ComUtil
    {
        /// <summary>
        /// Maps each GUID in the table to its index, keyed by the braced upper-case form. The count
        /// is the table's size divided by the size of a Guid, which is five entries as the table is
        /// declared.
        /// </summary>
        unsafe static private void InitGUIDList()
        {
            Guid* guids = (Guid*)Module1.g_guids;
            g_guidList = Module1.g_guids;
            g_guidStringMap = new Dictionary<string, int>();
            g_guidStringList = new List<string>();
            g_comStringMap = new Dictionary<int, string>();
            for (int i = 0; i < sizeof(Unsafe.GuidTable) / sizeof(Guid); i++)
            {
                string guid = guids[i].ToString("B").ToUpperInvariant();
                g_guidStringMap[guid] = i;
                g_guidStringList.Add(guid);
            }
        }

        unsafe static public void LateLet(Variant instance, VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack)
        {
            // Let and Set discard any return value.
            LateInvoke((ushort)InvokeType.Let, instance, objMng, memberName, paramValues, paramNames, copyBack, true);
        }

        unsafe static public void LateSet(Variant instance, VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack)
        {
            LateInvoke((ushort)InvokeType.Set, instance, objMng, memberName, paramValues, paramNames, copyBack, true);
        }

        unsafe static public Variant LateGet(Variant instance, VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack)
        {
            return LateInvoke((ushort)InvokeType.Get, instance, objMng, memberName, paramValues, paramNames, copyBack, false);
        }

        unsafe static public Variant LateCall(Variant instance, VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack, bool ignoreReturn)
        {
            return LateInvoke((ushort)InvokeType.Method, instance, objMng, memberName, paramValues, paramNames, copyBack, ignoreReturn);
        }

        unsafe static private Variant EarlyInvoke(ushort disType, Variant instance, VBAObjectManager objMng, int memid, Variant[] paramValues, int[] paramNames, bool[] copyBack, bool ignoreReturn)
        {
            return Invoke(disType, instance, objMng, memid, null, paramValues, paramNames, null, copyBack, ignoreReturn);
        }

        unsafe static private Variant LateInvoke(ushort disType, Variant instance, VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack, bool ignoreReturn)
        {
            // Null becomes an empty name, so late calls never take the member-id path, which
            // Invoke selects only on a null name.
            return Invoke(disType, instance, objMng, 0, memberName ?? string.Empty, paramValues, null, paramNames, copyBack, ignoreReturn);
        }

        unsafe static private Variant Invoke(ushort disType, Variant instance, VBAObjectManager objMng, int memid, string memberName, Variant[] paramValues, int[] paramIds, string[] paramNames, bool[] copyBack, bool ignoreReturn)
        {
            Variant result = Variant.CreateEmpty();
            Unsafe.ScopedEXCEPINFO excepInfo = default(Unsafe.ScopedEXCEPINFO);
            Unsafe.ScopedIDispatch disp = default(Unsafe.ScopedIDispatch);
            Unsafe.ScopedVARIANTArray comArgs = default(Unsafe.ScopedVARIANTArray);
            try
            {
                Module1.InitScopedIDispatch(&disp, instance);
                if (null == memberName)
                    EarlyInvokeInner(ref result, &excepInfo, &disp, &comArgs, disType, instance, objMng, memid, paramValues, paramIds, copyBack, ignoreReturn);
                else
                    LateInvokeInner(ref result, &excepInfo, &disp, &comArgs, disType, instance, objMng, memberName, paramValues, paramNames, copyBack, ignoreReturn);

                // The inner call leaves its HRESULT in the exception data's scode, so success and
                // failure are read from one place.
                int code = *Module1.GetEXCEPINFOcode(&excepInfo);
                if (code < 0)
                {
                    // Member-not-found and unknown-name codes become 438. Codes whose high word is
                    // 0x800A keep only their low word, so 0x800A000B becomes 11. Anything else
                    // passes through as the raw HRESULT.
                    int number = Module1.DISP_E_MEMBERNOTFOUND == code || Module1.DISP_E_UNKNOWNNAME == code ? 438 : 0x800A == ((uint)code >> 16) ? code & 0xFFFF : code;
                    if (0 == excepInfo.bstrDescription)
                        throw VBARuntimeException.CreateException(number);
                    // The description and source strings are copied here, before the finally block
                    // frees them.
                    throw new VBARuntimeException(number, Marshal.PtrToStringBSTR((IntPtr)excepInfo.bstrDescription), Marshal.PtrToStringBSTR((IntPtr)excepInfo.bstrSource));
                }
            }
            finally
            {
                // Runs on success and on throw, releasing the target, the type info, the argument
                // VARIANTs and the marshalled names.
                Module1.FreeInvoke(&excepInfo, &disp, &comArgs);
            }
            return result;
        }

        unsafe static private void InvokeDispatch(Unsafe.ScopedEXCEPINFO* excepInfo, ushort disType, ref Variant result, Unsafe.ScopedIDispatch* disp, VBAObjectManager objMng, int dispId, Unsafe.ScopedVARIANTArray* comArgs, Variant[] paramValues)
        {
            Unsafe.tagVARIANT varResult = default(Unsafe.tagVARIANT);
            uint argErr;
            int hr = Module1.GetValuePointerFromScopedIDispatch(disp)->Invoke(dispId, &Module1.g_guids->IID_NULL, 0, disType, &comArgs->dispParams, &varResult, excepInfo, &argErr);
            // When the callee reports DISP_E_EXCEPTION with its own nonzero scode, that code is
            // kept; otherwise the HRESULT itself is stored.
            if (Module1.DISP_E_EXCEPTION != hr || 0 == excepInfo->scode)
                *Module1.GetEXCEPINFOcode(excepInfo) = hr;
            if (hr >= 0)
            {
                result = ComConverter.ConvertToVBARuntimeVariant(&varResult, objMng);
                // Arguments lie in rgvarg in reverse order, so parameter i sits at index cArgs - 1
                // - i; with three arguments, parameter 0 is at rgvarg[2]. Only by-reference slots
                // are copied back, since only those can carry changes from the callee.
                for (int i = 0; i < comArgs->dispParams.cArgs; i++)
                {
                    Unsafe.tagVARIANT* arg = (Unsafe.tagVARIANT*)comArgs->dispParams.rgvarg + comArgs->dispParams.cArgs - 1 - i;
                    if (0 != (arg->vt & Constants.VT_BYREF))
                        paramValues[i] = ComConverter.ConvertToVBARuntimeVariant(arg, objMng);
                }
            }
            // The result is cleared on every path, after its value has been copied into a runtime
            // Variant.
            OleAut32.VariantClear(&varResult);
        }

        unsafe static public bool GetDefaultMember(ref TemporaryVariant result, Variant instance, bool throwEx)
        {
            try
            {
                // An empty member name with no arguments asks for the default member.
                result = new TemporaryVariant { Value = LateGet(instance, null, null, null, null, null) };
                return true;
            }
            catch (VBARuntimeException ex) when (!throwEx && 438 == ex.Number)
            {
                return false;
            }
        }

        unsafe static public void SetDefaultMember(Variant instance, Variant value)
        {
            LateLet(instance, null, null, new Variant[] { value }, null, null);
        }

        unsafe static public IDisposableEnumerator GetEnumerator(Variant instance)
        {
            Unsafe.ScopedIDispatch disp = default(Unsafe.ScopedIDispatch);
            Unsafe.tagVARIANT varResult = default(Unsafe.tagVARIANT);
            System.Runtime.InteropServices.ComTypes.DISPPARAMS noArgs = default(System.Runtime.InteropServices.ComTypes.DISPPARAMS);
            uint argErr;
            try
            {
                Module1.InitScopedIDispatch(&disp, instance);
                // DISPID_NEWENUM is invoked as both method and property get, with no arguments and
                // no exception data collected.
                int hr = disp.dispatch->Invoke(Module1.DISPID_NEWENUM, &Module1.g_guids->IID_NULL, 0, (ushort)(InvokeType.Method | InvokeType.Get), &noArgs, &varResult, null, &argErr);
                void* enumVariant = hr < 0 || (Constants.VT_UNKNOWN != varResult.vt && Constants.VT_DISPATCH != varResult.vt) ? null : Module1.QueryInterface(varResult.punkVal, &Module1.g_guids->IID_IEnumVARIANT);
                // A failed call, a result that is not an interface, or an interface without
                // IEnumVARIANT all give error 438.
                if (null == enumVariant)
                    throw VBARuntimeException.CreateException(438);
                return new IEnumVARIANTEnumerator((Unsafe.IEnumVARIANT*)enumVariant);
            }
            finally
            {
                // The enumerator keeps the interface obtained by QueryInterface, so the call
                // result and the dispatch reference are released in every case.
                OleAut32.VariantClear(&varResult);
                Module1.Release(disp.dispatch);
            }
        }
    }
}
