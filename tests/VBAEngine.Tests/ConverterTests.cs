/*
 * Round-trips VBA runtime Variants through ComConverter into a native tagVARIANT and back. It
 * checks the vt chosen on the way out and the value and tag on the way back, for scalars, error
 * codes, typed and by-reference targets, and arrays with non-zero bounds.
 */
using System;
using VBAEngine.Interop;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;
using Windows;
using Xunit;

namespace VBAEngine.Tests
{
    public unsafe class ConverterTests
    {
        /// <summary>
        /// With the default VT_VARIANT target the value picks its own vt; the native copy is
        /// cleared only after converting back, which frees any BSTR or SAFEARRAY it owns.
        /// </summary>
        static Variant RoundTrip(Variant v, int vt, ushort varType = Constants.VT_VARIANT)
        {
            tagVARIANT var = default(tagVARIANT);
            ComConverter.ConvertToVARIANT(&var, varType, null, null, ref v);
            Assert.Equal(vt, var.vt);
            Variant back = ComConverter.ConvertToVBARuntimeVariant(&var, null);
            OleAut32.VariantClear(&var);
            return back;
        }

        [Fact]
        public void ScalarsBothWays()
        {
            var date = new DateTime(2026, 12, 10, 8, 30, 0);
            Assert.Equal((short)-2, RoundTrip(Variant.FromObject((short)-2), Constants.VT_I2).IntegerValue());
            Assert.Equal(70000, RoundTrip(Variant.FromObject(70000), Constants.VT_I4).LongValue());
            Assert.Equal(1L << 40, RoundTrip(Variant.FromObject(1L << 40), Constants.VT_I8).LongLongValue());
            Assert.Equal((byte)200, RoundTrip(Variant.FromObject((byte)200), Constants.VT_UI1).ByteValue());
            Assert.Equal(1.5f, RoundTrip(Variant.FromObject(1.5f), Constants.VT_R4).SingleValue());
            Assert.Equal(2.25, RoundTrip(Variant.FromObject(2.25), Constants.VT_R8).DoubleValue());
            Assert.True(RoundTrip(Variant.FromObject(true), Constants.VT_BOOL).BooleanValue());
            Assert.False(RoundTrip(Variant.FromObject(false), Constants.VT_BOOL).BooleanValue());
            Assert.Equal("héllo", RoundTrip(Variant.FromObject("héllo"), Constants.VT_BSTR).StringValue());
            Assert.Equal(date.ToOADate(), RoundTrip(Variant.FromObject(date), Constants.VT_DATE).DateValue());
            // A COM currency keeps four decimal places, so 12.3456 survives exactly, and the tag
            // comes back as Currency rather than Decimal.
            Variant cy = RoundTrip(Variant.CreateCurrency(12.3456m), Constants.VT_CY);
            Assert.Equal(VariantTypeCode.VarTypeCode_Currency, cy.TypeCode);
            Assert.Equal(12.3456m, cy.DecimalValue());
            // The mantissa here is the largest 96-bit value with a scale of 15, so the sign, every
            // mantissa bit and the scale must all survive.
            Assert.Equal(-79228162514264.337593543950335m, RoundTrip(Variant.FromObject(-79228162514264.337593543950335m), Constants.VT_DECIMAL).DecimalValue());
            Assert.Equal(VariantTypeCode.VarTypeCode_Empty, RoundTrip(Variant.CreateEmpty(), Constants.VT_EMPTY).TypeCode);
            Assert.Equal(VariantTypeCode.VarTypeCode_Null, RoundTrip(Variant.CreateNull(), Constants.VT_NULL).TypeCode);
        }

