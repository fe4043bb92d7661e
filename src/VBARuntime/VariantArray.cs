/*
 * Wraps a .NET Array created with explicit lower bounds, so VBA bounds such as 1 To 3 are kept.
 * VariantArray adds the declared element type and reads and writes elements as Variant values. A
 * write converts the value to the array's element type unless that type is Variant.
 */
using System;

namespace VBARuntime.Model
{
    public class VBAArray
    {
        private Array array;

        private VBAArray(Array array)
        {
            this.array = array;
        }

        static public VBAArray CreateInstance(Type elementType, int[] lBounds, int[] uBounds)
        {
            int[] lengths = new int[lBounds.Length];
            for (int i = 0; i < lengths.Length; i++)
            {
                // Bounds are inclusive: 1 To 3 gives length 3. An upper bound below the lower
                // bound minus one gives a negative length, which Array.CreateInstance rejects.
                lengths[i] = uBounds[i] - lBounds[i] + 1;
            }
            return new VBAArray(Array.CreateInstance(elementType, lengths, lBounds));
        }

        public Array GetArray()
        {
            return array;
        }
    }

    public class VariantArray
    {
        private VBAArray vbaArray;
        private VariantTypeCode declaredTypeCode;
        private int fixedStringLength;
        private bool isDynamic;

        public VariantArray(VBAArray vbaArray, VariantTypeCode declaredTypeCode, int fixedStringLength, bool isDynamic)
        {
            this.vbaArray = vbaArray;
            this.declaredTypeCode = declaredTypeCode;
            this.fixedStringLength = fixedStringLength;
            this.isDynamic = isDynamic;
        }

        public VariantTypeCode DeclaredTypeCode { get { return declaredTypeCode; } }
        public int Rank { get { return vbaArray.GetArray().Rank; } }

        /// <summary>
        /// The other members dereference vbaArray without checking it, so callers test this first.
        /// </summary>
        public bool HasArrayObject() { return null != vbaArray; }
        public int GetLowerBound(int dimension) { return vbaArray.GetArray().GetLowerBound(dimension); }
        public int GetUpperBound(int dimension) { return vbaArray.GetArray().GetUpperBound(dimension); }
        public VBAArray GetEnsuredArrayObject() { return vbaArray; }

        public Variant this[int[] indices]
        {
            get { return Variant.FromObject(vbaArray.GetArray().GetValue(indices)); }
            set
            {
                Type elementType = vbaArray.GetArray().GetType().GetElementType();
                // If Convert.ChangeType cannot convert the value, it throws and the element keeps
                // its old value.
                vbaArray.GetArray().SetValue(elementType == typeof(Variant) ? value : Convert.ChangeType(value.ToObject(), elementType), indices);
            }
        }
    }
}
