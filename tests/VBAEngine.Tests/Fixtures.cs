/*
 * Test fixtures for the COM interop layer. Counter is a plain .NET object. It has a default
 * member, explicit DispIds, an optional parameter, a ref parameter and a method that throws a
 * COMException. VbaModule derives from RuntimeModuleBase and appends to Log. Com wraps objects as
 * VBAComObject variants and sends a Variant through a native VARIANT and back. Test
 * parallelization is disabled, so tests that change static ComUtil state never run concurrently.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using VBAEngine.Interop;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;
using VBARuntime.Runtime;
using Windows;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VBAEngine.Tests
{
    /// <summary>
    /// Value is the default member, so DispId 0 reaches it in the early-bound tests.
    /// </summary>
    [DefaultMember("Value")]
    public class Counter
    {
        public string Name = "counter";
        public System.DayOfWeek Day;
        public int Value { get; set; }
        /// <summary>
        /// Adds a + b to Value and returns the new total; b defaults to 1.
        /// </summary>
        [DispId(1)] public int Add(int a, int b = 1) { return Value += a + b; }
        /// <summary>
        /// Doubles x in place; the by-ref test expects 21 to come back as 42.
        /// </summary>
        [DispId(2)] public void Twice(ref int x) { x *= 2; }
        /// <summary>
        /// The failure tests expect this HRESULT to surface as VBA error 61 with the message "Disk
        /// full".
        /// </summary>
        [DispId(3)] public void Fail() { throw new COMException("Disk full", unchecked((int)0x800A003D)); }
    }

    // Plays a compiled VBA module: the runtime hands such modules to the library.
    public class VbaModule : RuntimeModuleBase
    {
        public readonly List<string> Log = new List<string>();
        public string Greet(Variant name) { return "Hello " + name.StringValue(); }
        public void RaiseError(int number) { throw VBARuntimeException.CreateException(number); }
        public void UserForm_Click() { Log.Add("UserForm_Click"); }
        public void CommandButton1_Click(int x) { Log.Add("CommandButton1_Click " + x); }
        public void Btn_Change() { Log.Add("Btn_Change"); }
        public void Src_Changed(int x) { Log.Add("Src_Changed " + x); }
        public override void DisposeDelayInstance() { }
    }

    static unsafe class Com
    {
        /// <summary>
        /// Converts to a native VARIANT typed VT_VARIANT, then back into a Variant, optionally
        /// through objMng so wrappers can be reused.
        /// </summary>
        public static Variant RoundTrip(Variant v, VBAObjectManager objMng = null)
        {
            tagVARIANT var = default(tagVARIANT);
            ComConverter.ConvertToVARIANT(&var, Constants.VT_VARIANT, null, null, ref v);
            Variant back = ComConverter.ConvertToVBARuntimeVariant(&var, objMng);
            // Frees the native copy only after ConvertToVBARuntimeVariant has finished reading it.
            OleAut32.VariantClear(&var);
            return back;
        }

        public static Variant Wrap(object obj)
        {
            return Variant.CreateObject(VBAComObject.Create(obj));
        }
    }
}