        [Fact]
        public void ErrorAndMissing()
        {
            Variant missing = RoundTrip(Variant.CreateMissing(), Constants.VT_ERROR);
            Assert.Equal(Variant.CreateMissing().ErrorValue(), missing.ErrorValue());
            tagVARIANT var = default(tagVARIANT);
            Variant error = Variant.CreateError(13);
            ComConverter.ConvertToVARIANT(&var, Constants.VT_VARIANT, null, null, ref error);
            // A plain error number travels as 0x800A0000 plus the number: 13 becomes -2146828275,
            // that is 0x800A000D, and converting back strips it to 13, while the missing code
            // above comes back unchanged.
            Assert.Equal(13 - 2146828288, var.scode);
            Variant back = ComConverter.ConvertToVBARuntimeVariant(&var, null);
            Assert.Equal(VariantTypeCode.VarTypeCode_Error, back.TypeCode);
            Assert.Equal(13, back.ErrorValue());
        }

        [Fact]
        public void TypedAndByRefTargets()
        {
            // A typed VT_I4 target widens the Integer 7, and the value returns tagged Long instead
            // of Integer.
            Assert.Equal(VariantTypeCode.VarTypeCode_Long, RoundTrip(Variant.FromObject((short)7), Constants.VT_I4, Constants.VT_I4).TypeCode);
            tagVARIANT var = default(tagVARIANT), temp = default(tagVARIANT);
            bool used = false;
            Variant v = Variant.FromObject(42);
            // For a by-reference target the converter takes the supplied temp storage, as used
            // shows, and var.byref points at an int holding 42.
            ComConverter.ConvertToVARIANT(&var, Constants.VT_BYREF | Constants.VT_I4, &temp, &used, ref v);
            Assert.True(used);
            Assert.Equal(Constants.VT_BYREF | Constants.VT_I4, var.vt);
            Assert.Equal(42, *(int*)var.byref);
            Assert.Equal(42, ComConverter.ConvertToVBARuntimeVariant(&var, null).LongValue());
        }

        [Fact]
        public void ArraysKeepRankBoundsAndValues()
        {
            // VBAArray.CreateInstance takes lower then upper bounds, so this array spans 1..2 by
            // 0..2, six elements each set to i*10+j; element (2,1) holds 21.
            VariantArray longs = new VariantArray(VBAArray.CreateInstance(typeof(int), new[] { 1, 0 }, new[] { 2, 2 }), VariantTypeCode.VarTypeCode_Long, 0, false);
            for (int i = 1; i <= 2; i++)
                for (int j = 0; j <= 2; j++)
                    longs[new[] { i, j }] = Variant.FromObject(i * 10 + j);
            VariantArray back = RoundTrip(Variant.CreateArray(longs), Constants.VT_ARRAY | Constants.VT_I4).ArrayValue();
            Assert.Equal(VariantTypeCode.VarTypeCode_Long, back.DeclaredTypeCode);
            Assert.Equal(new[] { 1, 2, 0, 2 }, new[] { back.GetLowerBound(0), back.GetUpperBound(0), back.GetLowerBound(1), back.GetUpperBound(1) });
            Assert.Equal(21, back[new[] { 2, 1 }].LongValue());

            // Bounds 5..7, with index 7 never assigned, so it comes back Empty.
            VariantArray variants = new VariantArray(VBAArray.CreateInstance(typeof(Variant), new[] { 5 }, new[] { 7 }), VariantTypeCode.VarTypeCode_Variant, 0, true);
            variants[new[] { 5 }] = Variant.FromObject("a");
            variants[new[] { 6 }] = Variant.FromObject(1.5);
            back = RoundTrip(Variant.CreateArray(variants), Constants.VT_ARRAY | Constants.VT_VARIANT).ArrayValue();
            Assert.Equal("a", back[new[] { 5 }].StringValue());
            Assert.Equal(1.5, back[new[] { 6 }].DoubleValue());
            Assert.Equal(VariantTypeCode.VarTypeCode_Empty, back[new[] { 7 }].TypeCode);

            // An array variant without an array object still converts with vt VT_ARRAY|VT_BSTR and
            // comes back without one.
            Assert.False(RoundTrip(Variant.CreateArray(new VariantArray(null, VariantTypeCode.VarTypeCode_String, 0, true)), Constants.VT_ARRAY | Constants.VT_BSTR).ArrayValue().HasArrayObject());
        }
    }
}
