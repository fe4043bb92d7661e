/*
 * Checks ComConverter's VARTYPE lookup tables and ComUtil's registry of COM object names and GUID
 * strings.
 */
using VBAEngine.Interop;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;
using Xunit;

namespace VBAEngine.Tests
{
    public class TableTests
    {
        [Fact]
        public void VarTypeTables()
        {
            Assert.Equal(typeof(int), ComConverter.VARTYPEToDelegateType(Constants.VT_I4));
            // Any by-ref type maps to IntPtr.
            Assert.Equal(typeof(System.IntPtr), ComConverter.VARTYPEToDelegateType(Constants.VT_BYREF | Constants.VT_I4));
            Assert.Equal(typeof(COM_VARIANT), ComConverter.VARTYPEToDelegateType(Constants.VT_VARIANT));
            Assert.Equal(VariantTypeCode.VarTypeCode_String, ComConverter.SafeArrayValueTypeToVariantTypeCode(Constants.VT_BSTR));
            // VT_DECIMAL has no direct element code and falls back to Variant.
            Assert.Equal(VariantTypeCode.VarTypeCode_Variant, ComConverter.SafeArrayValueTypeToVariantTypeCode(Constants.VT_DECIMAL));
        }

        [Fact]
        public void ComObjectNamesAndGuidStrings()
        {
            ComUtil.RegistComObjectName(5, "Scripting.Dictionary", "{EE09B103-97E0-11CF-978F-00A02463E06F}");
            // This entry's GUID string is not in braced form, and GetComObjectName returns null
            // for it.
            ComUtil.RegistComObjectName(6, "NoGuid", "Scripting");
            Assert.Equal("Scripting.Dictionary", ComUtil.GetComObjectName(5));
            Assert.Null(ComUtil.GetComObjectName(6));
            Assert.Equal("{00020400-0000-0000-C000-000000000046}", ComUtil.GetGUIDString(2));
            // Index 0 yields no GUID string.
            Assert.Null(ComUtil.GetGUIDString(0));
        }
    }
}
