/*
 * Serves IDispatch and ITypeInfo for plain .NET objects by reflection. Dispatcher resolves names
 * and invokes members of its target through the TypeProvider cached for the target's type. Invoke
 * maps a DISPID back to the list of same-named members and tries them in order until one fits the
 * call. TypeProvider assigns DISPIDs once per type and answers ITypeInfo requests with TYPEATTR
 * and FUNCDESC blocks. Those blocks come from AllocHGlobal and are freed through its release
 * slots. The provider cache lives until CleanTypeProvider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using VBAEngine.Compiler;
using VBARuntime.Model;
using Windows;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace VBAEngine.Interop.Unsafe
{
    // DotNetDispatch, ErrObjectDispatch, RuntimeModuleDispatch and the event sinks: IDispatch over a managed object.
    // With a prefix (event sinks), the name "Click" means the member "<prefix>_Click".
    internal sealed unsafe class Dispatcher : DispatchBase
    {
        /// <summary>
        /// The object whose public members are exposed. Module1.GetRuntimeModuleOfDispatch reads it
        /// back.
        /// </summary>
        internal readonly object target;
        private readonly string prefix;

        internal Dispatcher(void* memory, object target, string prefix) : base(memory)
        {
            this.target = target;
            this.prefix = prefix;
        }

        /// <summary>
        /// Hands out the cached TypeProvider block with one added reference, which the caller owns.
        /// </summary>
        protected override int GetTypeInfo(ITypeInfo** ppTInfo)
        {
            *ppTInfo = (ITypeInfo*)TypeProvider.Get(target.GetType()).self;
            Marshal.AddRef((IntPtr)(*ppTInfo));
            return Module1.S_OK;
        }

        protected override int GetIDsOfNames(char** names, uint cNames, int* ids)
        {
            // The prefix only affects the member name. Parameter names are matched without it.
            return TypeProvider.Get(target.GetType()).GetIDsOfNames(prefix, names, cNames, ids);
        }

        protected override int Invoke(int dispId, ushort flags, ComTypes.DISPPARAMS* dp, tagVARIANT* result, ScopedEXCEPINFO* excepInfo)
        {
            // Once Module1.StopInvoke clears enabled, every call fails with E_ABORT before any
            // member lookup.
            if (0 == self->enabled)
                return Module1.E_ABORT;
            // DISPID_NEWENUM on an enumerable target returns a fresh EnumVariant. Its initial
            // reference passes to the caller through result.
            if (Module1.DISPID_NEWENUM == dispId && target is IEnumerable)
            {
                result->vt = (short)Constants.VT_UNKNOWN;
                result->punkVal = (IUnknown*)new EnumVariant((IEnumerable)target).self;
                return Module1.S_OK;
            }
            List<MemberInfo> members = TypeProvider.Get(target.GetType()).Find(dispId);
            if (null == members)
                return Module1.DISP_E_MEMBERNOTFOUND;

            // Let and Set requests are property puts, whose assigned value is gathered apart from
            // any index arguments.
            bool put = 0 != (flags & (ushort)(InvokeType.Let | InvokeType.Set));
            tagVARIANT* rgvarg = (tagVARIANT*)dp->rgvarg;
            tagVARIANT* value = null;
            List<IntPtr> args = new List<IntPtr>();
            // COM stores positional arguments last-to-first after the named ones, so walking from
            // cArgs-1 down to cNamedArgs restores source order. With cArgs 3 and cNamedArgs 1,
            // args becomes rgvarg[2] then rgvarg[1].
            for (int k = dp->cArgs - 1; k >= dp->cNamedArgs; k--)
                args.Add((IntPtr)(rgvarg + k));
            for (int k = 0; k < dp->cNamedArgs; k++)
            {
                // A named argument's DISPID is its zero-based parameter index, as GetIDsOfNames
                // assigns it. Gaps are padded with IntPtr.Zero, which later becomes a Missing
                // value.
                int position = ((int*)dp->rgdispidNamedArgs)[k];
                if (Module1.DISPID_PROPERTYPUT == position)
                {
                    value = rgvarg + k;
                    continue;
                }
                while (args.Count <= position)
                    args.Add(IntPtr.Zero);
                args[position] = (IntPtr)(rgvarg + k);
            }
            // When there is no DISPID_PROPERTYPUT argument, a put takes its value from the last
            // positional argument.
            if (put && null == value && 0 < args.Count)
            {
                value = (tagVARIANT*)args[args.Count - 1];
                args.RemoveAt(args.Count - 1);
            }
            // The value is appended last, matching a setter whose value parameter follows any
            // index parameters.
            if (put)
                args.Add((IntPtr)value);

            try
            {
                // Members are tried in declaration order. The first field, or the first method or
                // accessor with at least as many parameters as arguments, handles the call.
                foreach (MemberInfo member in members)
                {
                    FieldInfo field = member as FieldInfo;
                    if (null != field)
                    {
                        // A field ignores any arguments. A put converts the value to the field's
                        // type.
                        if (put)
                            field.SetValue(target, ToParameter(ComConverter.ConvertToVBARuntimeVariant(value, null), field.FieldType));
                        else
                            SetResult(result, field.GetValue(target));
                        return Module1.S_OK;
                    }
                    MethodInfo method = member is PropertyInfo ? (put ? ((PropertyInfo)member).SetMethod : ((PropertyInfo)member).GetMethod) : (MethodInfo)member;
                    // Skips a property with no setter on a put, one with no getter on a get, and
                    // any overload with fewer parameters than arguments.
                    if (null == method || method.GetParameters().Length < args.Count)
                        continue;

                    ParameterInfo[] parameters = method.GetParameters();
                    object[] callArgs = new object[parameters.Length];
                    for (int j = 0; j < parameters.Length; j++)
                    {
                        // Parameters beyond the supplied arguments, and padded gaps, become
                        // Missing. A Missing value, an Error variant carrying Missing's error
                        // value, takes the parameter's default when it declares one.
                        Variant v = j < args.Count && IntPtr.Zero != args[j] ? ComConverter.ConvertToVBARuntimeVariant((tagVARIANT*)args[j], null) : Variant.CreateMissing();
                        bool missing = VariantTypeCode.VarTypeCode_Error == v.TypeCode && Variant.CreateMissing().ErrorValue() == v.ErrorValue();
                        callArgs[j] = missing && parameters[j].HasDefaultValue ? parameters[j].DefaultValue : ToParameter(v, parameters[j].ParameterType);
                    }
                    object ret = method.Invoke(target, callArgs);
                    // ByRef parameters copy their new values back only into arguments passed as
                    // VT_BYREF|VT_VARIANT. The referenced VARIANT is cleared before it is
                    // overwritten.
                    for (int j = 0; j < args.Count; j++)
                    {
                        tagVARIANT* arg = (tagVARIANT*)args[j];
                        if (parameters[j].ParameterType.IsByRef && null != arg && (Constants.VT_BYREF | Constants.VT_VARIANT) == arg->vt)
                        {
                            Variant back = Variant.FromObject(callArgs[j]);
                            OleAut32.VariantClear(arg->pvarVal);
                            ComConverter.ConvertToVARIANT(arg->pvarVal, (ushort)Constants.VT_VARIANT, null, null, ref back);
                        }
                    }
                    // Void methods leave result untouched.
                    if (typeof(void) != method.ReturnType)
                        SetResult(result, ret);
                    return Module1.S_OK;
                }
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions, so the inner one is used so that its own message
                // and HResult reach EXCEPINFO.
                if (ex is TargetInvocationException && null != ex.InnerException)
                    ex = ex.InnerException;
                if (null != excepInfo)
                {
                    excepInfo->scode = ex.HResult;
                    excepInfo->bstrDescription = Marshal.StringToBSTR(ex.Message);
                    excepInfo->bstrSource = Marshal.StringToBSTR(ex.Source);
                }
                return Module1.DISP_E_EXCEPTION;
            }
            // Reached when no member in the list fits the argument count or accessor kind.
            return Module1.DISP_E_MEMBERNOTFOUND;
        }

        /// <summary>
        /// result may be null when the caller discards the return value.
        /// </summary>
        private static void SetResult(tagVARIANT* result, object ret)
        {
            if (null == result)
                return;
            Variant v = Variant.FromObject(ret);
            ComConverter.ConvertToVARIANT(result, (ushort)Constants.VT_VARIANT, null, null, ref v);
        }

        /// <summary>
        /// ByRef types use their element type, and Variant parameters get the value unchanged. Null
        /// or already-matching values pass through, enums convert through their underlying type,
        /// and anything else goes through Convert.ChangeType. A throw there surfaces as
        /// DISP_E_EXCEPTION.
        /// </summary>
        private static object ToParameter(Variant v, Type type)
        {
            if (type.IsByRef)
                type = type.GetElementType();
            if (typeof(Variant) == type)
                return v;
            object obj = v.ToObject();
            return null == obj || type.IsInstanceOfType(obj) ? obj : type.IsEnum ? Enum.ToObject(type, Convert.ChangeType(obj, Enum.GetUnderlyingType(type))) : Convert.ChangeType(obj, type);
        }
    }

    // The type provider: an ITypeInfo for a .NET type, cached per type. DISPIDs come from [DispId] or member
    // order; the type's default member ([DefaultMember], an indexer's Item) is DISPID 0.
    internal sealed unsafe class TypeProvider : ComCallable
    {
        private const int TYPE_E_ELEMENTNOTFOUND = unchecked((int)0x8002802B);

        /// <summary>
        /// Slots follow ITypeInfo order after IUnknown. Only GetTypeAttr, GetFuncDesc,
        /// GetIDsOfNames and GetDocumentation are answered, and the final three slots free returned
        /// attribute and description blocks with FreeHGlobal.
        /// </summary>
        internal static readonly void** g_vtbl = Vtbl(
            (GetTypeAttrFn)((s, pp) => ((TypeProvider)Of((void*)s)).GetTypeAttr(pp)),
            NotImpl,
            (GetFuncDescFn)((s, index, pp) => ((TypeProvider)Of((void*)s)).GetFuncDesc(index, pp)),
            NotImpl, NotImpl, NotImpl, NotImpl,
            (TypeInfoGetIDsOfNamesFn)((s, names, cNames, ids) => ((TypeProvider)Of((void*)s)).GetIDsOfNames(null, names, cNames, ids)),
            NotImpl,
            (GetDocumentationFn)((s, memid, name, doc, context, helpFile) => ((TypeProvider)Of((void*)s)).GetDocumentation(memid, name, doc, context, helpFile)),
            NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl,
            (ReleaseDescFn)((s, desc) => Marshal.FreeHGlobal(desc)),
            (ReleaseDescFn)((s, desc) => Marshal.FreeHGlobal(desc)),
            (ReleaseDescFn)((s, desc) => Marshal.FreeHGlobal(desc)));

        /// <summary>
        /// One provider per type, created on the first Get and kept until CleanTypeProvider.
        /// </summary>
        private static readonly Dictionary<Type, TypeProvider> g_types = new Dictionary<Type, TypeProvider>();

        private readonly Type type;
        /// <summary>
        /// names, ids and members are parallel lists indexed by distinct member name. funcs holds
        /// one entry per method, property getter and property setter, in the order GetFuncDesc
        /// indexes them.
        /// </summary>
        private readonly List<string> names = new List<string>();
        private readonly List<int> ids = new List<int>();
        private readonly List<List<MemberInfo>> members = new List<List<MemberInfo>>();
        private readonly List<(int memid, ComTypes.INVOKEKIND kind, MethodInfo method)> funcs = new List<(int, ComTypes.INVOKEKIND, MethodInfo)>();
        /// <summary>
        /// Counts public fields, reported as cVars.
        /// </summary>
        private short cVars;

        private TypeProvider(Type type) : base(null, g_vtbl, Module1.g_guids->IID_ITypeInfo)
        {
            this.type = type;
            string defaultMember = type.GetCustomAttribute<DefaultMemberAttribute>()?.MemberName;
            foreach (MemberInfo member in type.GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                MethodInfo method = member as MethodInfo;
                // Keeps only fields, properties and ordinary methods declared below object and
                // RuntimeModuleBase. Accessors and other special-name methods are left out, so
                // properties enter only through their PropertyInfo.
                if (typeof(object) == member.DeclaringType || typeof(RuntimeModuleBase) == member.DeclaringType
                    || !(member is FieldInfo || member is PropertyInfo || (null != method && !method.IsSpecialName)))
                    continue;
                // Overloads and same-named members share one slot and one DISPID, so Find returns
                // all of them.
                int i = names.IndexOf(member.Name);
                if (0 > i)
                {
                    i = names.Count;
                    names.Add(member.Name);
                    // The DISPID comes from the first member with that name: an explicit [DispId],
                    // else DISPID_VALUE for the default member, else 0x60020000 plus the name's
                    // index. The third distinct name therefore gets 0x60020002.
                    ids.Add(member.GetCustomAttribute<DispIdAttribute>()?.Value ?? (member.Name == defaultMember ? Module1.DISPID_VALUE : 0x60020000 + i));
                    members.Add(new List<MemberInfo>());
                }
                members[i].Add(member);
                PropertyInfo property = member as PropertyInfo;
                // A method adds one INVOKE_FUNC entry. A property adds a get entry, a put entry or
                // both. A field adds none and only counts toward cVars.
                if (null != method)
                    funcs.Add((ids[i], ComTypes.INVOKEKIND.INVOKE_FUNC, method));
                else if (null == property)
                    cVars++;
                if (null != property && property.CanRead)
                    funcs.Add((ids[i], ComTypes.INVOKEKIND.INVOKE_PROPERTYGET, property.GetMethod));
                if (null != property && property.CanWrite)
                    funcs.Add((ids[i], ComTypes.INVOKEKIND.INVOKE_PROPERTYPUT, property.SetMethod));
            }
        }

        /// <summary>
        /// The dictionary keeps the provider's initial reference, which CleanTypeProvider releases.
        /// </summary>
        internal static TypeProvider Get(Type type)
        {
            TypeProvider provider;
            if (!g_types.TryGetValue(type, out provider))
            {
                provider = new TypeProvider(type);
                g_types.Add(type, provider);
            }
            return provider;
        }

        internal static void CleanTypeProvider()
        {
            foreach (TypeProvider provider in g_types.Values)
                Module1.Release(provider.self);
            g_types.Clear();
        }

        internal List<MemberInfo> Find(int memid)
        {
            // Returns null for an unknown DISPID. If two names share a DISPID, the first one
            // registered wins.
            int i = ids.IndexOf(memid);
            return 0 > i ? null : members[i];
        }

        /// <summary>
        /// The first name is matched case-insensitively after the prefix is prepended: with prefix
        /// Button1, "click" finds Button1_Click. Further names are looked up as parameters and
        /// receive their zero-based index, or -1 together with DISP_E_UNKNOWNNAME.
        /// </summary>
        internal int GetIDsOfNames(string prefix, char** names, uint cNames, int* ids)
        {
            string name = new string(names[0]);
            int i = this.names.FindIndex(n => string.Equals(n, null == prefix ? name : prefix + "_" + name, StringComparison.OrdinalIgnoreCase));
            if (0 > i)
                return Module1.DISP_E_UNKNOWNNAME;
            ids[0] = this.ids[i];
            int hr = Module1.S_OK;
            for (int k = 1; k < cNames; k++)
            {
                // Parameter names are resolved only against the first member with that name, or
                // that property's getter.
                MethodInfo method = members[i][0] as MethodInfo ?? (members[i][0] as PropertyInfo)?.GetMethod;
                string paramName = new string(names[k]);
                ids[k] = null == method ? -1 : Array.FindIndex(method.GetParameters(), p => string.Equals(p.Name, paramName, StringComparison.OrdinalIgnoreCase));
                if (0 > ids[k])
                    hr = Module1.DISP_E_UNKNOWNNAME;
            }
            return hr;
        }

        /// <summary>
        /// The caller frees this block through ReleaseTypeAttr. It describes a dispatch-only type
        /// with seven pointer-sized vtable slots, and adds the dual flag only for AutoDual classes.
        /// </summary>
        private int GetTypeAttr(ComTypes.TYPEATTR** ppTypeAttr)
        {
            ComTypes.TYPEATTR* attr = (ComTypes.TYPEATTR*)Marshal.AllocHGlobal(sizeof(ComTypes.TYPEATTR));
            *attr = default(ComTypes.TYPEATTR);
            attr->guid = type.GUID;
            attr->memidConstructor = Module1.MEMBERID_NIL;
            attr->memidDestructor = Module1.MEMBERID_NIL;
            attr->typekind = ComTypes.TYPEKIND.TKIND_DISPATCH;
            attr->cFuncs = (short)funcs.Count;
            attr->cVars = cVars;
            attr->cbSizeVft = (short)(7 * sizeof(void*));
            attr->wTypeFlags = ComTypes.TYPEFLAGS.TYPEFLAG_FDISPATCHABLE;
            if (ClassInterfaceType.AutoDual == type.GetCustomAttribute<ClassInterfaceAttribute>()?.Value)
                attr->wTypeFlags |= ComTypes.TYPEFLAGS.TYPEFLAG_FDUAL;
            *ppTypeAttr = attr;
            return Module1.S_OK;
        }

        private int GetFuncDesc(uint index, ComTypes.FUNCDESC** ppFuncDesc)
        {
            if (index >= funcs.Count)
                return TYPE_E_ELEMENTNOTFOUND;
            ParameterInfo[] parameters = funcs[(int)index].method.GetParameters();
            // One allocation holds the FUNCDESC followed by its ELEMDESC array, so the single
            // FreeHGlobal in the ReleaseFuncDesc slot frees both.
            ComTypes.FUNCDESC* desc = (ComTypes.FUNCDESC*)Marshal.AllocHGlobal(sizeof(ComTypes.FUNCDESC) + parameters.Length * sizeof(ComTypes.ELEMDESC));
            ComTypes.ELEMDESC* elems = (ComTypes.ELEMDESC*)(desc + 1);
            *desc = default(ComTypes.FUNCDESC);
            desc->memid = funcs[(int)index].memid;
            desc->funckind = ComTypes.FUNCKIND.FUNC_DISPATCH;
            desc->invkind = funcs[(int)index].kind;
            desc->callconv = ComTypes.CALLCONV.CC_STDCALL;
            desc->cParams = (short)parameters.Length;
            desc->lprgelemdescParam = (IntPtr)elems;
            desc->elemdescFunc.tdesc.vt = VarTypeOf(funcs[(int)index].method.ReturnType);
            for (int j = 0; j < parameters.Length; j++)
            {
                elems[j] = default(ComTypes.ELEMDESC);
                elems[j].tdesc.vt = VarTypeOf(parameters[j].ParameterType);
                if (parameters[j].IsOptional)
                    desc->cParamsOpt++;
            }
            *ppFuncDesc = desc;
            return Module1.S_OK;
        }

        private int GetDocumentation(int memid, nint* name, nint* doc, uint* context, nint* helpFile)
        {
            // MEMBERID_NIL asks for the type's own name, and any other unknown memid fails. Only
            // the name is produced, and the other outputs are zeroed when requested.
            int i = ids.IndexOf(memid);
            if (Module1.MEMBERID_NIL != memid && 0 > i)
                return TYPE_E_ELEMENTNOTFOUND;
            if (null != name)
                *name = Marshal.StringToBSTR(Module1.MEMBERID_NIL == memid ? type.Name : names[i]);
            if (null != doc)
                *doc = 0;
            if (null != context)
                *context = 0;
            if (null != helpFile)
                *helpFile = 0;
            return Module1.S_OK;
        }

        /// <summary>
        /// ByRef and array types add their flag to the element's VARTYPE, so int[] becomes
        /// VT_ARRAY|VT_I4. Object and Variant map to VT_VARIANT, and any other type not listed maps
        /// to VT_DISPATCH.
        /// </summary>
        private static short VarTypeOf(Type type)
        {
            if (type.IsByRef)
                return (short)(Constants.VT_BYREF | VarTypeOf(type.GetElementType()));
            if (type.IsArray)
                return (short)(Constants.VT_ARRAY | VarTypeOf(type.GetElementType()));
            if (typeof(void) == type)
                return Constants.VT_VOID;
            switch (Type.GetTypeCode(type))
            {
            case TypeCode.Int16: return Constants.VT_I2;
            case TypeCode.Int32: return Constants.VT_I4;
            case TypeCode.Int64: return Constants.VT_I8;
            case TypeCode.Single: return Constants.VT_R4;
            case TypeCode.Double: return Constants.VT_R8;
            case TypeCode.Decimal: return Constants.VT_DECIMAL;
            case TypeCode.DateTime: return Constants.VT_DATE;
            case TypeCode.String: return Constants.VT_BSTR;
            case TypeCode.Boolean: return Constants.VT_BOOL;
            case TypeCode.Byte: return Constants.VT_UI1;
            default: return typeof(object) == type || typeof(Variant) == type ? (short)Constants.VT_VARIANT : (short)Constants.VT_DISPATCH;
            }
        }
    }
}
