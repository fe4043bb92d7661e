/*
 * Tracks one event subscription that routes form events into a runtime module, and can tear it
 * down fully or rebuild it from stored settings. The fields record what was advised (module, user
 * form or form control, event prefix, child-control flag) so ReAdvise can replay the same
 * subscription after UnadviseForAdviser drops the live connections. Unadvise is the full teardown:
 * it drops the connection list, unregisters the cookie from the form and control, releases the
 * adviser COM object and the held IVBAComObject, and resets every field. Dispose and the finalizer
 * both end in Unadvise. While connections change, the native adviser's enabled field is held at 0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Interop.JsForms;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;
using VBARuntime.Util;

namespace VBAEngine.Interop
{
    public partial class ComEventHandler : IComEventHandler
    {
        /// <summary>
        /// Live connection-point subscriptions; UnadviseInner unadvises each one and empties the
        /// list, and the constructor creates the list so that loop never iterates a null list.
        /// </summary>
        private List<EventConnection> eventConnections;

        /// <summary>
        /// Cookie passed to __UnregistEventRequester on the user form and the form control during
        /// Unadvise; reset to 0 afterwards.
        /// </summary>
        private UInt32 dwCookie;

        private Object userFormEventAdviserObj;
        /// <summary>
        /// Native adviser whose enabled field is set to 0 around connection changes; Unadvise only
        /// sets this pointer to null, and the COM release it performs is on
        /// userFormEventAdviserObj.
        /// </summary>
        private unsafe UserFormEventAdviser* pUserFormEventAdviser;
        /// <summary>
        /// Module that receives the events; ReAdvise does nothing beyond its teardown step when
        /// this is null or disposed.
        /// </summary>
        private RuntimeModuleBase dispatchModule;
        private UserForm userForm;
        private IFormControl formControl;
        private string eventPrefixName;
        private Boolean adviseChildControls;
        /// <summary>
        /// Object whose runtime module holds raiseEventInfo; Unadvise calls its Release once and
        /// then drops it.
        /// </summary>
        private IVBAComObject releaseComObject;
        /// <summary>
        /// Removed from the module of releaseComObject in UnadviseInner and added back in ReAdvise.
        /// </summary>
        private RaiseEventInfo raiseEventInfo;

        /// <summary>
        /// Private so instances come from CreateComEventHandler; every field starts empty and the
        /// connection list is created last.
        /// </summary>
        private unsafe ComEventHandler()
        {
            eventConnections = null;
            dwCookie = 0;
            userFormEventAdviserObj = null;
            pUserFormEventAdviser = null;
            dispatchModule = null;
            userForm = null;
            formControl = null;
            eventPrefixName = string.Empty;
            adviseChildControls = false;
            releaseComObject = null;
            raiseEventInfo = null;
            eventConnections = new List<EventConnection>();
        }

        /// <summary>
        /// The finalizer path also runs the full Unadvise through DisposeUnmanaged.
        /// </summary>
        ~ComEventHandler()
        {
            Dispose(false);
        }
        
        public static ComEventHandler CreateComEventHandler()
        {
            return new ComEventHandler();
        }

        /// <summary>
        /// Both branches end in Unadvise, so teardown is the same from Dispose and from the
        /// finalizer.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(
            [MarshalAs(UnmanagedType.U1)]Boolean disposing)
        {
            if (disposing)
            {
                this.DisposeManaged();
            }
            else
            {
                this.DisposeUnmanaged();
            }

        }
        private void DisposeManaged()
        {
            this.Unadvise();
        }
        private void DisposeUnmanaged()
        {
            this.Unadvise();
        }
        public void Dispose()
        {
            this.Dispose(true);
            // Keeps the finalizer from running the teardown a second time.
            GC.SuppressFinalize(this);
        }

        public virtual unsafe void Unadvise()
        {
            // The enabled field is cleared first and, unlike in UnadviseForAdviser, is not set
            // back to 1 here.
            if (null != this.pUserFormEventAdviser)
            {
                ((NativeObject*)this.pUserFormEventAdviser)->enabled = 0;
            }
            this.UnadviseInner();
            // Cookie unregistration happens only when an adviser object exists; the flag captures
            // that before userFormEventAdviserObj is set to null further down.
            Boolean adviserRegistered = false;
            if (null != this.userFormEventAdviserObj)
            {
                adviserRegistered = true;
                UserForm userForm = this.userForm;
                if (null != userForm)
                {
                    userForm.__UnregistEventRequester(this.dwCookie);
                }
            }
            // userForm and formControl are cleared even when no adviser existed.
            this.userForm = null;
            if (adviserRegistered)
            {
                IFormControl formControl = this.formControl;
                if (null != formControl)
                {
                    formControl.__UnregistEventRequester(this.dwCookie);
                }
            }
            this.formControl = null;
            this.pUserFormEventAdviser = null;
            // ReleaseComObject runs once per Unadvise; the field is nulled right after, so a
            // second Unadvise skips it.
            Object userFormEventAdviserObj = this.userFormEventAdviserObj;
            if (null != userFormEventAdviserObj)
            {
                Marshal.ReleaseComObject(userFormEventAdviserObj);
            }
            this.userFormEventAdviserObj = null;
            // Resetting dispatchModule means a later ReAdvise finds it null and rebuilds nothing.
            this.dwCookie = 0;
            this.dispatchModule = null;
            this.adviseChildControls = false;
            this.eventPrefixName = string.Empty;
            IVBAComObject releaseComObject = this.releaseComObject;
            if (null != releaseComObject)
            {
                releaseComObject.Release();
            }
            this.releaseComObject = null;
            this.raiseEventInfo = null;
        }

        /// <summary>
        /// Drops the current connections, then advises the stored user form, or the stored form
        /// control when there is no form, with the stored prefix, and re-registers raiseEventInfo
        /// with the module.
        /// </summary>
        public unsafe void ReAdvise()
        {
            this.UnadviseForAdviser();
            RuntimeModuleBase dispatchModule = this.dispatchModule;
            // When the module is null or disposed, the connections removed above stay removed.
            if ((null != dispatchModule) && !dispatchModule.IsDisposed)
            {
                if (null != this.pUserFormEventAdviser)
                {
                    ((NativeObject*)this.pUserFormEventAdviser)->enabled = 0;
                }
                // A user form takes precedence; the form control is advised only when no user form
                // is stored.
                UserForm userForm = this.userForm;
                if (null != userForm)
                {
                    this.AdviseUserFormInner(this.dispatchModule, this.eventPrefixName, userForm, this.adviseChildControls);
                }
                else
                {
                    IFormControl formControl = this.formControl;
                    if (null != formControl)
                    {
                        this.AdviseFormControlInner(this.dispatchModule, this.eventPrefixName, formControl);
                    }
                }
                if (null != this.pUserFormEventAdviser)
                {
                    ((NativeObject*)this.pUserFormEventAdviser)->enabled = 1;
                }
                // Restores the registration that UnadviseInner removed through UnadviseForAdviser
                // above.
                if (null != this.raiseEventInfo)
                {
                    IVBAComObject releaseComObject = this.releaseComObject;
                    if (null != releaseComObject)
                    {
                        RuntimeModuleBase module = releaseComObject.GetRuntimeModuleBase();
                        if (null != module)
                        {
                            module.AddRaiseEvent(this.raiseEventInfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the connections but keeps the stored settings so ReAdvise can rebuild them; the
        /// enabled field is set back to 1 afterwards, then the module's DisposeDelayInstance runs.
        /// </summary>
        public unsafe void UnadviseForAdviser()
        {
            if (null != this.pUserFormEventAdviser)
            {
                ((NativeObject*)this.pUserFormEventAdviser)->enabled = 0;
            }
            
            this.UnadviseInner();
            
            if (null != this.pUserFormEventAdviser)
            {
                ((NativeObject*)this.pUserFormEventAdviser)->enabled = 1;
            }
            if (null != this.dispatchModule)
            {
                this.dispatchModule.DisposeDelayInstance();
            }
        }

        /// <summary>
        /// Shared by Unadvise and UnadviseForAdviser: unadvises each connection, skipping null
        /// entries, empties the list, and withdraws raiseEventInfo when it, releaseComObject and
        /// its module are all present.
        /// </summary>
        private void UnadviseInner()
        {
            for (Int32 i = 0; (i < this.eventConnections.Count); i++)
            {
                EventConnection connection = this.eventConnections[i];
                if (null != connection)
                {
                    connection.Unadvise();
                }
            }
            this.eventConnections.Clear();
            if (null != this.raiseEventInfo)
            {
                IVBAComObject releaseComObject = this.releaseComObject;
                if (null != releaseComObject)
                {
                    RuntimeModuleBase module = releaseComObject.GetRuntimeModuleBase();
                    if (null != module)
                    {
                        module.RemoveRaiseEvent(this.raiseEventInfo);
                    }
                }
            }
        }
    }
}
