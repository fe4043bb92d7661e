/*
 * Tests invocation of wrapped objects through ComUtil. Early-bound calls go by DispId and
 * late-bound calls go by member name. They cover optional, named and by-ref arguments, default
 * members, and how .NET and VBA errors surface as VBARuntimeException numbers.
 */
using VBAEngine.Interop;
using VBARuntime.Model;
using VBARuntime.Runtime;
using Xunit;

namespace VBAEngine.Tests
{
    public class InvokeTests
    {
        /// <summary>
        /// Wraps each argument with Variant.FromObject.
        /// </summary>
        static Variant[] Args(params object[] values)
        {
            return System.Array.ConvertAll(values, Variant.FromObject);
        }

        [Fact]
        public void EarlyBoundGetLetCallAndByRef()
        {
            Counter counter = new Counter();
            Variant obj = Com.Wrap(counter);
            // DispId 0 is the default member, so this sets Value to 4.
            ComUtil.EarlyLet(obj, null, 0, Args(4), null, null);
            Assert.Equal(4, ComUtil.EarlyGet(obj, null, 0, null, null, null).LongValue());
            // Value 4 plus 3 plus 2 gives 9.
            Assert.Equal(9, ComUtil.EarlyCall(obj, null, 1, Args(3, 2), null, null, false).LongValue());
            // With b omitted it defaults to 1: 9 + 0 + 1 = 10.
            Assert.Equal(10, ComUtil.EarlyCall(obj, null, 1, Args(0), null, null, false).LongValue());

            Variant[] byRef = Args(21);
            // The bool array marks argument 0 as by-ref, so the doubled value is written back into
            // byRef[0].
            ComUtil.EarlyCall(obj, null, 2, byRef, null, new[] { true }, true);
            Assert.Equal(42, byRef[0].LongValue());
        }

        [Fact]
        public void LateBoundCallsAndDefaultMember()
        {
            Counter counter = new Counter();
            Variant obj = Com.Wrap(counter);
            // The lowercase "add" still resolves, and "b" names the second argument; Value starts
            // at 0, so 0 + 5 + 2 = 7.
            Assert.Equal(7, ComUtil.LateCall(obj, null, "add", Args(5, 2), new[] { "b" }, null, false).LongValue());
            Assert.Equal("counter", ComUtil.LateGet(obj, null, "Name", null, null, null).StringValue());
            // Assigning the number 3 to the enum field Day produces Wednesday.
            ComUtil.LateLet(obj, null, "Day", Args(3), null, null);
            Assert.Equal(System.DayOfWeek.Wednesday, counter.Day);
            Assert.Equal(3, ComUtil.LateGet(obj, null, "Day", null, null, null).LongValue());
            Assert.Equal("Hello VBA", ComUtil.LateCall(Com.Wrap(new VbaModule()), null, "Greet", Args("VBA"), null, null, false).StringValue());

            VBAComObject comObj = (VBAComObject)obj.GetObject();
            TemporaryVariant value = null;
            // Sets the wrapper's default member, which GetDefaultMember then returns.
            comObj.SetDefaultMember(Variant.FromObject(12));
            Assert.True(comObj.GetDefaultMember(ref value, true));
            Assert.Equal(12, value.Value.LongValue());

            VBAComObject module = VBAComObject.Create(new VbaModule());
            // VbaModule has no default member: GetDefaultMember returns false when the last
            // argument is false, and raises error 438 when it is true.
            Assert.False(module.GetDefaultMember(ref value, false));
            Assert.Equal(438, Assert.Throws<VBARuntimeException>(() => module.GetDefaultMember(ref value, true)).Number);
            Assert.Equal(438, Assert.Throws<VBARuntimeException>(() => ComUtil.LateCall(obj, null, "Missing", null, null, null, false)).Number);
        }

        [Fact]
        public void ErrorsBecomeVBAErrors()
        {
            // DispId 3 is Fail, whose COMException becomes a VBA error that keeps its message.
            VBARuntimeException ex = Assert.Throws<VBARuntimeException>(() => ComUtil.EarlyCall(Com.Wrap(new Counter()), null, 3, null, null, null, true));
            Assert.Equal(61, ex.Number);
            Assert.Equal("Disk full", ex.Message);

            VBAComObject module = VBAComObject.Create(new VbaModule());
            Variant obj = Variant.CreateObject(module);
            Assert.Equal(11, Assert.Throws<VBARuntimeException>(() => ComUtil.LateCall(obj, null, "RaiseError", Args(11), null, null, true)).Number);
            // After StopInvoke, any further call on the module throws.
            module.StopInvoke();
            Assert.Throws<VBARuntimeException>(() => ComUtil.LateCall(obj, null, "Greet", Args("x"), null, null, false));
        }

        [Fact]
        public void ErrObjectReadsThroughCOM()
        {
            // ErrObject's Number and Description are readable by name.
            Variant err = Com.Wrap(new ErrObject { Number = 5, Description = "Invalid procedure call" });
            Assert.Equal(5, ComUtil.LateGet(err, null, "Number", null, null, null).LongValue());
            Assert.Equal("Invalid procedure call", ComUtil.LateGet(err, null, "Description", null, null, null).StringValue());
        }
    }
}
