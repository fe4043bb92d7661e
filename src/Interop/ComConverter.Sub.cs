/*
 * Converts values between native COM VARIANTs and the VBA runtime's Variant in both directions,
 * including SAFEARRAYs of any rank. Reading a VARIANT first copies a by-reference value into a
 * local VARIANT and then dispatches on the type tag. Arrays are walked dimension by dimension with
 * one shared index vector, and each element goes back through the single-value conversion. Writing
 * a Variant picks the native type from either the requested VARTYPE or the Variant's own type
 * code. For a by-reference request it fills a caller-supplied temporary VARIANT and points the
 * result at it.
 */
using System;
using System.Runtime.InteropServices;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;
using Windows;

namespace VBAEngine.Interop
{
    public partial class ComConverter
    {
        unsafe static private Variant ConvertValueToVBARuntimeVariant(tagVARIANT* var, VBAObjectManager objMng)
        {
            ushort vt = (ushort)var->vt;
            // By-reference values are copied into a local VARIANT so the same switch can handle
            // them. The copy size follows the base type: 2 bytes for VT_I2 and VT_BOOL, 1 for
            // VT_UI1 and 8 otherwise, written at the value offset.
            if(0 != (vt & Constants.VT_BYREF))
            {
                tagVARIANT value = default(tagVARIANT);
                // VT_BYREF | VT_VARIANT points at a whole VARIANT, which is converted directly
                // instead of copied.
                if((Constants.VT_BYREF | Constants.VT_VARIANT) == vt)
                    return ConvertToVBARuntimeVariant(var->pvarVal, objMng);
                Buffer.MemoryCopy(var->byref, &value.byref, 8, (Constants.VT_I2 == (vt & 0xFF) || Constants.VT_BOOL == (vt & 0xFF)) ? 2 : (Constants.VT_UI1 == (vt & 0xFF) ? 1 : 8));
                // Clearing the flag (for example 0x4003 becomes VT_I4) sends the recursive call
                // down the plain-value path.
                value.vt = (short)(vt & ~Constants.VT_BYREF);
                return ConvertValueToVBARuntimeVariant(&value, objMng);
            }

            switch (vt)
            {
            case Constants.VT_EMPTY:
                return Variant.CreateEmpty();
            case Constants.VT_NULL:
                return Variant.CreateNull();
            case Constants.VT_I2:
                return Variant.FromObject(var->iVal);
            case Constants.VT_I4:
            case Constants.VT_INT:
                return Variant.FromObject(var->lVal);
            case Constants.VT_I8:
                return Variant.FromObject(var->llVal);
            case Constants.VT_R4:
                return Variant.FromObject(var->fltVal);
            case Constants.VT_R8:
                return Variant.FromObject(var->dblVal);
            case Constants.VT_CY:
                // A CY is a 64-bit integer scaled by 10000, so 125000 becomes 12.5.
                return Variant.CreateCurrency(decimal.FromOACurrency(var->cyVal));
            case Constants.VT_DATE:
                return Variant.CreateDate(var->dateVal);
            case Constants.VT_BSTR:
                // A zero BSTR pointer is read as an empty string.
                return Variant.FromObject(0 == var->bstrVal ? string.Empty : Marshal.PtrToStringBSTR((IntPtr)var->bstrVal));
            case Constants.VT_BOOL:
                // Any nonzero VARIANT_BOOL counts as True, not only -1.
                return Variant.FromObject(0 != var->boolVal);
            case Constants.VT_UI1:
                return Variant.FromObject(var->bVal);
            case Constants.VT_ERROR:
                return SCODEToVBAVariant(var->scode);
            case Constants.VT_DECIMAL:
                // A DECIMAL fills all 16 bytes from offset 0 and overlaps vt. Int 0 holds the
                // reserved word, scale and sign; int 1 holds the high 32 bits; ints 2 and 3 hold
                // the low 64 bits. They are reordered into decimal's lo, mid, hi, flags order, and
                // the mask keeps only the sign bit and the scale byte, dropping the bytes shared
                // with vt.
                int* bits = (int*)var;
                return Variant.FromObject(new decimal(new int[] { bits[2], bits[3], bits[1], bits[0] & unchecked((int)0x80FF0000) }));
            case Constants.VT_DISPATCH:
            case Constants.VT_UNKNOWN:
                return MarshalValueToVBARuntimeVariant(var, objMng);
            default:
                // Any other type is left to the framework's own VARIANT marshalling.
                return Variant.FromObject(Marshal.GetObjectForNativeVariant(new IntPtr(var)));
            }
        }

