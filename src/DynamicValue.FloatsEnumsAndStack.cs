using System;
using System.Collections.Generic;

public partial class DynamicValue
{
    /// <summary>
    /// Base for values that are pushed unchanged onto the operand stack, since GetHandler hands
    /// back the instance itself.
    /// </summary>
    private abstract class ValueNode : StackValue
    {
        public override ValueNode GetHandler() {
            return this;
        }
    }

    private sealed class DoubleValue : ValueNode
    {
        private double number;

        public DoubleValue(double number) {
            this.number = number;
        }

        /// <summary>
        /// Narrows through uint on a 32-bit process so the result fits four bytes; the cast drops
        /// the fraction, so 3.9 gives 3.
        /// </summary>
        public override UIntPtr ToUIntPtr() {
            ulong result;
            if (IntPtr.Size != 4)
                result = (ulong) number;
            else
                result = (uint) number;
            return new UIntPtr(result);
        }
        public override ushort ToUInt16() {
            return (ushort) number;
        }
        public override byte ToByte() {
            return (byte) number;
        }
        /// <summary>
        /// Unboxes directly, so a boxed int or float throws InvalidCastException rather than being
        /// converted.
        /// </summary>
        public override void SetValue(object value) {
            number = (double) value;
        }
        public override sbyte ToSByte() {
            return (sbyte) number;
        }
        public override int ToInt32() {
            return (int) number;
        }
        public static StackValue Multiply(StackValue left, StackValue right) {
            var value = left.ToDouble();
            double factor = right.ToDouble();
            return new DoubleValue(value * factor);
        }
        public override double ToDouble() {
            return number;
        }
        /// <summary>
        /// Returns a separate instance, so SetValue on the copy leaves the original unchanged.
        /// </summary>
        public override StackValue Clone() {
            return new DoubleValue(number);
        }
        public static StackValue FromValue(StackValue source) {
            double value = source.ToDouble();
            return new DoubleValue(value);
        }
        public override float ToSingle() {
            return (float) number;
        }
        /// <summary>
        /// Uses IEEE division, so a zero divisor never throws: 1 / 0 is positive infinity and 0 / 0
        /// is NaN.
        /// </summary>
        public static StackValue Divide(StackValue left, StackValue right) {
            var dividend = left.ToDouble();
            double divisor = right.ToDouble();
            return new DoubleValue(dividend / divisor);
        }
        public static StackValue Negate(StackValue source) {
            double value = source.ToDouble();
            return new DoubleValue(-value);
        }
        public override IntPtr ToIntPtr() {
            long result;
            if (IntPtr.Size == 4)
                result = (int) number;
            else
                result = (long) number;
            return new IntPtr(result);
        }
        /// <summary>
        /// Any nonzero number, negative ones included, is true.
        /// </summary>
        public override bool ToBoolean() {
            return Convert.ToBoolean(number);
        }
        public override char ToChar() {
            return (char) number;
        }
        /// <summary>
        /// Truncates toward zero into an Int64Value; with flag 64 on the source the target range is
        /// unsigned, and flag 32 on the result marks input outside the target range.
        /// </summary>
        public static StackValue ToIntegral(StackValue source) {
            double doubleValue = source.ToDouble();
            ulong result = (ulong) (long) doubleValue;
            int flags = 0;
            if ((source.GetFlags() & 64) != 0)
            {
                // The unsigned range is the open interval from -1 to 2^64, so -0.5 passes and
                // truncates to 0 while -1 sets flag 32.
                if (!(doubleValue > -1d && doubleValue < 1.8446744073709552E+19))
                    flags |= 32;
                // When the first cast lands at or above 2^63, the value is rebuilt from the part
                // above 2^63 plus the top bit: 2^63 + 2048 gives 2048, then 2048 + long.MinValue,
                // which read as ulong is 2^63 + 2048 again.
                if ((double) result >= 9.223372036854776E+18)
                    result = (ulong) ((long) (ulong) (doubleValue - 9.223372036854776E+18) + long.MinValue);
            }
            else if (!(doubleValue > -9.223372036854778E+18 && doubleValue < 9.223372036854776E+18))
            {
                // The signed check accepts doubles from -2^63 up to the largest double below 2^63,
                // since no double lies strictly between the lower bound and -2^63; 2^63 itself
                // sets flag 32.
                flags |= 32;
            }
            // SetFlags replaces whatever the new value had, so the result carries flag 32 or
            // nothing.
            StackValue converted = new Int64Value((long) result);
            converted.SetFlags(flags);
            return converted;
        }

        public override object GetValue() {
            return number;
        }

        /// <summary>
        /// The C# remainder keeps the dividend's sign, so -7 % 3 gives -1, and a zero divisor gives
        /// NaN instead of an exception.
        /// </summary>
        public static StackValue Modulo(StackValue left, StackValue right) {
            var dividend = left.ToDouble();
            var divisor = right.ToDouble();
            return new DoubleValue(dividend % divisor);
        }

