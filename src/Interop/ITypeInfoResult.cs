/*
 * Holds a type name and an optional boxed GUID, which is visible only while the bGuid flag is set;
 * Dispose nulls all three fields.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using VBAEngine.Interop.Unsafe;

namespace VBAEngine.Interop
{
    public class ITypeInfoResult : IDisposable
    {
        public bool bGuid;
        public ValueType guid;
        public string typeName;

        public ITypeInfoResult()
        {
            bGuid = false;
            guid = null;
            typeName = null;
        }

        /// <summary>
        /// Resets the flag and the name but leaves guid in place; because GetGuid checks bGuid
        /// first, the old GUID stays hidden from callers.
        /// </summary>
        unsafe public void Clear()
        {
            bGuid = false;
            typeName = null;
        }

        unsafe public ValueType GetGuid()
        {
            // guid is returned only while bGuid is true, so a value left behind after Clear reads
            // as null.
            if(bGuid)
            {
                return guid;
            }
            return null;
        }

        unsafe public string GetTypeName()
        {
            return typeName;
        }

        unsafe public void SetTypeName(string tName)
        {
            typeName = tName;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            bGuid = false;
            typeName = null;
            guid = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
