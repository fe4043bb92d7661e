/*
 * Core runtime types for running VBA code. Modules keep a list of event subscribers and raise an
 * event by calling, through reflection, a method on each subscriber named prefix + "_" + event
 * name. VBAObjectManager calls Add on each COM-style object it stores, and Clear calls Release on
 * each stored entry once before emptying the list. VBARuntimeException maps VBA error numbers to
 * message text and HRESULTs. The remaining interfaces cover COM event advising, type information
 * lookups and enumerators, and InvokeType lists the ways a member can be called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Interop.JsForms;

namespace VBARuntime.Model
{
    public interface IVBAComObject
    {
        RuntimeModuleBase GetRuntimeModuleBase();
        void Release();
        void Add();
        void SetParent(IVBAComObject parentObj);
        bool GetDefaultMember(ref TemporaryVariant result, bool throwEx);
        void SetDefaultMember(Variant value);
    }

    public class RuntimeProject
    {
    }

    public abstract class RuntimeModuleBase
    {
        private RuntimeProject project;
        /// <summary>
        /// Subscribers that receive this module's events. Duplicate entries are kept, and each
        /// entry is invoked once per RaiseEvent.
        /// </summary>
        private List<RaiseEventInfo> raiseEvents = new List<RaiseEventInfo>();

        protected RuntimeModuleBase(RuntimeProject project = null)
        {
            this.project = project;
        }

        public bool IsDisposed { get; protected set; }

        public RuntimeProject GetProject()
        {
            return project;
        }

        public void AddRaiseEvent(RaiseEventInfo info)
        {
            raiseEvents.Add(info);
        }

        public void RemoveRaiseEvent(RaiseEventInfo info)
        {
            // List.Remove compares by reference here because RaiseEventInfo does not override
            // Equals, so the caller must pass the same instance it added; only its first
            // occurrence is removed.
            raiseEvents.Remove(info);
        }

        public void RaiseEvent(string eventName, params object[] args)
        {
            // Iterating a snapshot lets a handler add or remove subscribers while it runs without
            // breaking the enumeration.
            foreach (RaiseEventInfo info in raiseEvents.ToArray())
            {
                // For prefix Form1 and event Click, this looks up a public method named
                // Form1_Click on the subscriber's runtime type. A subscriber without that method
                // is skipped. An exception thrown by the handler reaches the caller wrapped in
                // TargetInvocationException.
                info.Module.GetType().GetMethod(info.Prefix + "_" + eventName)?.Invoke(info.Module, args);
            }
        }

        public abstract void DisposeDelayInstance();
    }

    public class RaiseEventInfo
    {
        public readonly RuntimeModuleBase Module;
        public readonly string Prefix;

        public RaiseEventInfo(RuntimeModuleBase module, string prefix)
        {
            Module = module;
            Prefix = prefix;
        }
    }

    public class ErrObject
    {
        public int Number { get; set; }
        public string Description { get; set; }
        public string Source { get; set; }
    }

    public class TemporaryVariant
    {
        public Variant Value;
    }

    public class VBAObjectManager
    {
        private RuntimeModuleBase ownerModule;
        private List<IVBAComObject> objects = new List<IVBAComObject>();

        public VBAObjectManager(RuntimeModuleBase ownerModule = null)
        {
            this.ownerModule = ownerModule;
        }

        public RuntimeModuleBase GetOwnerModule()
        {
            return ownerModule;
        }

        public void Add(IVBAComObject obj)
        {
            // Add is called before the object is stored, so each entry in the list carries one Add
            // that Clear later balances with one Release.
            obj.Add();
            objects.Add(obj);
        }

        public void Clear()
        {
            foreach (IVBAComObject obj in objects)
            {
                obj.Release();
            }
            objects.Clear();
        }
    }
}

namespace VBARuntime.Util
{
    using VBARuntime.Model;

    public interface IDisposableEnumerator : IEnumerator, IDisposable
    {
    }

    public interface IComEventHandler : IDisposable
    {
        void AdviseUserForm(RuntimeModuleBase module, string prefix, UserForm form, bool adviseChildControls);
        void AdviseFormControl(RuntimeModuleBase module, string prefix, IFormControl control);
        void Advise(RuntimeModuleBase module, string prefix, IVBAComObject source);
        void Unadvise();
        void ReAdvise();
        void UnadviseForAdviser();
    }

    public interface ISimpleFuncDesc
    {
    }

    public class CustomFuncDesc : ISimpleFuncDesc
    {
        public int MemberId;
        public string Name;
        public int InvokeKind;
        public ushort[] ParamTypes;
        public int OptionalParamCount;
        public ushort ReturnType;
    }

    public interface ICustomITypeInfo : IDisposable
    {
        System.Runtime.InteropServices.ComTypes.ITypeInfo GetITypeInfo();
        bool GetFuncName(ref string result, int memid);
        bool GetFuncDesc(ref CustomFuncDesc result, int memid);
        bool GetFuncDescByMemberName(ref CustomFuncDesc result, string memName);
        bool IsDualInterface();
        bool HasField();
    }

    public static class MacroErrInfoUtil
    {
        public static void MacroExecuteErrLog(Exception ex, string place)
        {
            System.Diagnostics.Trace.WriteLine(place + ": " + ex);
        }
    }

    public static class VBAInteropUtil
    {
        public static bool IsComAvailable(Type type)
        {
            // A missing ComVisible attribute gives null, which is not equal to false, so any
            // public type passes unless the type itself is marked ComVisible(false).
            return (type.IsPublic || type.IsNestedPublic) && (Attribute.GetCustomAttribute(type, typeof(System.Runtime.InteropServices.ComVisibleAttribute)) as System.Runtime.InteropServices.ComVisibleAttribute)?.Value != false;
        }
    }
}

namespace VBARuntime.Runtime
{
    public static class RuntimeUtil
    {
        public static bool IsDefaultMember(string memberName)
        {
            // A null or empty member name stands for the default member.
            return string.IsNullOrEmpty(memberName);
        }
    }

    public class VBARuntimeException : Exception
    {
        /// <summary>
        /// Only error numbers listed here get their own text. Every other number falls back to the
        /// generic description in CreateException.
        /// </summary>
        private static readonly Dictionary<int, string> messages = new Dictionary<int, string>
        {
            { 91, "Object variable or With block variable not set" },
            { 438, "Object doesn't support this property or method" },
        };

        public readonly int Number;

        public VBARuntimeException(int number, string description, string source) : base(description)
        {
            Number = number;
            Source = source;
            // A number that fits in the low 16 bits is placed in the 0x800A0000 range, so 91
            // becomes 0x800A005B. A number with any higher bit set, including a negative one, is
            // used unchanged as the HResult.
            HResult = (number & ~0xFFFF) == 0 ? unchecked((int)0x800A0000) | number : number;
        }

        public static VBARuntimeException CreateException(int number)
        {
            string description;
            if (!messages.TryGetValue(number, out description))
                description = "Application-defined or object-defined error";
            return new VBARuntimeException(number, description, null);
        }
    }
}

namespace VBAEngine.Compiler
{
    /// <summary>
    /// Each value is a separate bit.
    /// </summary>
    public enum InvokeType
    {
        Method = 1,
        Get = 2,
        Let = 4,
        Set = 8,
    }
}