        public override ulong ToUInt64() {
            return (ulong) number;
        }

        /// <summary>
        /// Reads the raw 64 bits and interprets them by flag 64: raw 18446744073709551615 gives
        /// about 1.8446744073709552E+19 when unsigned and -1 when signed.
        /// </summary>
        public static StackValue FromInteger(StackValue source) {
            ulong raw = source.ToUInt64();
            double result;
            if ((source.GetFlags() & 64) != 0)
                result = raw;
            else
                result = (long) raw;
            return new DoubleValue(result);
        }

        public static StackValue Add(StackValue left, StackValue right) {
            var value = left.ToDouble();
            double addend = right.ToDouble();
            return new DoubleValue(value + addend);
        }

        /// <summary>
        /// Encodes the outcome as an Int32Value: 8 for equal, 16 for left below right, and 0
        /// otherwise, which covers left above right and any comparison involving NaN, since both
        /// tests are false then.
        /// </summary>
        public static StackValue CompareTo(StackValue left, StackValue right) {
            double leftDouble = left.ToDouble();
            double rightDouble = right.ToDouble();
            int result = 0;
            if (leftDouble == rightDouble)
                result = 8;
            else if (leftDouble < rightDouble)
                result = 16;
            return new Int32Value(result);
        }

        public override long ToInt64() {
            return (long) number;
        }
        public override uint ToUInt32() {
            return (uint) number;
        }
        public override short ToInt16() {
            return (short) number;
        }
    }

    private sealed partial class EnumValue : ValueNode
    {
        /// <summary>
        /// Integer form of enumValue, rebuilt together with it in the constructor and in SetValue
        /// so the forwarded conversions match the enum.
        /// </summary>
        private StackValue underlying;
        private Enum enumValue;

        public EnumValue(Enum value) {
            enumValue = value;
            underlying = WrapEnum(value);
        }

        public override float ToSingle() {
            return underlying.ToSingle();
        }
        public override short ToInt16() {
            return underlying.ToInt16();
        }

