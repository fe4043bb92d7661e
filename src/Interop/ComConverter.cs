/*
 * Converts values between the runtime's Variant and native OLE VARIANT structures used in COM
 * calls. ConvertToVBARuntimeVariant reads an incoming VARIANT and branches on the VT_ARRAY flag.
 * SCODEToVBAVariant turns an error code into an Error or Missing value.
 * MarshalValueToVBARuntimeVariant wraps object values in VBAComObject and registers them with the
 * caller's VBAObjectManager. For outgoing values, per-type helpers set the vt tag and the matching
 * union field of a caller-supplied VARIANT, and arrays become SAFEARRAYs whose element VARTYPE
 * comes from the array's declared type code. VARTYPEToDelegateType and GetSafeArrayPutElement map
 * type codes to managed delegate parameter types and to the pointer form that a SAFEARRAY element
 * store expects.
 */
using System;
using System.Runtime.InteropServices;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;
using VBARuntime.Util;

namespace VBAEngine.Interop
{
    public partial class ComConverter
    {
        /// <summary>
        /// SCODE that SCODEToVBAVariant turns into a Missing variant rather than an Error, so an
        /// omitted optional argument reaches VBA as Missing.
        /// </summary>
        private const int DispParamNotFound = -2147352572;
        /// <summary>
        /// Offset between a VBA error number and its SCODE. SCODEToVBAVariant adds it and
        /// ConvertErrorToVARIANT subtracts it, so the two are inverses: error 13 maps to
        /// -2146828275 (13 - 2146828288) and back.
        /// </summary>
        private const int ErrorCodeBase = 2146828288;

        /// <summary>
        /// Private constructor keeps the type from being instantiated from outside.
        /// </summary>
        private ComConverter() { }

        /// <summary>
        /// A null pointer yields Empty rather than failing. Any VARIANT with the VT_ARRAY bit set,
        /// whatever its element type, takes the array path and everything else takes the value
        /// path. objMng is passed on so that object results can be registered.
        /// </summary>
        unsafe static public Variant ConvertToVBARuntimeVariant(tagVARIANT* var, VBAObjectManager objMng)
        {
            if((nint)var == 0)
                return Variant.CreateEmpty();

            if(0 != (var->vt & Constants.VT_ARRAY))
                return ConvertArrayToVBARuntimeVariant(var, objMng);
            else 
                return ConvertValueToVBARuntimeVariant(var, objMng);
        }

        /// <summary>
        /// Forwards to ConvertToVARIANTSub with all three trailing flags false; byRefTemp and
        /// usedByRefTemp are passed through unchanged.
        /// </summary>
        unsafe static public void ConvertToVARIANT(tagVARIANT* result, ushort varType, tagVARIANT* byRefTemp, bool* usedByRefTemp, ref Variant vbaVariant)
        {
            ConvertToVARIANTSub(result, varType, byRefTemp, usedByRefTemp, ref vbaVariant, false, false, false);
        }

        /// <summary>
        /// Any by-reference or array type is passed as a pointer, so both become IntPtr before the
        /// base type is examined. For example, VT_I4|VT_BYREF gives IntPtr while plain VT_I4 gives
        /// Int32.
        /// </summary>
        static public Type VARTYPEToDelegateType(ushort varType)
        {
            if(0 != (varType & (ushort)Constants.VT_BYREF))
                return typeof(IntPtr);

            if(0 != (varType & (ushort)Constants.VT_ARRAY))
                return typeof(IntPtr);

            // The mask keeps the low 12 bits and drops the flag bits in the top nibble, such as
            // VT_VECTOR; VT_ARRAY and VT_BYREF were already handled above.
            var baseVarType = (ushort)(varType & 0x0FFF);
            switch (baseVarType)
            {
            case Constants.VT_I2:
                return typeof(Int16);

            case Constants.VT_I4:
                return typeof(Int32);

            case Constants.VT_R4:
                return typeof(Single);

            case Constants.VT_R8:
                return typeof(Double);

            case Constants.VT_I8:
                return typeof(Int64);

            // An OLE Automation date is stored as a double, so VT_DATE travels as a double.
            case Constants.VT_DATE:
                return typeof(double);

            // VT_CY is a 64-bit integer scaled by 10,000, so currency travels as Int64; for
            // example, 1.5 is passed as 15000.
            case Constants.VT_CY:
                return typeof(Int64);

            // BSTR, IDispatch and IUnknown values are pointers and travel as raw IntPtr.
            case Constants.VT_BSTR:
                return typeof(IntPtr);

            case Constants.VT_DISPATCH:
                return typeof(IntPtr);

            case Constants.VT_ERROR:
                return typeof(Int32);

            case Constants.VT_BOOL:
                return typeof(Boolean);

            // A VT_VARIANT parameter is passed as the whole COM_VARIANT struct.
            case Constants.VT_VARIANT:
                return typeof(COM_VARIANT);

            case Constants.VT_UNKNOWN:
                return typeof(IntPtr);

            case Constants.VT_VOID:
                return typeof(IntPtr);

            case Constants.VT_I1:
                return typeof(SByte);

            case Constants.VT_UI1:
                return typeof(Byte);

            case Constants.VT_UI2:
                return typeof(UInt16);

            case Constants.VT_UI4:
                return typeof(UInt32);

            case Constants.VT_UI8:
                return typeof(UInt64);

            case Constants.VT_INT:
                return typeof(Int32);

            case Constants.VT_UINT:
                return typeof(UInt32);

            case Constants.VT_HRESULT:
                return typeof(Int32);

            case Constants.VT_INT_PTR:
                return typeof(Int32);

            case Constants.VT_UINT_PTR:
                return typeof(UInt32);

            default:
                return typeof(IntPtr);    // Unsupported VARIANT types.
            }
        }

