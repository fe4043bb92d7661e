/*
 * Wraps a value the VBA runtime treats as an object: a COM object, a runtime module or an
 * ErrObject (each given a native dispatch wrapper), or another .NET object exposed through a
 * native DotNetDispatch. It keeps its own reference count through Add and Release and destroys
 * itself when the count falls to zero or below. A static pool of up to 20 instances lets
 * CreateCache reuse objects that RegistCache returned. When refComObject is set,
 * GetRuntimeModuleBase, GetDefaultMember, SetDefaultMember and SetParent forward to it. Lazily
 * built scoped IDispatch and IUnknown wrappers back the nested debugger types, which list members
 * for watch windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;
using VBARuntime.Util;

namespace VBAEngine.Interop
{
    /// <summary>
    /// CreateObjectで作成されたObjectを表すクラス
    /// </summary>
    [DebuggerTypeProxy(typeof(VBAComObject.VBAComObjectDebugView))]
    [DebuggerDisplay ("{Debugger_VBAComObject_Value}", Type = "{Debugger_VBAComObject_Type}")]
    public partial class VBAComObject : IVBAComObject
    {
        private string typeName;
        /// <summary>
        /// Set to true only by the IDispatch constructor; Dispose, and RegistCache when the pool is
        /// full, set it to false before calling Destroy.
        /// </summary>
        private bool bCachable;
        private bool bDestroyed;
        /// <summary>
        /// Counted by Add and Release; left unchanged once the object is destroyed.
        /// </summary>
        private int refCount;
        private object comObject;
        /// <summary>
        /// Parent held with an Add; SetParent releases the previous parent.
        /// </summary>
        private IVBAComObject parentObject;

        // IDispatch, IUnknown キャスト用
        private unsafe ErrObjectDispatch* errObjectDispatch;
        private ErrObject errObject;
        private unsafe RuntimeModuleDispatch* runtimeModuleDispatch;
        private RuntimeModuleBase runtimeModule;
        private RuntimeProject runtimeProject;
        private bool bCastDispatch;
        private unsafe IDispatch* dispatchComObject;
        private bool bCastUnknown;
        private IntPtr unknownComObjectPtr;
        private unsafe IUnknown* unknownComObject;
        /// <summary>
        /// Tracks binding separately from allocation: the wrapper is allocated only while the
        /// pointer is null, and is bound to this object whenever the flag is false.
        /// </summary>
        private bool bInitScopedDispatch;
        private unsafe ScopedIDispatchImpl* scopedDispatch;
        private VBAComObjectInfo scopedDispatchInfo;
        private bool bInitScopedUnknown;
        private unsafe ScopedIUnknownImpl* scopedUnknown;
        private VBAComObjectInfo scopedUnknownInfo;
        private bool bRefComObject;
        /// <summary>
        /// When set, several accessors forward to this object instead of using this instance's own
        /// state.
        /// </summary>
        private IVBAComObject refComObject;

        private int preObjectType = 0;

        #region キャッシュ処理関連
        /// <summary>
        /// Pool used as a stack: slots below g_cacheListSize hold reusable instances, and the top
        /// one is taken first.
        /// </summary>
        private static VBAComObject[] g_cacheList = new VBAComObject[20];
        private static int g_cacheListSize;
        /// <summary>
        /// Disposes each pooled entry and empties the pool; the second loop also nulls slots at or
        /// above the live count.
        /// </summary>
        public static void ClearCache ()
        {
            for (int i = 0; i < g_cacheListSize; ++i)
            {
                if (null != g_cacheList[i])
                {
                    g_cacheList[i].Dispose();
                }
                g_cacheList[i] = null;
            }
            g_cacheListSize = 0;
            for (int i = 0; i < VBAComObject.g_cacheList.Length; ++i)
            {
                VBAComObject.g_cacheList[i] = null;
            }
        }
        /// <summary>
        /// Pops the top pooled instance and rebinds it to pDispatch when caching is on and the pool
        /// is not empty; otherwise builds a new cachable instance. Example: with size 3, slot 2 is
        /// reused and the size becomes 2.
        /// </summary>
        public static unsafe VBAComObject CreateCache(IDispatch* pDispatch)
        {
            VBAComObject cached;
            if (ComUtil.IsComCachable() && g_cacheListSize > 0)
            {
                cached = g_cacheList[g_cacheListSize - 1];
                g_cacheListSize--;
                cached.InitIDispatch(pDispatch);
            }
            else
            {
                cached = new VBAComObject(pDispatch);
            }
            return cached;
        }
        /// <summary>
        /// Pushes obj when caching is on and fewer than 20 are pooled; otherwise marks it
        /// non-cachable and destroys it. A null argument is ignored.
        /// </summary>
        public static void RegistCache(VBAComObject obj)
        {
            if (null != obj)
            {
                if (ComUtil.IsComCachable() && g_cacheListSize < g_cacheList.Length)
                {
                    g_cacheList[g_cacheListSize] = obj;
                    g_cacheListSize++;
                }
                else
                {
                    obj.bCachable = false;
                    obj.Destroy(false);
                }
            }
        }
        #endregion

        /// <summary>
        /// Chooses the wrapper by runtime type in this order: COM object, runtime module,
        /// ErrObject, then any other .NET type that IsComAvailable accepts; null, a VBAComObject,
        /// or a rejected type gives null.
        /// </summary>
        public static unsafe VBAComObject Create(Object obj)
        {
            if (null == obj)
            {
                return null;
            }
            if (Marshal.IsComObject(obj))
            {
                return new VBAComObject(obj);
            }
            RuntimeModuleBase runtimeModulebase = obj as RuntimeModuleBase;
            if (null != runtimeModulebase)
            {
                return new VBAComObject(runtimeModulebase);
            }
            ErrObject errObject = obj as ErrObject;
            if (null != errObject)
            {
                return new VBAComObject(errObject);
            }
            
            Type type = obj.GetType();
            if (typeof(VBAComObject).Equals(type) || !VBAInteropUtil.IsComAvailable(type))
            {
                return null;
            }

            // The native block is freed here only if construction throws; otherwise its pointer
            // goes to GetObjectForIUnknown and the resulting RCW is wrapped.
            DotNetDispatch* memory = (DotNetDispatch*)Module1.@new(20);
            DotNetDispatch* dispatch;
            try
            {
                if (memory != null)
                {
                    dispatch = Module1.ConstructDotNetDispatch(memory, obj);
                }
                else
                {
                    dispatch = null;
                }
            }
            catch
            {
                Module1.delete(memory, 20);
                throw;
            }

            return new VBAComObject(Marshal.GetObjectForIUnknown((IntPtr)dispatch));
        }
        
        /// <summary>
        /// The only constructor that sets bCachable, and its setup is the same InitIDispatch call
        /// that CreateCache uses on pooled objects.
        /// </summary>
        private unsafe VBAComObject(IDispatch* pDispatch)
        {
            bCachable = true;
            InitIDispatch(pDispatch);
        }
        /// <summary>
        /// Keeps both the ErrObject and a native dispatch over it; comObject is the RCW for that
        /// dispatch, and errObjectDispatch is what StopInvoke uses.
        /// </summary>
        private unsafe VBAComObject(ErrObject errObj)
        {
            errObject = errObj;
            ErrObjectDispatch* errDispatch;
            ErrObjectDispatch* memory = (ErrObjectDispatch*)Module1.@new(32);
            try
            {
                if (memory != null)
                {
                    errDispatch = Module1.ConstructErrObjectDispatch(memory, errObj);// new ErrObjectDispatch(errObj)
                }
                else
                {
                    errDispatch = null;
                }
            }
            catch
            {
                // Frees the raw block only when the native constructor throws, then rethrows.
                Module1.delete(memory, 32);
                throw;
            }
            errObjectDispatch = errDispatch;
            comObject = Marshal.GetObjectForIUnknown((IntPtr)errDispatch);
        }
        /// <summary>
        /// Same pattern as the ErrObject constructor, with runtimeModuleDispatch used by
        /// StopInvoke.
        /// </summary>
        private unsafe VBAComObject(RuntimeModuleBase rModule)
        {
            runtimeModule = rModule;
            RuntimeModuleDispatch* moduleDispatch;
            RuntimeModuleDispatch* memory = (RuntimeModuleDispatch*)Module1.@new(36);
            try
            {
                if (memory != null)
                {
                    moduleDispatch = Module1.ConstructRuntimeModuleDispatch(memory, rModule);// new RuntimeModuleDispatch(rModule);
                }
                else
                {
                    moduleDispatch = null;
                }
            }
            catch
            {
                Module1.delete(memory, 36);
                throw;
            }
            runtimeModuleDispatch = moduleDispatch;
            comObject = Marshal.GetObjectForIUnknown((IntPtr)moduleDispatch);
        }
        /// <summary>
        /// Used for existing COM objects and for the RCW Create builds over a DotNetDispatch; no
        /// native wrapper of its own is created.
        /// </summary>
        private unsafe VBAComObject(Object comObj)
        {
            comObject = comObj;
        }

        ~VBAComObject ()
        {
            Dispose(false);
        }

        /// <summary>
        /// Allocates the scoped IDispatch wrapper on the first call, binds it to this object while
        /// bInitScopedDispatch is false, and returns the same pointer after that.
        /// </summary>
        public unsafe ScopedIDispatchImpl* getScopedIDispatch()
        {

            if (scopedDispatch == null)
            {
                ScopedIDispatchImpl* impl = Module1.NewScopedIDispatchImpl();
                scopedDispatch = impl;
                scopedDispatchInfo = Module1.GetVBAComObjectInfo(impl);
            }
            if (!bInitScopedDispatch)
            {
                scopedDispatchInfo.SetIVBAComObjectAndRuntimeModuleBase(this);
                Module1.InitScopedImpl(scopedDispatch, this);
                bInitScopedDispatch = true;
            }
            return scopedDispatch;
        }

        /// <summary>
        /// Same allocate-once, bind-once scheme as getScopedIDispatch, for the IUnknown wrapper.
        /// </summary>
        public unsafe ScopedIUnknownImpl* getScopedIUnknown()
        {
            
            if (scopedUnknown == null)
            {
                ScopedIUnknownImpl* impl = Module1.NewScopedIUnknownImpl();
                scopedUnknown = impl;
                scopedUnknownInfo = Module1.GetVBAComObjectInfo(impl);
                
            }
            if (!bInitScopedUnknown)
            {
                scopedUnknownInfo.SetIVBAComObjectAndRuntimeModuleBase(this);
                Module1.InitScopedImpl(scopedUnknown, this);
                bInitScopedUnknown = true;
            }
            return scopedUnknown;
        }
        [return: MarshalAs (UnmanagedType.U1)]
        public virtual Boolean IsDestroyed()
        {
            return bDestroyed;
        }
        public virtual ErrObject GetErrObject()
        {
            return errObject;
        }
        /// <summary>
        /// Forwarded when refComObject is set; otherwise returns runtimeModule.
        /// </summary>
        public virtual RuntimeModuleBase GetRuntimeModuleBase()
        {
            IVBAComObject refComObject = this.refComObject;
            if (null != refComObject)
            {
                return refComObject.GetRuntimeModuleBase();
            }
            return runtimeModule;
        }
        public virtual RuntimeProject GetRuntimeProject()
        {
            return runtimeProject;
        }
        public virtual void SetRuntimeProject(RuntimeProject runtimeProject)
        {
            this.runtimeProject = runtimeProject;
        }
        /// <summary>
        /// Without a reference target, wraps this in an object Variant and asks ComUtil for its
        /// default member; throwEx is passed through unchanged.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual Boolean GetDefaultMember(ref TemporaryVariant result, [MarshalAs(UnmanagedType.U1)] Boolean throwEx)
        {
            IVBAComObject refComObject = this.refComObject;
            if (null != refComObject)
            {
                return refComObject.GetDefaultMember(ref result, throwEx);
            }
            Variant var = Variant.CreateObject(this);
            return ComUtil.GetDefaultMember(ref result, var, throwEx);
        }

        public virtual unsafe void SetDefaultMember(Variant value)
        {
            IVBAComObject refComObject = this.refComObject;
            if (null != refComObject)
            {
                refComObject.SetDefaultMember(value);
            }
            else
            {
                ComUtil.SetDefaultMember(Variant.CreateObject(this), value);
            }
        }

        /// <summary>
        /// The new parent is added before the old one is released, so setting the same parent again
        /// keeps its count from dropping in between. Example: parent at 1, SetParent(parent) gives
        /// Add to 2, then Release to 1.
        /// </summary>
        public virtual void SetParent(IVBAComObject parentObj)
        {
            IVBAComObject refComObject = this.refComObject;
            if (null != refComObject)
            {
                refComObject.SetParent(parentObj);
            }
            else
            {
                IVBAComObject parentObject = this.parentObject;
                this.parentObject = parentObj;
                if (null != parentObj)
                {
                    parentObj.Add();
                }
                if (null != parentObject)
                {
                    parentObject.Release();
                }
            }
        }
        /// <summary>
        /// A module wrapper takes precedence over an ErrObject wrapper; objects with neither native
        /// dispatch do nothing.
        /// </summary>
        public virtual unsafe void StopInvoke()
        {
            if (null != runtimeModuleDispatch)
            {
                Module1.StopInvoke(runtimeModuleDispatch);
            }
            else if (null != errObjectDispatch)
            {
                Module1.StopInvoke(errObjectDispatch);
            }
        }
        /// <summary>
        /// 参照カウンタをインクリメントします。
        /// </summary>
        public virtual void Add()
        {
            // Does nothing after destruction, so a destroyed object's count is never raised again.
            if (!IsDestroyed())
            {
                refCount++;
            }
        }
        /// <summary>
        /// 参照カウンタをデクリメントします。
        /// </summary>
        public virtual void Release()
        {
            if (!IsDestroyed())
            {
                // Destroys at zero or below; an object never added starts at 0, so one Release
                // takes it to -1 and destroys it.
                if (--refCount <= 0)
                {
                    Destroy(false);
                }
            }
        }

        [DebuggerDisplay("{Debugger_Member_Value}", Name = "{Debugger_Member_Name}", Type = "{Debugger_Member_Type}")]
        public partial class Member : IComparable<Member>, IDisposable
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private VBAComObject comObject;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string comObjectName;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private Int32 memberId;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string memberName;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string returnType;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private VBAObjectManager objMng;
            /// <summary>
            /// Value shown for rows built with the name-and-value constructor; null for rows built
            /// on a VBAComObject.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private Object fixedReturnValue;

            /// <summary>
            /// このメンバーの名前を返します。
            /// Watch表示で使用
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string Debugger_Member_Name
            {
                get
                {
                    return memberName;
                }
            }

            /// <summary>
            /// このメンバーの型を返します。Watch表示で使用
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string Debugger_Member_Type
            {
                get
                {
                    return returnType;
                }
            }

            /// <summary>
            /// 参照のないメンバーを作ります。
            /// </summary>
            /// <param name="name">メンバー名</param>
            /// <param name="value">メンバーの値</param>
            public Member(string name, Object value)
            {
                comObject = null;
                comObjectName = string.Empty;
                memberId = 0;
                memberName = (name == null) ? string.Empty : name;
                returnType = string.Empty;
                objMng = null;
                fixedReturnValue = value;
            }
            /// <summary>
            /// 参照ありのメンバーを作ります。
            /// </summary>
            public unsafe Member(VBAComObject obj, Int32 mId, string mName, ushort returnType)
            {
                comObject = obj;
                comObjectName = obj.Debugger_VBAComObject_Type;
                memberId = mId;
                memberName = (mName == null) ? string.Empty : mName;
                this.returnType = string.Empty;
                objMng = null;
                fixedReturnValue = null;

                StringBuilder builder = new StringBuilder();
                if ((returnType & Constants.VT_ARRAY) != 0)
                {
                    builder.Append("Array/");
                }
                builder.Append(ComConverter.SafeArrayValueTypeToVariantTypeCode((ushort)(returnType & 0x0FFF)).ToString());
                this.returnType = builder.ToString();
            }

            /// <summary>
            /// 現在値を取得します。
            /// 参照が残っている時のみ有効な値を返します。
            /// </summary>
            /// <returns>現在のメンバー値</returns>
            private Variant GetPropertyOrVariable()
            {
                if (comObject != null)
                {
                    if (null == objMng)
                    {
                        objMng = new VBAObjectManager();
                    }
                    objMng.Clear();
                    var tmpVar = new Variant();
                    Variant.InitObject(comObject, ref tmpVar);
                    return ComUtil.EarlyGet(
                        tmpVar,
                        objMng,
                        memberId,
                        null,
                        null,
                        null);
                }
                return Variant.CreateEmpty();
            }

            ~Member()
            {
                Dispose(false);
            }

            // メンバーをCompareToメソッドで比較する為に定義しています
            public virtual int CompareTo ( Member obj)
            {
                if (obj == null)
                {
                    return 1;
                }
 
                return this.memberName.CompareTo( obj.memberName );
            }

            // 現在保持しているObjectをnullにします
            private void Clear()
            {
                if (null != objMng)
                {
                    objMng.Clear();
                }
            }

            /// <summary>
            /// Both paths only clear objMng; comObject and the other fields are left as they are.
            /// </summary>
            [HandleProcessCorruptedStateExceptions]
            protected virtual void Dispose(
                [MarshalAs(UnmanagedType.U1)]Boolean disposing)
            {
                this.Clear();
            }
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
        
        public partial class VBAComObjectDebugView : IDisposable
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private VBAComObject comObject;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private Boolean bInitMemberList;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private List<Member> memberList;

            [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
            public unsafe object Members
            {
                get
                {
                    // CastRuntimeModuleBase is tried only when no module is set yet; when a module
                    // is found it is returned instead of the member list.
                    RuntimeModuleBase debuggerInfo = comObject.GetRuntimeModuleBase();
                    if (null == debuggerInfo && comObject.CastRuntimeModuleBase())
                    {
                        debuggerInfo = comObject.GetRuntimeModuleBase();
                    }
                    if (null != debuggerInfo)
                    {
                        return debuggerInfo;
                    }

                    // The list is built only on the first read; later reads return the same list,
                    // including an error row.
                    if (!bInitMemberList)
                    {
                        bInitMemberList = true;
                        VBAComObject target = comObject;
                        if (null != target)
                        {
                            ScopedIDispatchImpl* impl = target.getScopedIDispatch();
                            if (null != impl)
                            {
                                ScopedITypeInfo* infoPtr = Module1.GetScopedITypeInfo(impl);
                                ITypeInfo* typeInfo = Module1.GetTypeInfoOfScopedITypeInfo(infoPtr);
                                List<Member> refMemberList = new List<Member>();
                                // memberList and a second list are passed to CollectMembers; only
                                // when the second list has entries are the two merged and the
                                // result sorted by name through Member.CompareTo.
                                CollectMembers(memberList, refMemberList, comObject, typeInfo, infoPtr, true);
                                if (refMemberList.Count > 0)
                                {
                                    memberList.AddRange(refMemberList);
                                    memberList.Sort();
                                }
                                return memberList;
                            }
                            else
                            {
                                // An error row is added instead of members when the scoped
                                // dispatch cannot be obtained.
                                memberList.Add(new Member("※取得エラー", "ScopedIDispatch が null です。"));
                                return memberList;
                            }
                        }
                        else
                        {
                            memberList.Add(new Member("※取得エラー", "IVBAComObject が null です。"));
                            return memberList;
                        }
                    }
                    return memberList;
                }
            }
            public VBAComObjectDebugView(VBAComObject obj)
            {
                comObject = obj;
                bInitMemberList = false;
                memberList = new List<Member>();
            }

            ~VBAComObjectDebugView()
            {
                Dispose(false);
            }

            /// <summary>
            /// Disposes each member, nulls its slot, then empties the list; a null list is skipped.
            /// </summary>
            public void Clear()
            {
                if (null != memberList)
                {
                    Int32 num = memberList.Count;
                    for (Int32 i=0; i<num; i++)
                    {
                        if (null != memberList[i] )
                        {
                            IDisposable disposable = memberList[i];
                            if (null != disposable)
                            {
                                disposable.Dispose();
                            }
                            memberList[i] = null;
                        }
                    }
                    memberList.Clear();
                }
            }

            [HandleProcessCorruptedStateExceptions]
            protected virtual void Dispose(
                [MarshalAs(UnmanagedType.U1)]Boolean disposing)
            {
                this.Clear();
            }
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
            
        }

        /// <summary>
        /// VBAで表示する事が出来る値を返します。
        /// VBAのWatch, QuickWatchで使用
        /// </summary>
        public Object Debugger_VBAComObject_Value
        {
            // Returns Variant.ConstDebuggerValue_None for every instance, whatever it wraps.
            get
            {
                return Variant.ConstDebuggerValue_None;
            }
        }

        /// <summary>
        /// Both paths clear bCachable before Destroy, as RegistCache does when the pool is full;
        /// managed disposal passes false to Destroy and finalization passes true.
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
            this.bCachable = false;
            this.Destroy(false);
        }
        private void DisposeUnmanaged()
        {
            this.bCachable = false;
            this.Destroy(true);
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
