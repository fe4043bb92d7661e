/*
 * Tests type information read from wrapped objects. TypeInfoOf gets the ITypeInfo through a
 * wrapper's scoped IDispatch. CustomITypeInfo then resolves member names, ids, parameter types and
 * optional counts. It also reports dual interfaces and fields, both for Counter and for an
 * AutoDual class with only a property. A further test checks that the debugger view lists only
 * properties, each with its value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using VBAEngine.Interop;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;
using VBARuntime.Util;
using Xunit;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace VBAEngine.Tests
{
    /// <summary>
    /// AutoDual with a single property and no fields: the dual interface is true and HasField is
    /// false.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class DualWithoutFields
    {
        public double Ratio { get; set; }
    }

    public unsafe class TypeInfoTests
    {
        /// <summary>
        /// Wraps obj, takes its scoped IDispatch and returns the ITypeInfo behind it.
        /// </summary>
        static ITypeInfo* TypeInfoOf(object obj)
        {
            return Module1.GetTypeInfoOfScopedITypeInfo(Module1.GetScopedITypeInfo(VBAComObject.Create(obj).getScopedIDispatch()));
        }

        [Fact]
        public void CustomITypeInfoOfADotNetClass()
        {
            using (CustomITypeInfo typeInfo = new CustomITypeInfo(TypeInfoOf(new Counter())))
            {
                string name = null;
                // DispId 1 names Add; an unknown id such as 99 returns false.
                Assert.True(typeInfo.GetFuncName(ref name, 1));
                Assert.Equal("Add", name);
                Assert.False(typeInfo.GetFuncName(ref name, 99));
                CustomFuncDesc byId = new CustomFuncDesc(), byName = new CustomFuncDesc();
                Assert.True(typeInfo.GetFuncDesc(ref byId, 1));
                Assert.True(typeInfo.GetFuncDescByMemberName(ref byName, "Add"));
                Assert.Equal(new ushort[] { Constants.VT_I4, Constants.VT_I4 }, byName.ParamTypes);
                // Add returns VT_I4 and has one optional parameter, b.
                Assert.Equal((Constants.VT_I4, 1, (int)ComTypes.INVOKEKIND.INVOKE_FUNC), (byName.ReturnType, byName.OptionalParamCount, byName.InvokeKind));
                // Lookup by id and by name reach the same member.
                Assert.Equal(byId.MemberId, byName.MemberId);
                Assert.False(typeInfo.GetFuncDescByMemberName(ref byName, "Nothing"));
                Assert.False(typeInfo.IsDualInterface());
                // Counter's public fields Name and Day make HasField true.
                Assert.True(typeInfo.HasField());
            }
            // Goes through the managed ITypeInfo interface to exercise CreateCustomITypeInfo.
            ComTypes.ITypeInfo managed = (ComTypes.ITypeInfo)Marshal.GetObjectForIUnknown((System.IntPtr)TypeInfoOf(new DualWithoutFields()));
            using (ICustomITypeInfo typeInfo = CustomITypeInfo.CreateCustomITypeInfo(managed, false))
            {
                string name = null;
                Assert.True(typeInfo.IsDualInterface());
                Assert.False(typeInfo.HasField());
                Assert.True(typeInfo.GetFuncName(ref name, 0x60020000));
                Assert.Equal("Ratio", name);
            }
        }

        [Fact]
        public void DebugViewListsPropertiesWithValues()
        {
            VBAComObject obj = VBAComObject.Create(new Counter { Value = 3 });
            Assert.Equal("Counter", obj.Debugger_VBAComObject_Type);
            List<VBAComObject.Member> members = (List<VBAComObject.Member>)new VBAComObject.VBAComObjectDebugView(obj).Members;
            // Only the property Value is listed; the fields and methods are left out.
            VBAComObject.Member value = members.Single();
            Assert.Equal(("Value", "VarTypeCode_Long"), (value.Debugger_Member_Name, value.Debugger_Member_Type));
            Assert.Equal(3, ((Variant)value.Debugger_Member_Value).LongValue());

            VbaModule module = new VbaModule();
            // For a module wrapper, Members returns the module itself.
            Assert.Same(module, new VBAComObject.VBAComObjectDebugView(VBAComObject.Create(module)).Members);
        }
    }
}