        /// <summary>
        /// DispParamNotFound becomes Missing. Zero becomes Error 0. Any other code has
        /// ErrorCodeBase added, so -2146828275 becomes Error 13.
        /// </summary>
        unsafe static private Variant SCODEToVBAVariant(int scode)
        {
            int errcode;

            if(DispParamNotFound == scode)
                return Variant.CreateMissing();

            errcode = 0;
            if(0 != scode)
                errcode = scode + ErrorCodeBase;
            return Variant.CreateError(errcode);
        }

        /// <summary>
        /// A plain VT_DISPATCH with a non-null pointer is wrapped straight from the raw pointer by
        /// VBAComObject.CreateCache. Any other VARIANT, including VT_DISPATCH|VT_BYREF and a null
        /// dispatch, is first marshaled to a managed object and then offered to
        /// VBAComObject.Create.
        /// </summary>
        unsafe static private Variant MarshalValueToVBARuntimeVariant(tagVARIANT* var, VBAObjectManager objMng)
        {
            VBAComObject comAdapter = null;
            object comObj = null;
            Variant v;
            bool fromCache = false;

            if(null != var && Constants.VT_DISPATCH == var->vt)
            {
                IDispatch* objId;

                objId = var->pdispVal;
                if(null != objId)
                {
                    comAdapter = VBAComObject.CreateCache(objId);
                    fromCache = true;
                }
            }
            if(!fromCache)
            {
                comObj = Marshal.GetObjectForNativeVariant((IntPtr)var);
                comAdapter = VBAComObject.Create(comObj);
            }
            // When a wrapper exists, it is tied to the owner module's project when both are
            // present and is added to objMng. If objMng is null, the wrapper is returned
            // unregistered.
            if(null != comAdapter)
            {
                if(null != objMng)
                {
                    if(null != objMng.GetOwnerModule() && null != objMng.GetOwnerModule().GetProject())
                        comAdapter.SetRuntimeProject(objMng.GetOwnerModule().GetProject());
                    objMng.Add(comAdapter);
                }

                v = default(Variant);
                Variant.InitObject(comAdapter, ref v);

                return v;
            }
            else
            {
                // Create returned null, so the marshaled managed value is returned as a plain
                // Variant and is not registered with objMng.
                return Variant.FromObject(comObj);
            }
        }