        unsafe static private Variant ConvertArrayToVBARuntimeVariant(tagVARIANT* var, VBAObjectManager objMng)
        {
            // Masking with 0x0FFF removes VT_ARRAY and VT_BYREF, so 0x200C (an array of Variant)
            // yields VT_VARIANT as the element type.
            ushort varValueType = (ushort)(var->vt & 0x0FFF);
            VariantTypeCode elemTypeCode = SafeArrayValueTypeToVariantTypeCode(varValueType);
            // For a reference, byref points at the SAFEARRAY pointer, so it is read through one
            // more level.
            tagSAFEARRAY* safeArray = (tagSAFEARRAY*)(0 != (var->vt & Constants.VT_BYREF) ? *(nint*)var->byref : var->safeArrayPointer);
            if(null == safeArray)
                return CreateVariantArray(null, elemTypeCode);

            int rank = (int)OleAut32.SafeArrayGetDim(safeArray);
            int[] lBounds = new int[rank];
            int[] uBounds = new int[rank];
            for(int i = 0; i < rank; i++)
            {
                fixed(int* lBound = &lBounds[i], uBound = &uBounds[i])
                {
                    // SafeArrayGetLBound and SafeArrayGetUBound number dimensions from 1, hence i
                    // + 1.
                    OleAut32.SafeArrayGetLBound(safeArray, (uint)(i + 1), lBound);
                    OleAut32.SafeArrayGetUBound(safeArray, (uint)(i + 1), uBound);
                }
                // A dimension whose upper bound is below its lower bound, as a zero-length
                // dimension reports, turns the whole result into an empty array.
                if(uBounds[i] < lBounds[i])
                    return CreateEmptyVariantArray(elemTypeCode);
            }
            // Elements are stored as Variant whatever the native element type is; the native type
            // survives only as the declared type code.
            VariantArray va = new VariantArray(VBAArray.CreateInstance(typeof(Variant), lBounds, uBounds), elemTypeCode, 0, true);
            ConvertFromSafeArray(safeArray, varValueType, va, rank, 0, new int[rank], objMng);
            return CreateVariantArray(va.GetEnsuredArrayObject(), elemTypeCode);
        }

        /// <summary>
        /// Visits every index combination depth first. Outer dimensions recurse, and only the last
        /// dimension reads elements, so (1 To 2, 0 To 1) is read as (1,0), (1,1), (2,0), (2,1).
        /// </summary>
        unsafe static private void ConvertFromSafeArray(tagSAFEARRAY* safeArray, ushort varValueType, VariantArray va, int rank, int dim, int[] indices, VBAObjectManager objMng)
        {
            for(indices[dim] = va.GetLowerBound(dim); indices[dim] <= va.GetUpperBound(dim); indices[dim]++)
            {
                if(dim + 1 < rank)
                {
                    ConvertFromSafeArray(safeArray, varValueType, va, rank, dim + 1, indices, objMng);
                    continue;
                }
                tagVARIANT elem = default(tagVARIANT);
                fixed(int* pIndices = indices)
                    OleAut32.SafeArrayGetElement(safeArray, pIndices, Constants.VT_VARIANT == varValueType ? (void*)&elem : &elem.byref);
                if(Constants.VT_VARIANT != varValueType)
                    elem.vt = (short)varValueType;
                va[indices] = ConvertToVBARuntimeVariant(&elem, objMng);
                // The element is the copy made by SafeArrayGetElement, so clearing it frees any
                // string or interface reference it holds.
                OleAut32.VariantClear(&elem);
            }
        }

