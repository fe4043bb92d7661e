/*
 * Runs the interop layer end to end. It wraps a .NET object and a runtime module as COM dispatch
 * objects and calls their members by name and by DispId. It then round-trips a two-dimensional
 * array through a native VARIANT, enumerates a collection the way For Each does, wires a form
 * event to a module handler, reads member names from type information, and turns a failed late
 * call into a runtime error. ComUtil.Initialize comes before all of these calls, and
 * ComUtil.Uninitialize ends the run.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Interop.JsForms;
using VBAEngine.Interop;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;
using VBARuntime.Runtime;
using Windows;

/// <summary>
/// The DispId values are the member ids used by the early-bound call and by the type-information
/// loop below; id 2 is Deposit.
/// </summary>
public class Account
{
    [DispId(1)] public string Owner { get; set; } = "Ada";
    [DispId(2)] public double Deposit(double amount) { return Balance += amount; }
    [DispId(3)] public double Balance { get; set; }
}

// Plays a compiled VBA module, as the VBA runtime hands one to the library.
public class Module1 : RuntimeModuleBase
{
    public string Greet(Variant name) { return "Hello, " + name.StringValue(); }
    public void UserForm_Click(string button) { Console.WriteLine("UserForm_Click ran with " + button); }
    public override void DisposeDelayInstance() { }
}

public static unsafe class Program
{
    public static void Main()
    {
        ComUtil.Initialize();
        VBAComObject account = VBAComObject.Create(new Account());
        Variant accountVar = Variant.CreateObject(account);
        Variant moduleVar = Variant.CreateObject(VBAComObject.Create(new Module1()));

        Console.WriteLine("LateGet Owner: " + ComUtil.LateGet(accountVar, null, "Owner", null, null, null).StringValue());
        // Early binding skips the name lookup: member id 2 is Deposit, so with Balance starting at
        // 0 this prints 12.5.
        Console.WriteLine("EarlyCall Deposit(12.5): " + ComUtil.EarlyCall(accountVar, null, 2, new[] { Variant.FromObject(12.5) }, null, null, false).DoubleValue());
        Console.WriteLine("LateCall Greet: " + ComUtil.LateCall(moduleVar, null, "Greet", new[] { Variant.FromObject("VBA") }, null, null, false).StringValue());

        // The bounds arrays pair lowers {1, 0} with uppers {2, 1}, giving (1 To 2, 0 To 1);
        // element (i, j) holds i*10+j, so (2, 1) reads back as 21.
        VariantArray array = new VariantArray(VBAArray.CreateInstance(typeof(int), new[] { 1, 0 }, new[] { 2, 1 }), VariantTypeCode.VarTypeCode_Long, 0, false);
        for (int i = 1; i <= 2; i++)
            for (int j = 0; j <= 1; j++)
                array[new[] { i, j }] = Variant.FromObject(i * 10 + j);
        Variant arrayVar = Variant.CreateArray(array);
        tagVARIANT var = default(tagVARIANT);
        // VT_VARIANT carries no VT_BYREF flag, so no temporary slot or used flag is passed.
        ComConverter.ConvertToVARIANT(&var, Constants.VT_VARIANT, null, null, ref arrayVar);
        VariantArray back = ComConverter.ConvertToVBARuntimeVariant(&var, null).ArrayValue();
        Console.WriteLine("Array (1 To 2, 0 To 1) back from VARIANT type 0x{0:X}: ({1} To {2}, {3} To {4}), (2, 1) = {5}", var.vt,
            back.GetLowerBound(0), back.GetUpperBound(0), back.GetLowerBound(1), back.GetUpperBound(1), back[new[] { 2, 1 }].LongValue());
        // The VARIANT holds the SAFEARRAY built by the conversion, so it is cleared once the copy
        // back has been read.
        OleAut32.VariantClear(&var);

        using (var items = ComUtil.GetEnumerator(Variant.CreateObject(VBAComObject.Create(new ArrayList { 1, "two", 3.5 }))))
        {
            while (items.MoveNext())
                Console.WriteLine("For Each item: " + ((Variant)items.Current).StringValue());
        }

        UserForm form = new UserForm("UserForm1");
        ComUtil.CreateFormEventHandler().AdviseUserForm(new Module1(), "UserForm", form, false);
        form.Fire("Click", "OK");

        ITypeInfo* typeInfo;
        ((IDispatch*)account.getScopedIDispatch())->GetTypeInfo(0, 0, &typeInfo);
        using (CustomITypeInfo info = new CustomITypeInfo(typeInfo))
        {
            for (int memid = 1; memid <= 3; memid++)
            {
                string name = null;
                info.GetFuncName(ref name, memid);
                Console.WriteLine("Member " + memid + ": " + name);
            }
        }
        // GetTypeInfo hands out a counted reference, which is released here after the wrapper is
        // disposed.
        Marshal.Release((IntPtr)typeInfo);

        try
        {
            // Account has no Withdraw member, so the call fails and surfaces as a
            // VBARuntimeException rather than an HRESULT.
            ComUtil.LateCall(accountVar, null, "Withdraw", null, null, null, true);
        }
        catch (VBARuntimeException ex)
        {
            Console.WriteLine("Error " + ex.Number + ": " + ex.Message);
        }
        ComUtil.Uninitialize();
    }
}