        /// <summary>
        /// VT_ERROR, VT_DECIMAL, VT_I1, VT_UNKNOWN and any other unlisted element type fall back to
        /// the Variant type code.
        /// </summary>
        unsafe static public VariantTypeCode SafeArrayValueTypeToVariantTypeCode(ushort varValueType)
        {
            switch (varValueType)
            {
            case Constants.VT_VARIANT:
                return VariantTypeCode.VarTypeCode_Variant;

            case Constants.VT_I2:
                return VariantTypeCode.VarTypeCode_Integer;

            case Constants.VT_I4:
                return VariantTypeCode.VarTypeCode_Long;

            case Constants.VT_R4:
                return VariantTypeCode.VarTypeCode_Single;

            case Constants.VT_R8:
                return VariantTypeCode.VarTypeCode_Double;

            case Constants.VT_I8:
                return VariantTypeCode.VarTypeCode_LongLong;

            case Constants.VT_CY:
                return VariantTypeCode.VarTypeCode_Currency;

            case Constants.VT_DATE:
                return VariantTypeCode.VarTypeCode_Date;

            case Constants.VT_BSTR:
                return VariantTypeCode.VarTypeCode_String;

            case Constants.VT_DISPATCH:
                return VariantTypeCode.VarTypeCode_Object;

            case Constants.VT_BOOL:
                return VariantTypeCode.VarTypeCode_Boolean;

            case Constants.VT_UI1:
                return VariantTypeCode.VarTypeCode_Byte;

            default:
                return VariantTypeCode.VarTypeCode_Variant;
            }
        }

        /// <summary>
        /// Builds a one-element array with bounds 0 To 0 of Variant slots tagged with elemTypeCode;
        /// the storage is typed Variant whatever elemTypeCode is.
        /// </summary>
        static private Variant CreateEmptyVariantArray(VariantTypeCode elemTypeCode)
        {
            VBAArray vbaArray;
            int[] lBounds = new int[] { 0 };
            int[] uBounds = new int[] { 0 };

            vbaArray = VBAArray.CreateInstance(typeof(Variant), lBounds, uBounds);

            return Variant.CreateArray(new VariantArray(vbaArray, elemTypeCode, 0, true));
        }

        /// <summary>
        /// Wraps an existing VBAArray with the same trailing VariantArray arguments that
        /// CreateEmptyVariantArray uses.
        /// </summary>
        static private Variant CreateVariantArray(VBAArray vbaArray, VariantTypeCode elemTypeCode)
        {
            return Variant.CreateArray(new VariantArray(vbaArray, elemTypeCode, 0, true));
        }

        /// <summary>
        /// Starts from -1, with all 16 bits set, and complements it to 0 for False, so True is
        /// stored as -1 and never as 1.
        /// </summary>
        unsafe static private void ConvertBooleanToVARIANT(tagVARIANT* result, ref Variant vbaVariant)
        {
            Int16 var;
            int val;

            result->vt = (Int16)Constants.VT_BOOL;
            val = -1;
            if(false == vbaVariant.BooleanValue())
                val = ~val;
            var = (Int16)val;
            result->boolVal = var;
        }

        unsafe static private void ConvertByteToVARIANT(tagVARIANT* result, ref Variant vbaVariant)
        {
            result->vt = (short)Constants.VT_UI1;
            result->bVal = vbaVariant.ByteValue();
        }

        unsafe static private void ConvertIntegerToVARIANT(tagVARIANT* result, ref Variant vbaVariant)
        {
            result->vt = (short)Constants.VT_I2;
            result->iVal = vbaVariant.IntegerValue();
        }

        unsafe static private void ConvertLongToVARIANT(tagVARIANT* result, ref Variant vbaVariant)
        {
            result->vt = (short)Constants.VT_I4;
            result->lVal = vbaVariant.LongValue();
        }

        unsafe static private void ConvertLongLongToVARIANT(tagVARIANT* result, ref Variant vbaVariant)
        {
            result->vt = (short)Constants.VT_I8;
            result->llVal = vbaVariant.LongLongValue();
        }

        unsafe static private void ConvertSingleToVARIANT(tagVARIANT* result, ref Variant vbaVariant)
        {
            result->vt = (short)Constants.VT_R4;
            result->fltVal = vbaVariant.SingleValue();
        }

        unsafe static private void ConvertDoubleToVARIANT(tagVARIANT* result, ref Variant vbaVariant)
        {
            result->vt = (short)Constants.VT_R8;
            result->dblVal = vbaVariant.DoubleValue();
        }

        unsafe static private void ConvertDecimalToVARIANT(tagVARIANT* result, ref Variant vbaVariant)
        {
            // GetBits returns lo, mid, hi and flags. They are laid out as a DECIMAL: first the
            // flags word (scale in bits 16-23, sign in bit 31), then Hi32, then the 64-bit Lo64 as
            // lo followed by mid. vt is written last because the DECIMAL's first 16 bits share
            // storage with vt and the mp[3] write would overwrite it.
            int[] mp = decimal.GetBits(vbaVariant.DecimalValue());
            ((int*)result)[0] = mp[3]; ((int*)result)[1] = mp[2]; ((int*)result)[2] = mp[0]; ((int*)result)[3] = mp[1]; result->vt = (short)Constants.VT_DECIMAL;
        }