        /// <summary>
        /// Fills result with a native VARIANT for vbaVariant. With VT_BYREF in varType, the value
        /// goes into byRefTemp and result is made to point at it, so byRefTemp has to outlive any
        /// use of result.
        /// </summary>
        unsafe static private void ConvertToVARIANTSub(tagVARIANT* result, ushort varType, tagVARIANT* byRefTemp, bool* usedByRefTemp, ref Variant vbaVariant, bool reserved1, bool reserved2, bool reserved3)
        {
            ushort baseType = (ushort)(varType & ~Constants.VT_BYREF);
            tagVARIANT* target = 0 != (varType & Constants.VT_BYREF) ? byRefTemp : result;
            // A Variant request, or a base type that maps back to Variant, takes the value's own
            // type code; any base with VT_ARRAY becomes an array.
            VariantTypeCode typeCode = Constants.VT_VARIANT == baseType ? vbaVariant.TypeCode
                : 0 != (baseType & Constants.VT_ARRAY) ? VariantTypeCode.VarTypeCode_Array : SafeArrayValueTypeToVariantTypeCode(baseType);
            if(VariantTypeCode.VarTypeCode_Variant == typeCode)
                typeCode = vbaVariant.TypeCode;

            switch (typeCode)
            {
            case VariantTypeCode.VarTypeCode_Null:
                target->vt = (short)Constants.VT_NULL;
                break;
            case VariantTypeCode.VarTypeCode_Integer:
                ConvertIntegerToVARIANT(target, ref vbaVariant);
                break;
            case VariantTypeCode.VarTypeCode_Long:
                ConvertLongToVARIANT(target, ref vbaVariant);
                break;
            case VariantTypeCode.VarTypeCode_LongLong:
                ConvertLongLongToVARIANT(target, ref vbaVariant);
                break;
            case VariantTypeCode.VarTypeCode_Single:
                ConvertSingleToVARIANT(target, ref vbaVariant);
                break;
            case VariantTypeCode.VarTypeCode_Double:
                ConvertDoubleToVARIANT(target, ref vbaVariant);
                break;
            case VariantTypeCode.VarTypeCode_Currency:
                target->vt = (short)Constants.VT_CY;
                target->cyVal = decimal.ToOACurrency(vbaVariant.DecimalValue());
                break;
            case VariantTypeCode.VarTypeCode_Decimal:
                ConvertDecimalToVARIANT(target, ref vbaVariant);
                break;
            case VariantTypeCode.VarTypeCode_Date:
                ConvertDateToVARIANT(target, ref vbaVariant);
                break;
            case VariantTypeCode.VarTypeCode_String:
            case VariantTypeCode.VarTypeCode_FixedLengthString:
                ConvertStringToVARIANT(target, ref vbaVariant);
                break;
            case VariantTypeCode.VarTypeCode_Boolean:
                ConvertBooleanToVARIANT(target, ref vbaVariant);
                break;
            case VariantTypeCode.VarTypeCode_Byte:
                ConvertByteToVARIANT(target, ref vbaVariant);
                break;
            case VariantTypeCode.VarTypeCode_Error:
                // The parameter-not-found code is written as it is, so the callee sees an omitted
                // argument rather than a converted error.
                if(DispParamNotFound == vbaVariant.ErrorValue())
                {
                    target->vt = (short)Constants.VT_ERROR;
                    target->scode = DispParamNotFound;
                }
                else
                    ConvertErrorToVARIANT(target, ref vbaVariant);
                break;
            case VariantTypeCode.VarTypeCode_Array:
                ConvertArrayToVARIANT(target, ref vbaVariant);
                break;
            case VariantTypeCode.VarTypeCode_Object:
                // Nothing, or a value that yields no VBAComObject, becomes VT_DISPATCH with a null
                // pointer.
                VBAComObject obj = VBAComObject.From(vbaVariant.GetObject());
                target->vt = (short)Constants.VT_DISPATCH;
                target->pdispVal = null == obj ? null : (IDispatch*)obj.getScopedIDispatch();
                // The added reference belongs to the VARIANT and is released when the VARIANT is
                // cleared.
                if(null != target->pdispVal)
                    Marshal.AddRef((IntPtr)target->pdispVal);
                break;
            default:
                // Empty and any unmatched type code produce VT_EMPTY.
                target->vt = (short)Constants.VT_EMPTY;
                break;
            }

            if(0 != (varType & Constants.VT_BYREF))
            {
                // For a Variant request the reference points at the whole temporary VARIANT.
                // Otherwise it points at the temporary's value field and carries its type, for
                // example VT_BYREF | VT_I4.
                result->vt = (short)(Constants.VT_BYREF | (Constants.VT_VARIANT == baseType ? Constants.VT_VARIANT : (ushort)byRefTemp->vt));
                result->byref = Constants.VT_VARIANT == baseType ? (void*)byRefTemp : &byRefTemp->byref;
                *usedByRefTemp = true;
            }
        }

        unsafe static private tagSAFEARRAY* CreateSafeArray(ushort varValueType, tagSAFEARRAYBOUND* bounds, int rank)
        {
            return (tagSAFEARRAY*)OleAut32.SafeArrayCreate(varValueType, (uint)rank, bounds);
        }

        /// <summary>
        /// Writes every element of va into the SAFEARRAY, walking the dimensions the same way as
        /// the read path and converting each element to the VARTYPE that matches the array's
        /// declared type.
        /// </summary>
        unsafe static private void ConvertToSafeArray(tagSAFEARRAY* safeArray, VariantArray va, int rank, int dim, int[] indices)
        {
            ushort varValueType = VariantTypeCodeToSafeArrayValueType(va.DeclaredTypeCode);
            for(indices[dim] = va.GetLowerBound(dim); indices[dim] <= va.GetUpperBound(dim); indices[dim]++)
            {
                if(dim + 1 < rank)
                {
                    ConvertToSafeArray(safeArray, va, rank, dim + 1, indices);
                    continue;
                }
                tagVARIANT elem = default(tagVARIANT);
                Variant v = va[indices];
                ConvertToVARIANT(&elem, varValueType, null, null, ref v);
                fixed(int* pIndices = indices)
                    OleAut32.SafeArrayPutElement(safeArray, pIndices, GetSafeArrayPutElement(va.DeclaredTypeCode, &elem));
                // SafeArrayPutElement stores its own copy, so the temporary is cleared after each
                // put.
                OleAut32.VariantClear(&elem);
            }
        }
    }
}
