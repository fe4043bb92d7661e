/*
 * Walks a native IEnumVARIANT one element at a time, converting each fetched VARIANT into a VBA
 * runtime value held in current.
 */
using System;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Model;
using Windows;

namespace VBAEngine.Interop
{
    partial class IEnumVARIANTEnumerator
    {
        public virtual unsafe bool MoveNext()
        {
            tagVARIANT var = default(tagVARIANT);
            uint fetched = 0;
            ResetCurrent();
            // Anything but a successful fetch of exactly one element ends the walk, including a
            // nonzero end-of-sequence result.
            if (0 != pEnumVariant->Next(1, &var, &fetched) || 1 != fetched)
            {
                return false;
            }
            current = ComConverter.ConvertToVBARuntimeVariant(&var, null);
            // The native VARIANT is cleared once converted. A VBA COM object found in the result
            // is given its own reference through Add.
            OleAut32.VariantClear(&var);
            GetCurrentVBAComObject()?.Add();
            return true;
        }

        public virtual unsafe void Reset()
        {
            ResetCurrent();
            pEnumVariant->Reset();
        }

        private IVBAComObject GetCurrentVBAComObject()
        {
            return null == current ? null : ((Variant)current).GetObject() as IVBAComObject;
        }

        /// <summary>
        /// On the finalizer path current is left alone, and only the native enumerator is released.
        /// </summary>
        private unsafe void DoDispose(Boolean finalizer)
        {
            if (!finalizer)
            {
                ResetCurrent();
            }
            Module1.Release(pEnumVariant);
            pEnumVariant = null;
        }
    }
}