        unsafe static private void ConvertDateToVARIANT(tagVARIANT* result, ref Variant vbaVariant)
        {
            result->vt = (short)Constants.VT_DATE;
            // The date is stored as its OLE date double in dblVal.
            result->dblVal = vbaVariant.DateValue();
        }

        /// <summary>
        /// A null string becomes VT_BSTR with a null BSTR, which COM reads as an empty string. A
        /// non-null string gets a newly allocated BSTR, which belongs to result and must be freed
        /// by whoever clears it.
        /// </summary>
        unsafe static private void ConvertStringToVARIANT(tagVARIANT* result, ref Variant vbaVariant)
        {
            string str;

            str = vbaVariant.StringValue();
            if(null == str)
            {
                result->vt = (short)Constants.VT_BSTR;
                result->bstrVal = 0;

                return;
            }
            else
            {
                result->vt = (short)Constants.VT_BSTR;
                result->bstrVal = Marshal.StringToBSTR(str);
            }
        }

        /// <summary>
        /// Maps the declared type code to the element VARTYPE with the same table as
        /// VariantTypeCodeToSafeArrayValueType, so the two must change together. Both string kinds
        /// become BSTR, and unlisted codes become VT_VARIANT.
        /// </summary>
        unsafe static private void ConvertArrayToVARIANT(tagVARIANT* result, ref Variant vbaVariant)
        {
            VariantArray va;
            ushort varValueType;
            int i, rank;
            tagSAFEARRAYBOUND* bounds;
            tagSAFEARRAY* safeArray;
            int[] indices;

            va = vbaVariant.ArrayValue();
            switch (va.DeclaredTypeCode)
            {
            case VariantTypeCode.VarTypeCode_Boolean:
                varValueType = (ushort)Constants.VT_BOOL;
                break;
            case VariantTypeCode.VarTypeCode_Byte:
                varValueType = (ushort)Constants.VT_UI1;
                break;
            case VariantTypeCode.VarTypeCode_Currency:
                varValueType = (ushort)Constants.VT_CY;
                break;
            case VariantTypeCode.VarTypeCode_Integer:
                varValueType = (ushort)Constants.VT_I2;
                break;
            case VariantTypeCode.VarTypeCode_Long:
                varValueType = (ushort)Constants.VT_I4;
                break;
            case VariantTypeCode.VarTypeCode_LongLong:
                varValueType = (ushort)Constants.VT_I8;
                break;
            case VariantTypeCode.VarTypeCode_Single:
                varValueType = (ushort)Constants.VT_R4;
                break;
            case VariantTypeCode.VarTypeCode_Double:
                varValueType = (ushort)Constants.VT_R8;
                break;
            case VariantTypeCode.VarTypeCode_Date:
                varValueType = (ushort)Constants.VT_DATE;
                break;
            case VariantTypeCode.VarTypeCode_Object:
                varValueType = (ushort)Constants.VT_DISPATCH;
                break;
            case VariantTypeCode.VarTypeCode_String:
            case VariantTypeCode.VarTypeCode_FixedLengthString:
                varValueType = (ushort)Constants.VT_BSTR;
                break;
            default:
                varValueType = (ushort)Constants.VT_VARIANT;
                break;
            }

            // An array without a backing array object becomes a VT_ARRAY VARIANT of the same
            // element type with a null SAFEARRAY pointer.
            if(false == va.HasArrayObject())
            {
                result->vt = (short)(varValueType | Constants.VT_ARRAY);
                result->safeArrayPointer = 0;
            }
            else
            {
                rank = va.Rank;
                // Native buffer holding one bound per dimension; the finally block frees it
                // whether or not the SAFEARRAY is built.
                bounds = (tagSAFEARRAYBOUND*)Module1.malloc((uint)(sizeof(tagSAFEARRAYBOUND) * rank));
                try {

                    for(i = 0; i < rank; i++)
                    {
                        int lBound;

                        lBound = va.GetLowerBound(i);
                        bounds[i].lLbound = lBound;
                        // cElements is the inclusive element count: bounds 1 To 5 give lLbound 1
                        // and cElements 5, and 0 To 0 gives 1.
                        bounds[i].cElements = va.GetUpperBound(i) - lBound + 1;
                    }

                    va.GetEnsuredArrayObject();

                    // result is written only after the SAFEARRAY is created and filled, so if
                    // either step throws, result's vt is left as it was.
                    safeArray = CreateSafeArray(varValueType, bounds, rank);
                    indices = new int[rank];
                    ConvertToSafeArray(safeArray, va, rank, 0, indices);

                    result->vt = (short)(varValueType | Constants.VT_ARRAY);
                    result->safeArrayPointer = (nint)safeArray;
                }
                finally {
                    Module1.free(bounds);
                }
            }
        }

