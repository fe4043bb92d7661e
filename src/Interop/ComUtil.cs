/*
 * Static helpers for the COM side of the runtime. They cover COM setup on the calling thread, a
 * flag plus native and wrapper caches that can be cleared, an id-keyed registry of COM object
 * names and GUID strings, and wrapping of managed COM objects as VBAComObject. EarlyLet, EarlySet,
 * EarlyGet and EarlyCall each pass an InvokeType to EarlyInvoke. The inner early and late routines
 * build native arguments into a ScopedVARIANTArray and store the build status in the EXCEPINFO
 * code. When that status is not negative, they convert the values and hand the call to
 * InvokeDispatch with the resolved DISPID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using VBAEngine.Compiler;
using VBARuntime.Model;
using VBARuntime.Runtime;
using VBARuntime.Util;
using Module1 = VBAEngine.Interop.Unsafe.Module1;
using Constants = VBAEngine.Interop.Unsafe.Constants;

namespace VBAEngine.Interop
{
    public partial class ComUtil
    {
        /// <summary>
        /// While this map is null, RegistComObjectName runs InitGUIDList before registering.
        /// </summary>
        unsafe static private Dictionary<string, int> g_guidStringMap;
        /// <summary>
        /// Indexed directly by id in GetGUIDString; entry 0 is never returned.
        /// </summary>
        unsafe static private List<string> g_guidStringList;
        unsafe static private Unsafe.GuidTable* g_guidList;
        /// <summary>
        /// Maps an id to a COM object name; the first name registered for an id wins.
        /// </summary>
        unsafe static private Dictionary<int, string> g_comStringMap;
        /// <summary>
        /// Starts true; ClearComCache sets it to false, and IsComCachable reports it.
        /// </summary>
        static bool g_usedComCache;

        unsafe static ComUtil()
        {
            g_guidStringMap = null;
            g_guidStringList = null;
            g_guidList = null;
            g_comStringMap = null;
            g_usedComCache = true;
        }

        private ComUtil() { }

        /// <summary>
        /// CoInitialize sets up COM on the calling thread, so Uninitialize should run on that same
        /// thread.
        /// </summary>
        static unsafe public void Initialize()
        {
            Module1.CoInitialize(0);
        }

        static public void Uninitialize()
        {
            Module1.CoUninitialize();
        }

        unsafe static public bool IsComCachable()
        {
            return g_usedComCache;
        }

        static public void ClearComCache()
        {
            // The flag is dropped before the native caches and the VBAComObject cache are emptied.
            g_usedComCache = false;
            Unsafe.Module1.RemoveAllIDispatchWrapper();
            Unsafe.Module1.CleanTypeProvider();
            Unsafe.Module1.CleanDArray();
            Unsafe.Module1.CleanUserFormMap();

            VBAComObject.ClearCache();
        }

        /// <summary>
        /// Stores a name only when the map exists, id is above 1, both strings are non-empty and
        /// objectType starts with '{'. An id already present keeps its first name, and later ones
        /// are ignored without error.
        /// </summary>
        unsafe static public void RegistComObjectName(Int32 id, string comName, string objectType)
        {
            string outs = null;
            if (g_guidStringMap == null)
                InitGUIDList();

            if (g_comStringMap != null && id > 1 && comName != null && comName.Length > 0 && objectType != null && objectType.Length > 0 && objectType[0] == '{')
            {
                if (!g_comStringMap.TryGetValue(id, out outs))
                {
                    g_comStringMap.Add(id, comName);
                }
            }
        }

        unsafe static public string GetComObjectName(Int32 id)
        {
            string outstr = null;

            // Non-positive ids, a registry that was never built and unknown ids all give null.
            if (id <= 0)
                return null;

            if (g_comStringMap == null)
                return null;

            if (g_comStringMap.TryGetValue(id, out outstr))
                return outstr;

            return null;
        }

        unsafe static public string GetGUIDString(Int32 id)
        {
            if (id <= 0)
                return null;

            if (g_guidStringList == null)
                return null;

            // Only ids from 1 to Count-1 resolve; with 3 entries, only ids 1 and 2 return a
            // string.
            if (g_guidStringList.Count <= id)
                return null;

            return g_guidStringList[id];
        }

        unsafe static public IComEventHandler CreateFormEventHandler()
        {
            return ComEventHandler.CreateComEventHandler();
        }

        /// <summary>
        /// Let and Set pass ignoreReturn true and drop the result, Get always asks for a return
        /// value, and EarlyCall leaves the choice to the caller.
        /// </summary>
        unsafe static public void EarlyLet(Variant instance, VBAObjectManager objMng, int memid, Variant[] paramValues, int[] paramNames, bool[] copyBack)
        {
            EarlyInvoke((ushort)InvokeType.Let, instance, objMng, memid, paramValues, paramNames, copyBack, true);
        }

        unsafe static public void EarlySet(Variant instance, VBAObjectManager objMng, int memid, Variant[] paramValues, int[] paramNames, bool[] copyBack)
        {
            EarlyInvoke((ushort)InvokeType.Set, instance, objMng, memid, paramValues, paramNames, copyBack, true);
        }

        unsafe static public Variant EarlyGet(Variant instance, VBAObjectManager objMng, int memid, Variant[] paramValues, int[] paramNames, bool[] copyBack)
        {
            return EarlyInvoke((ushort)InvokeType.Get, instance, objMng, memid, paramValues, paramNames, copyBack, false);
        }

        unsafe static public Variant EarlyCall(Variant instance, VBAObjectManager objMng, int memid, Variant[] paramValues, int[] paramNames, bool[] copyBack, bool ignoreReturn)
        {
            return EarlyInvoke((ushort)InvokeType.Method, instance, objMng, memid, paramValues, paramNames, copyBack, ignoreReturn);
        }

        /// <summary>
        /// COMオブジェクトだった場合、IVBAComObjectに格納しなおす。
        /// </summary>
        /// <param name="instance">COMオブジェクト(IVBAComObject or COMオブジェクト)</param>
        unsafe static public Variant CreateVBAComObject(Variant instance)
        {
            // If Create yields no wrapper, the same Variant is returned untouched; otherwise a new
            // object Variant keeps the original object type.
            VBAComObject obj = VBAComObject.Create(instance.GetObject());

            if (null == obj)
                return instance;

            return Variant.CreateObject(obj, instance.GetObjectType());
        }

        /// <summary>
        /// COMオブジェクトだった場合、IVBAComObjectを作成する。
        /// </summary>
        /// <param name="instance">COMオブジェクト(IVBAComObject or COMオブジェクト)</param>
        unsafe static public object CreateVBAComObjectFromObject(object instance)
        {
            VBAComObject obj = VBAComObject.Create(instance);

            if (null == obj)
                return instance;

            return obj;
        }

        /// <summary>
        /// Unlike CreateVBAComObjectFromObject, this returns whatever Create yields, including
        /// null.
        /// </summary>
        unsafe static public IVBAComObject CreateIVBAComObject(object instance)
        {
            return VBAComObject.Create(instance);
        }

        unsafe static private void EarlyInvokeInner(ref Variant result, Unsafe.ScopedEXCEPINFO* excepInfo, Unsafe.ScopedIDispatch* disp, Unsafe.ScopedVARIANTArray* comArgs, ushort disType, Variant instance, VBAObjectManager objMng, int memid, Variant[] paramValues, int[] paramNames, bool[] copyBack, bool ignoreReturn)
        {
            // result is reset first, so every early return leaves Empty.
            result = Variant.CreateEmpty();

            Module1.SetEXCEPINFO(excepInfo);
            *Module1.GetEXCEPINFOcode(excepInfo) = Module1.MakeArguments(comArgs, memid, paramNames, copyBack);

            // A negative MakeArguments status stops before invoking and leaves that status in the
            // EXCEPINFO code for the caller.
            if(*Module1.GetEXCEPINFOcode(excepInfo) < 0)
                return;

            // false keeps by-reference arguments as they are, whereas the late-bound path may
            // force them to by-value.
            Module1.SetVariantArray(comArgs, paramValues, false);

            InvokeDispatch(excepInfo, disType, ref result, disp, objMng, Module1.GetDispId(comArgs), comArgs, paramValues);
        }

        /// <summary>Late Bind でメンバを参照する ( VBAのLate Bindの動作とはことなり、MethodのIDLが参照渡し指定でもValueで渡される ) 
        /// </summary>
        /// <param name="result">結果</param>
        /// <param name="excepInfo">例外情報</param>
        /// <param name="disp">IDispatchのインスタンス</param>
        /// <param name="comArgs">Comの引数</param>
        /// <param name="disType">InvokeType</param>
        /// <param name="instance">Variantのインスタンス</param>
        /// <param name="objMng">オブジェクトマネージャ</param>
        /// <param name="memberName">参照先のメンバ名</param>
        /// <param name="paramValues">引数</param>
        /// <param name="paramNames">引数名</param>
        /// <param name="copyBack">参照渡し</param>
        /// <param name="ignoreReturn">無視する返り値</param>
        unsafe static private void LateInvokeInner(ref Variant result, Unsafe.ScopedEXCEPINFO* excepInfo, Unsafe.ScopedIDispatch* disp, Unsafe.ScopedVARIANTArray* comArgs, ushort disType, Variant instance, VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack, bool ignoreReturn)
        {
            bool isSetType;
            string defaultMemberName = null;
            Unsafe.IDispatch* ptDisp;
            result = Variant.CreateEmpty();

            Module1.SetEXCEPINFO(excepInfo);
            ptDisp = Module1.GetValuePointerFromScopedIDispatch(disp);

            // The default member is resolved through the type info at DISPID_VALUE; if none is
            // found, runtime error 438 is raised before any argument is built.
            if (RuntimeUtil.IsDefaultMember(memberName))
            {
                // If defaultMemberName was not found.
                if (!Module1.GetDefaultMemberName(Module1.GetTypeInfoOfScopedIDispatch(disp), ref defaultMemberName, Module1.DISPID_VALUE))
                {
                    throw VBARuntimeException.CreateException(438);
                }
                memberName = defaultMemberName;
            }

            // Let and Set are both treated as property puts when naming arguments.
            if (((int)InvokeType.Set == (int)disType) || ((int)InvokeType.Let == (int)disType))
                isSetType = true;
            else
                isSetType = false;

            *Module1.GetEXCEPINFOcode(excepInfo) = Module1.MakeArgumentsWithName(comArgs, ptDisp, memberName, paramNames, isSetType);
            if (*Module1.GetEXCEPINFOcode(excepInfo) < 0)
            {
                return;
            }

            {
                bool doForceByVal = true;

                // By-reference passing is kept only for a Get or Method call with memtype 0, no
                // property-name pointer and at least one argument; every other call forces
                // by-value.
                if (0 == Module1.GetMemType(comArgs) && 0 == (nint)Module1.GetPropNamePointer(comArgs) && null != paramValues && 0 < paramValues.Length)
                {
                    // Keep dataof  pointer to support call back by reference from VBA.
                    if (((int)InvokeType.Get == (int)disType) || ((int)InvokeType.Method == (int)disType))
                        doForceByVal = false;
                }

                Module1.SetVariantArray(comArgs, paramValues, doForceByVal);
                InvokeDispatch(excepInfo, disType, ref result, disp, objMng, Module1.GetDispId(comArgs), comArgs, paramValues);
            }
        }
    }
}
