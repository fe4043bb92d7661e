/*
 * Hooks one form control's IDispatch connection point to a RuntimeModuleDispatch whose prefix is
 * the control's name, so a control event such as Click reaches the module member named
 * <name>_Click. Unadvise breaks the connection and drops both native references.
 */
using System;
using System.Runtime.InteropServices;
using Interop.JsForms;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace VBAEngine.Interop
{
    public partial class EventConnection
    {
        public unsafe void Advise(RuntimeModuleBase module, IFormControl control)
        {
            ComTypes.IConnectionPoint point;
            Guid iid = Module1.g_guids->IID_IDispatch;
            uint cookie;
            ((ComTypes.IConnectionPointContainer)control).FindConnectionPoint(ref iid, out point);
            // The managed connection point becomes a native interface pointer that carries its own
            // reference, released in Unadvise.
            connectionPoint = (IConnectionPoint*)Marshal.GetComInterfaceForObject(point, typeof(ComTypes.IConnectionPoint));
            dispatch = Module1.ConstructRuntimeModuleDispatch((RuntimeModuleDispatch*)Module1.@new((uint)sizeof(RuntimeModuleDispatch)), module, control.Name);
            connectionPoint->Advise(dispatch, &cookie);
            dwCookie = cookie;
        }

        public unsafe void Unadvise()
        {
            // connectionPoint is null if Advise never ran or Unadvise already ran. The dispatch is
            // released regardless, and Module1.Release ignores null.
            if (null != connectionPoint)
            {
                connectionPoint->Unadvise(dwCookie);
                Module1.Release(connectionPoint);
            }
            Module1.Release(dispatch);
            connectionPoint = null;
            dispatch = null;
            dwCookie = 0;
        }
    }
}
