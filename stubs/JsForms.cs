// Stand-in for JsForms, the forms library (its interop assembly Interop.JsForms), which is not here:
// a plain form and control that hold event requesters (__RegistEventRequester) and connection point sinks
// (IConnectionPointContainer / IConnectionPoint for IDispatch), and whose Fire(eventName, args) calls
// each one's IDispatch: GetIDsOfNames for the event name, then Invoke with VARIANT arguments.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Windows;
using DISPPARAMS = System.Runtime.InteropServices.ComTypes.DISPPARAMS;

namespace Interop.JsForms
{
    public interface IFormControl
    {
        string Name { get; }
        uint __RegistEventRequester(object requester);
        void __UnregistEventRequester(uint cookie);
    }

    public unsafe class FormControl : IFormControl, IConnectionPointContainer, IConnectionPoint
    {
        static Guid IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");
        const int E_NOTIMPL = unchecked((int)0x80004001), CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);

        private readonly Dictionary<int, object> requesters = new Dictionary<int, object>();
        private int lastCookie;

        public FormControl(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public uint __RegistEventRequester(object requester)
        {
            requesters.Add(++lastCookie, requester);
            return (uint)lastCookie;
        }

        public void __UnregistEventRequester(uint cookie)
        {
            requesters.Remove((int)cookie);
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            throw new COMException(null, E_NOTIMPL);
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != IID_IDispatch)
                throw new COMException(null, CONNECT_E_NOCONNECTION);
            ppCP = this;
        }

        public void GetConnectionInterface(out Guid pIID)
        {
            pIID = IID_IDispatch;
        }

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
        {
            ppCPC = this;
        }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            pdwCookie = (int)__RegistEventRequester(pUnkSink);
        }

        public void Unadvise(int dwCookie)
        {
            __UnregistEventRequester((uint)dwCookie);
        }

        public void EnumConnections(out IEnumConnections ppEnum)
        {
            throw new COMException(null, E_NOTIMPL);
        }

        public void Fire(string eventName, params object[] args)
        {
            foreach (object requester in new List<object>(requesters.Values))
            {
                IntPtr unk = Marshal.GetIUnknownForObject(requester);
                IntPtr disp;
                Marshal.QueryInterface(unk, ref IID_IDispatch, out disp);
                Marshal.Release(unk);
                void** vtbl = *(void***)disp;
                Guid iidNull = Guid.Empty;
                int dispId;
                fixed (char* name = eventName)
                {
                    if (((delegate* unmanaged[Stdcall]<IntPtr, Guid*, char**, uint, uint, int*, int>)vtbl[5])(disp, &iidNull, &name, 1, 0, &dispId) == 0)
                    {
                        byte* rgvarg = stackalloc byte[24 * args.Length + 24];
                        for (int i = 0; i < args.Length; i++)
                            Marshal.GetNativeVariantForObject(args[i], (IntPtr)(rgvarg + 24 * (args.Length - 1 - i)));
                        DISPPARAMS dp = new DISPPARAMS { rgvarg = (IntPtr)rgvarg, cArgs = args.Length };
                        ((delegate* unmanaged[Stdcall]<IntPtr, int, Guid*, uint, ushort, DISPPARAMS*, void*, void*, uint*, int>)vtbl[6])(disp, dispId, &iidNull, 0, 1, &dp, null, null, null);
                        for (int i = 0; i < args.Length; i++)
                            OleAut32.VariantClear(rgvarg + 24 * i);
                    }
                }
                Marshal.Release(disp);
            }
        }
    }

    public class UserForm : FormControl
    {
        public readonly List<IFormControl> Controls = new List<IFormControl>();

        public UserForm(string name) : base(name)
        {
        }
    }
}
