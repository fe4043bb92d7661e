/*
 * Connects a VBA runtime module to the events of a user form, of a single form control, or of
 * another VBA COM object. The form and control paths record the module, prefix and source on the
 * handler. They register one adviser dispatcher with the source through __RegistEventRequester and
 * keep the returned cookie, then set the adviser's enabled flag so its Invoke answers calls. The
 * form path can also open one EventConnection per child control, collected in eventConnections.
 * Advise instead takes a reference on the source and adds a RaiseEventInfo to the source's own
 * runtime module.
 */
using System;
using System.Runtime.InteropServices;
using Interop.JsForms;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;

namespace VBAEngine.Interop
{
    public partial class ComEventHandler
    {
        public virtual unsafe void AdviseUserForm(RuntimeModuleBase module, string prefix, UserForm form, Boolean adviseChildControls)
        {
            this.dispatchModule = module;
            this.eventPrefixName = prefix;
            this.userForm = form;
            this.adviseChildControls = adviseChildControls;
            // The inner call creates the adviser only when none exists yet, but in both cases
            // pUserFormEventAdviser must already point at it, because the next statement
            // dereferences it to turn on enabled.
            this.AdviseUserFormInner(module, prefix, form, adviseChildControls);
            ((NativeObject*)this.pUserFormEventAdviser)->enabled = 1;
        }

        public virtual unsafe void AdviseFormControl(RuntimeModuleBase module, string prefix, IFormControl control)
        {
            this.dispatchModule = module;
            this.eventPrefixName = prefix;
            this.formControl = control;
            // Same precondition as the form path: pUserFormEventAdviser must be set by
            // CreateAdviser, now or in an earlier call, before enabled is written.
            this.AdviseFormControlInner(module, prefix, control);
            ((NativeObject*)this.pUserFormEventAdviser)->enabled = 1;
        }

        public virtual void Advise(RuntimeModuleBase module, string prefix, IVBAComObject source)
        {
            this.dispatchModule = module;
            this.eventPrefixName = prefix;
            this.raiseEventInfo = new RaiseEventInfo(module, prefix);
            // The source is kept in releaseComObject and gets one extra reference through Add.
            this.releaseComObject = source;
            source.Add();
            // Registering raiseEventInfo with the source's own module lets events raised there
            // reach the module and prefix captured just above.
            source.GetRuntimeModuleBase().AddRaiseEvent(this.raiseEventInfo);
        }

        private unsafe void AdviseUserFormInner(RuntimeModuleBase module, string prefix, UserForm form, Boolean adviseChildControls)
        {
            // An existing adviser object is reused: a second call neither creates nor registers
            // another, and dwCookie keeps the first cookie.
            if (null == this.userFormEventAdviserObj)
            {
                this.dwCookie = form.__RegistEventRequester(this.CreateAdviser(module, prefix, form));
            }
            // Each child control gets its own EventConnection. There the control's name, not this
            // prefix, becomes the event prefix.
            if (adviseChildControls)
            {
                foreach (IFormControl control in form.Controls)
                {
                    EventConnection connection = new EventConnection();
                    connection.Advise(module, control);
                    this.eventConnections.Add(connection);
                }
            }
        }

        private unsafe void AdviseFormControlInner(RuntimeModuleBase module, string prefix, IFormControl control)
        {
            if (null == this.userFormEventAdviserObj)
            {
                this.dwCookie = control.__RegistEventRequester(this.CreateAdviser(module, prefix, control));
            }
        }

        /// <summary>
        /// Module1.CreateUserFormEventAdviser returns both a managed wrapper and the raw native
        /// block. The wrapper is handed to __RegistEventRequester, and the pointer is kept so
        /// enabled can be set on it.
        /// </summary>
        private unsafe Object CreateAdviser(RuntimeModuleBase module, string prefix, Object form)
        {
            UserFormEventAdviser* adviser;
            this.userFormEventAdviserObj = Module1.CreateUserFormEventAdviser(module, prefix, form, &adviser);
            this.pUserFormEventAdviser = adviser;
            return this.userFormEventAdviserObj;
        }
    }
}