        /// <summary>
        /// Chooses by the enum's underlying type: types up to 32 bits become Int32Value, with
        /// unsigned ones reinterpreted so a uint-backed 4294967295 is stored as -1, and 64-bit
        /// types become Int64Value; any other underlying type throws InvalidOperationException.
        /// </summary>
        private static StackValue WrapEnum(Enum e) {
            switch (e.GetTypeCode())
            {
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                    return new Int32Value(Convert.ToInt32(e));
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                    return new Int32Value((int) Convert.ToUInt32(e));
                case TypeCode.Int64:
                    return new Int64Value(Convert.ToInt64(e));
                case TypeCode.UInt64:
                    return new Int64Value((long) Convert.ToUInt64(e));
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Picks the pointer width at run time; on a 32-bit process only the ToUInt32 result is
        /// used.
        /// </summary>
        public override UIntPtr ToUIntPtr() {
            if (IntPtr.Size == 4)
                return new UIntPtr(ToUInt32());
            return new UIntPtr(ToUInt64());
        }

        /// <summary>
        /// Null throws ArgumentException and a non-enum object fails the cast with
        /// InvalidCastException, in both cases before either field is written.
        /// </summary>
        public override void SetValue(object value) {
            if (value == null) throw new ArgumentException();
            enumValue = (Enum) value;
            underlying = WrapEnum(enumValue);
        }

        public override int ToInt32() {
            return underlying.ToInt32();
        }

        /// <summary>
        /// Builds a new underlying value from the same enum instead of sharing the old one.
        /// </summary>
        public override StackValue Clone() {
            return new EnumValue(enumValue);
        }
        public override sbyte ToSByte() {
            return underlying.ToSByte();
        }
        public override byte ToByte() {
            return underlying.ToByte();
        }
        public override ushort ToUInt16() {
            return underlying.ToUInt16();
        }
        /// <summary>
        /// Reports the enum type, not the integer type of the underlying value.
        /// </summary>
        public override Type GetValueType() {
            return enumValue.GetType();
        }
        public override IntPtr ToIntPtr() {
            long result;
            if (IntPtr.Size == 4)
                result = ToInt32();
            else
                result = ToInt64();
            return new IntPtr(result);
        }
        public override long ToInt64() {
            return underlying.ToInt64();
        }

        public override ulong ToUInt64() {
            return underlying.ToUInt64();
        }
        public override double ToDouble() {
            return underlying.ToDouble();
        }
        public override object GetValue() {
            return enumValue;
        }
        public override uint ToUInt32() {
            return underlying.ToUInt32();
        }
    }

    private sealed partial class ExceptionHandler
    {
        private int primaryKey;
        private int secondaryKey;
        private byte kind;

        /// <summary>
        /// Holds a kind byte and two integers exactly as passed; nothing here checks them.
        /// </summary>
        public ExceptionHandler(byte kind, int first, int second) {
            this.kind = kind;
            primaryKey = first;
            secondaryKey = second;
        }

        public int GetSecondaryKey() {
            return secondaryKey;
        }

        public byte GetKind() {
            return kind;
        }

        public int GetPrimaryKey() {
            return primaryKey;
        }
    }

    /// <summary>
    /// Groups ExceptionHandler records under a pair of keys; the keys order tables through
    /// CompareTo, while records stay in the order Add appended them.
    /// </summary>
    private sealed class EntryTable
    {
        private List<ExceptionHandler> entries;
        private int secondaryKey;
        private int primaryKey;

        public EntryTable(int primaryKey, int secondaryKey) {
            this.primaryKey = primaryKey;
            this.secondaryKey = secondaryKey;
            entries = new List<ExceptionHandler>();
        }

        public int GetPrimaryKey() {
            return primaryKey;
        }
        public int GetSecondaryKey() {
            return secondaryKey;
        }

        public void Add(byte kind, int first, int second) {
            entries.Add(new ExceptionHandler(kind, first, second));
        }

        /// <summary>
        /// Returns the live list, so a caller's changes show in later reads.
        /// </summary>
        public List<ExceptionHandler> GetEntries() {
            return entries;
        }
        /// <summary>
        /// Orders by primary key ascending, then by secondary key descending, and places any table
        /// after null: for keys (1,5) and (1,9), 9.CompareTo(5) is 1, so (1,5) sorts after (1,9).
        /// </summary>
        public int CompareTo(EntryTable other) {
            if (other == null) return 1;
            var result = primaryKey.CompareTo(other.GetPrimaryKey());
            if (result == 0)
                result = other.GetSecondaryKey().CompareTo(secondaryKey);
            return result;
        }
    }

    /// <summary>
    /// Keeps values in a list whose last element is the top; SetIndex reserves the slots below
    /// limit as null placeholders.
    /// </summary>
    private sealed class OperandStack : ReaderBase
    {
        /// <summary>
        /// Height set by SetIndex and restored by TrimToLimit.
        /// </summary>
        private int limit;
        private List<StackValue> items = new List<StackValue>();

        /// <summary>
        /// Stores the GetHandler form, so a BoolValue arrives as Int32Value 1 or 0.
        /// </summary>
        public void Add(StackValue value) {
            items.Add(value.GetHandler());
        }

        /// <summary>
        /// Deletes at index limit repeatedly: with limit 2 and five items, three removals leave
        /// two.
        /// </summary>
        public void TrimToLimit() {
            while (items.Count > limit) items.RemoveAt(limit);
        }

        /// <summary>
        /// On an empty list the index is -1 and the indexer throws ArgumentOutOfRangeException; Pop
        /// fails the same way.
        /// </summary>
        public StackValue PeekLast() {
            var index = items.Count - 1;
            return items[index];
        }

        public StackValue Pop() {
            var index = items.Count - 1;
            var result = items[index];
            items.RemoveAt(index);
            return result;
        }

        /// <summary>
        /// Inserts height nulls in front of what is already there instead of clearing it, so a list
        /// of 3 given height 2 holds 5 items with nulls at 0 and 1.
        /// </summary>
        public override void SetIndex(int height) {
            limit = height;
            for (var i = 0; i < limit; i++)
                items.Insert(0, null);
        }

        /// <summary>
        /// A negative index is offset by Count - 1: with five items, -1 addresses index 3 and -4
        /// addresses 0; zero and positive indices count from the bottom.
        /// </summary>
        public StackValue SetAt(int index, StackValue value) {
            if (index < 0)
                index += items.Count - 1;
            items[index] = value;
            return value;
        }

        public StackValue GetAt(int index) {
            if (index < 0)
                index += items.Count - 1;
            return items[index];
        }

        /// <summary>
        /// Counts the placeholder nulls from SetIndex as well as pushed values.
        /// </summary>
        public override int GetIndex() {
            return items.Count;
        }
    }

    private sealed partial class BoolValue : StackValue
    {
        private bool value;

        public override StackValue Clone() {
            return new BoolValue(value);
        }
        /// <summary>
        /// Converts rather than returning itself, because BoolValue is not a ValueNode.
        /// </summary>
        public override ValueNode GetHandler() {
            return new Int32Value(ToInt32());
        }
        public override object GetValue() {
            return value;
        }
        public override int ToInt32() {
            return value ? 1 : 0;
        }
        /// <summary>
        /// Convert.ToBoolean turns null into false, nonzero numbers into true and accepts the
        /// strings True and False; other input throws FormatException or InvalidCastException.
        /// </summary>
        public override void SetValue(object value) {
            this.value = Convert.ToBoolean(value);
        }
        public BoolValue(bool value) {
            this.value = value;
        }
    }
}
