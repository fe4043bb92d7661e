/*
 * A tagged VBA value: typeCode says which VBA type the boxed value stands for, and objectType is
 * an extra tag that only CreateObject(obj, objectType) sets. The factories and FromObject choose
 * the tag from the CLR type. The typed accessors convert the boxed value with Convert regardless
 * of the tag, so LongValue on a Double holding 2.5 gives 2 and on 3.5 gives 4, as Convert rounds
 * halves to even.
 */
using System;
using System.Runtime.InteropServices;

namespace VBARuntime.Model
{
    /// <summary>
    /// Most values, such as Empty through Byte, LongLong and Array at 8192, follow VBA's VarType
    /// constants.
    /// </summary>
    public enum VariantTypeCode
    {
        VarTypeCode_Empty = 0,
        VarTypeCode_Null = 1,
        VarTypeCode_Integer = 2,
        VarTypeCode_Long = 3,
        VarTypeCode_Single = 4,
        VarTypeCode_Double = 5,
        VarTypeCode_Currency = 6,
        VarTypeCode_Date = 7,
        VarTypeCode_String = 8,
        VarTypeCode_Object = 9,
        VarTypeCode_Error = 10,
        VarTypeCode_Boolean = 11,
        VarTypeCode_Variant = 12,
        VarTypeCode_Decimal = 14,
        VarTypeCode_Byte = 17,
        VarTypeCode_LongLong = 20,
        VarTypeCode_FixedLengthString = 21,
        VarTypeCode_Array = 8192,
    }

    public struct Variant
    {
        public static readonly object ConstDebuggerValue_None = string.Empty;
        /// <summary>
        /// The COM DISP_E_PARAMNOTFOUND code; CreateMissing stores it as an Error variant, the
        /// usual COM mark for an omitted optional argument.
        /// </summary>
        private const int DispParamNotFound = -2147352572;

        private VariantTypeCode typeCode;
        private object value;
        private int objectType;

        private Variant(VariantTypeCode code, object val)
        {
            typeCode = code;
            value = val;
            objectType = 0;
        }

        public VariantTypeCode TypeCode { get { return typeCode; } }

        /// <summary>
        /// default(Variant) has tag 0, Empty, and a null value, so StringValue gives null and
        /// LongValue gives 0.
        /// </summary>
        static public Variant CreateEmpty() { return default(Variant); }
        static public Variant CreateNull() { return new Variant(VariantTypeCode.VarTypeCode_Null, DBNull.Value); }
        static public Variant CreateMissing() { return CreateError(DispParamNotFound); }
        static public Variant CreateError(int errcode) { return new Variant(VariantTypeCode.VarTypeCode_Error, errcode); }
        static public Variant CreateCurrency(decimal cy) { return new Variant(VariantTypeCode.VarTypeCode_Currency, cy); }
        /// <summary>
        /// DateTime.FromOADate throws ArgumentException for doubles outside the OLE date range;
        /// DateValue turns the DateTime back into the double.
        /// </summary>
        static public Variant CreateDate(double oaDate) { return new Variant(VariantTypeCode.VarTypeCode_Date, DateTime.FromOADate(oaDate)); }
        static public Variant CreateArray(VariantArray array) { return new Variant(VariantTypeCode.VarTypeCode_Array, array); }
        static public Variant CreateObject(object obj) { return new Variant(VariantTypeCode.VarTypeCode_Object, obj); }

        static public Variant CreateObject(object obj, int objectType)
        {
            Variant v = CreateObject(obj);
            v.objectType = objectType;
            return v;
        }

        static public void InitObject(object obj, ref Variant v)
        {
            v = CreateObject(obj);
        }

        /// <summary>
        /// A null argument matches no type pattern and becomes an Object variant with a null value;
        /// uint, ushort, sbyte, ulong and char also fall to the default case as Object.
        /// </summary>
        static public Variant FromObject(object obj)
        {
            switch (obj)
            {
            case Variant v: return v;
            case short s: return new Variant(VariantTypeCode.VarTypeCode_Integer, s);
            case int i: return new Variant(VariantTypeCode.VarTypeCode_Long, i);
            case long l: return new Variant(VariantTypeCode.VarTypeCode_LongLong, l);
            case float f: return new Variant(VariantTypeCode.VarTypeCode_Single, f);
            case double d: return new Variant(VariantTypeCode.VarTypeCode_Double, d);
            case decimal m: return new Variant(VariantTypeCode.VarTypeCode_Decimal, m);
            case DateTime t: return new Variant(VariantTypeCode.VarTypeCode_Date, t);
            case string str: return new Variant(VariantTypeCode.VarTypeCode_String, str);
            case bool b: return new Variant(VariantTypeCode.VarTypeCode_Boolean, b);
            case byte by: return new Variant(VariantTypeCode.VarTypeCode_Byte, by);
            case DBNull n: return CreateNull();
            case VariantArray a: return CreateArray(a);
            // An enum is turned into its underlying integral value and classified again, so an
            // int-based enum becomes Long, while one based on an unlisted type such as uint ends
            // as Object.
            case Enum e: return FromObject(Convert.ChangeType(e, e.GetTypeCode()));
            default: return CreateObject(obj);
            }
        }

        public object ToObject() { return value; }

        public bool BooleanValue() { return Convert.ToBoolean(value); }
        public byte ByteValue() { return Convert.ToByte(value); }
        public short IntegerValue() { return Convert.ToInt16(value); }
        public int LongValue() { return Convert.ToInt32(value); }
        public long LongLongValue() { return Convert.ToInt64(value); }
        public float SingleValue() { return Convert.ToSingle(value); }
        public double DoubleValue() { return Convert.ToDouble(value); }
        public decimal DecimalValue() { return Convert.ToDecimal(value); }
        public double DateValue() { return value is DateTime t ? t.ToOADate() : Convert.ToDouble(value); }
        /// <summary>
        /// null is kept as null instead of becoming the empty string Convert.ToString would return.
        /// </summary>
        public string StringValue() { return value == null ? null : Convert.ToString(value); }
        public VariantArray ArrayValue() { return value as VariantArray; }
        public int ErrorValue() { return Convert.ToInt32(value); }
        /// <summary>
        /// Only an Object tag yields the value; for every other tag this is null, even when
        /// ToObject returns something.
        /// </summary>
        public object GetObject() { return typeCode == VariantTypeCode.VarTypeCode_Object ? value : null; }
        public int GetObjectType() { return objectType; }
    }
}