        /// <summary>
        /// A positive error number is turned back into its SCODE, so 13 gives -2146828275. Zero or
        /// a negative number gives scode 0.
        /// </summary>
        unsafe static private void ConvertErrorToVARIANT(tagVARIANT* result, ref Variant vbaVariant)
        {
            int memOffset;
            int errcode;

            errcode = vbaVariant.ErrorValue();

            memOffset = 0;
            if(errcode > 0)
                memOffset = errcode - ErrorCodeBase;
            result->vt = (short)Constants.VT_ERROR;
            result->scode = memOffset;
        }

        unsafe static private ushort VariantTypeCodeToSafeArrayValueType(VariantTypeCode vbaVariantArrayElementTypeCode)
        {
            switch (vbaVariantArrayElementTypeCode)
            {
            case VariantTypeCode.VarTypeCode_Boolean:
                return (ushort)Constants.VT_BOOL;

            case VariantTypeCode.VarTypeCode_Byte:
                return (ushort)Constants.VT_UI1;

            case VariantTypeCode.VarTypeCode_Currency:
                return (ushort)Constants.VT_CY;

            case VariantTypeCode.VarTypeCode_Integer:
                return (ushort)Constants.VT_I2;

            case VariantTypeCode.VarTypeCode_Long:
                return (ushort)Constants.VT_I4;

            case VariantTypeCode.VarTypeCode_LongLong:
                return (ushort)Constants.VT_I8;

            case VariantTypeCode.VarTypeCode_Single:
                return (ushort)Constants.VT_R4;

            case VariantTypeCode.VarTypeCode_Double:
                return (ushort)Constants.VT_R8;

            case VariantTypeCode.VarTypeCode_Date:
                return (ushort)Constants.VT_DATE;

            case VariantTypeCode.VarTypeCode_Object:
                return (ushort)Constants.VT_DISPATCH;

            case VariantTypeCode.VarTypeCode_String:
            case VariantTypeCode.VarTypeCode_FixedLengthString:
                return (ushort)Constants.VT_BSTR;

            default:
                return (ushort)Constants.VT_VARIANT;
            }
        }

        /// <summary>
        /// Returns the pv form that SafeArrayPutElement expects. For value types this is the
        /// address of the matching union field. For strings and objects it is the stored pointer
        /// itself, because a BSTR or interface element is passed directly; Object reads bstrVal,
        /// which shares union storage with pdispVal. Any other code returns the VARIANT itself,
        /// which suits VT_VARIANT arrays.
        /// </summary>
        unsafe static private void* GetSafeArrayPutElement(VariantTypeCode elemTypeCode, tagVARIANT* elemData)
        {
            switch (elemTypeCode)
            {
            case VariantTypeCode.VarTypeCode_Boolean:
                return &elemData->boolVal;

            case VariantTypeCode.VarTypeCode_Byte:
                return &elemData->bVal;

            case VariantTypeCode.VarTypeCode_Currency:
                return &elemData->cyVal;

            case VariantTypeCode.VarTypeCode_Double:
                return &elemData->dblVal;

            case VariantTypeCode.VarTypeCode_Single:
                return &elemData->fltVal;

            case VariantTypeCode.VarTypeCode_Integer:
                return &elemData->iVal;

            case VariantTypeCode.VarTypeCode_Long:
                return &elemData->lVal;

            case VariantTypeCode.VarTypeCode_LongLong:
                return &elemData->llVal;

            case VariantTypeCode.VarTypeCode_Date:
                return &elemData->dateVal;

            case VariantTypeCode.VarTypeCode_String:
            case VariantTypeCode.VarTypeCode_FixedLengthString:
            case VariantTypeCode.VarTypeCode_Object:
                return (void*)elemData->bstrVal;

            default:
                return elemData;
            }
        }
    }
}
