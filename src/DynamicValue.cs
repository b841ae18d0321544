/*
 * Declares the base StackValue contract, the plain integer and pointer values the operand stack
 * holds, and a wrapper that places memory barriers around another value. Each StackValue carries
 * an integer flag word that conversion helpers read and write, and any conversion a subclass does
 * not override throws InvalidOperationException. Int32Value and Int64Value convert by plain C#
 * casts, so narrowing keeps the low bits. The static UInt32Value and UInt64Value helpers read a
 * source's raw 64 bits, narrow them into an Int32Value or Int64Value, and set flag 32 on the
 * result when the range chosen by the source's flag 64 is exceeded.
 */
using System;
using System.Reflection;
using System.Threading;

public partial class DynamicValue
{
    private sealed partial class SynchronizedValue : ValueNode
    {
        /// <summary>
        /// Wrapped value; reads call it before a full fence and writes call it after one, so later
        /// memory operations cannot move before a read and earlier ones cannot move after a write.
        /// Being a ValueNode, the wrapper itself is what gets pushed.
        /// </summary>
        private StackValue inner;

        public SynchronizedValue(StackValue inner) {
            this.inner = inner;
        }

        /// <summary>
        /// Forwards with no fence, unlike ToBoolean; GetValueType below does the same.
        /// </summary>
        public override bool IsNonZero() {
            return inner.IsNonZero();
        }

        public override Type GetValueType() {
            return inner.GetValueType();
        }
        public override object GetValue() {
            var value = inner.GetValue();
            Thread.MemoryBarrier();
            return value;
        }
        public override void SetValue(object value) {
            Thread.MemoryBarrier();
            inner.SetValue(value);
        }
        public override float ToSingle() {
            var result = inner.ToSingle();
            Thread.MemoryBarrier();
            return result;
        }
        public override byte ToByte() {
            var value = inner.ToByte();
            Thread.MemoryBarrier();
            return value;
        }
        public override object GetFieldValue(FieldInfo fi) {
            var result = inner.GetFieldValue(fi);
            Thread.MemoryBarrier();
            return result;
        }
        public override ulong ToUInt64() {
            var value = inner.ToUInt64();
            Thread.MemoryBarrier();
            return value;
        }
        public override sbyte ToSByte() {
            var value = inner.ToSByte();
            Thread.MemoryBarrier();
            return value;
        }
        public override short ToInt16() {
            var result = inner.ToInt16();
            Thread.MemoryBarrier();
            return result;
        }
        public override long ToInt64() {
            var value = inner.ToInt64();
            Thread.MemoryBarrier();
            return value;
        }
        /// <summary>
        /// Unlike the plain values, a wrapper cannot be copied, so any code that clones stack
        /// values fails on one.
        /// </summary>
        public override StackValue Clone() {
            throw new InvalidOperationException();
        }
        public override uint ToUInt32() {
            var value = inner.ToUInt32();
            Thread.MemoryBarrier();
            return value;
        }
        public override bool ToBoolean() {
            var result = inner.ToBoolean();
            Thread.MemoryBarrier();
            return result;
        }

        /// <summary>
        /// Fences once before delegating; the inner value's read, field change and write-back then
        /// run without a fence between them.
        /// </summary>
        public override void SetFieldValue(FieldInfo field, object value) {
            Thread.MemoryBarrier();
            inner.SetFieldValue(field, value);
        }
        public override double ToDouble() {
            var value = inner.ToDouble();
            Thread.MemoryBarrier();
            return value;
        }
        public override ushort ToUInt16() {
            var value = inner.ToUInt16();
            Thread.MemoryBarrier();
            return value;
        }
        public override int ToInt32() {
            var result = inner.ToInt32();
            Thread.MemoryBarrier();
            return result;
        }
    }

    /// <summary>
    /// Subclasses supply storage through GetValue and SetValue and override only the conversions
    /// they support.
    /// </summary>
    private abstract class StackValue
    {
        /// <summary>
        /// Starts at 0 for every new instance; none of the Clone methods shown copy it.
        /// </summary>
        private int flags;

        public int GetFlags() {
            return flags;
        }
        /// <summary>
        /// Overwrites the whole word rather than adding bits.
        /// </summary>
        public void SetFlags(int flags) {
            this.flags = flags;
        }

        /// <summary>
        /// The form a value takes when pushed onto OperandStack; ValueNode returns itself,
        /// BoolValue converts to Int32Value.
        /// </summary>
        public abstract ValueNode GetHandler();
        public abstract StackValue Clone();
        public abstract object GetValue();
        public abstract void SetValue(object value);

        /// <summary>
        /// Derived from the boxed value, so a null GetValue result makes this throw
        /// NullReferenceException.
        /// </summary>
        public virtual Type GetValueType() {
            return GetValue().GetType();
        }
        /// <summary>
        /// Defaults to ToBoolean, so a value without a ToBoolean override throws here as well.
        /// </summary>
        public virtual bool IsNonZero() {
            return ToBoolean();
        }
        /// <summary>
        /// Reads through FieldInfo from whatever GetValue returns.
        /// </summary>
        public virtual object GetFieldValue(FieldInfo field) {
            return field.GetValue(GetValue());
        }
        /// <summary>
        /// Sets the field on the boxed value and writes the box back, so a struct held in a slot
        /// or an array element changes too.
        /// </summary>
        public virtual void SetFieldValue(FieldInfo field, object value) {
            var box = GetValue();
            field.SetValue(box, value);
            SetValue(box);
        }

        // An operation that a value does not support throws InvalidOperationException.
        public virtual bool ToBoolean() {
            throw new InvalidOperationException();
        }
        public virtual char ToChar() {
            throw new InvalidOperationException();
        }
        public virtual sbyte ToSByte() {
            throw new InvalidOperationException();
        }
        public virtual byte ToByte() {
            throw new InvalidOperationException();
        }
        public virtual short ToInt16() {
            throw new InvalidOperationException();
        }
        public virtual ushort ToUInt16() {
            throw new InvalidOperationException();
        }
        public virtual int ToInt32() {
            throw new InvalidOperationException();
        }
        public virtual uint ToUInt32() {
            throw new InvalidOperationException();
        }
        public virtual long ToInt64() {
            throw new InvalidOperationException();
        }
        public virtual ulong ToUInt64() {
            throw new InvalidOperationException();
        }
        public virtual float ToSingle() {
            throw new InvalidOperationException();
        }
        public virtual double ToDouble() {
            throw new InvalidOperationException();
        }
        public virtual IntPtr ToIntPtr() {
            throw new InvalidOperationException();
        }
        public virtual UIntPtr ToUIntPtr() {
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Narrower and unsigned conversions reinterpret the low bits, so -1 gives 255 as a byte and
    /// 4294967295 as a uint.
    /// </summary>
    private sealed class Int32Value : ValueNode
    {
        private int value;

        public Int32Value(int value) {
            this.value = value;
        }

        public override object GetValue() {
            return value;
        }
        /// <summary>
        /// Convert.ToInt32 rounds fractional input to the nearest even integer, so 2.5 stores 2,
        /// and throws OverflowException outside the int range.
        /// </summary>
        public override void SetValue(object value) {
            this.value = Convert.ToInt32(value);
        }
        public override StackValue Clone() {
            return new Int32Value(value);
        }
        public override bool ToBoolean() {
            return value != 0;
        }
        public override sbyte ToSByte() {
            return (sbyte) value;
        }
        public override byte ToByte() {
            return (byte) value;
        }
        public override short ToInt16() {
            return (short) value;
        }
        public override ushort ToUInt16() {
            return (ushort) value;
        }
        public override int ToInt32() {
            return value;
        }
        public override uint ToUInt32() {
            return (uint) value;
        }
        public override long ToInt64() {
            return value;
        }
        public override ulong ToUInt64() {
            // Sign-extends, so -1 reads as 18446744073709551615.
            return (ulong) value;
        }
        /// <summary>
        /// Large values lose precision: 16777217 converts to 16777216.
        /// </summary>
        public override float ToSingle() {
            return value;
        }
        public override double ToDouble() {
            return value;
        }
        public override IntPtr ToIntPtr() {
            return new IntPtr(value);
        }
    }

    /// <summary>
    /// ToInt32 keeps only the low 32 bits, so 4294967297 gives 1.
    /// </summary>
    private sealed class Int64Value : ValueNode
    {
        private long value;

        public Int64Value(long value) {
            this.value = value;
        }

        public override object GetValue() {
            return value;
        }
        /// <summary>
        /// Convert.ToInt64 accepts boxed numbers of any width and throws OverflowException for a
        /// ulong above long.MaxValue.
        /// </summary>
        public override void SetValue(object value) {
            this.value = Convert.ToInt64(value);
        }
        public override StackValue Clone() {
            return new Int64Value(value);
        }
        public override bool ToBoolean() {
            return value != 0;
        }
        public override sbyte ToSByte() {
            return (sbyte) value;
        }
        public override byte ToByte() {
            return (byte) value;
        }
        public override short ToInt16() {
            return (short) value;
        }
        public override ushort ToUInt16() {
            return (ushort) value;
        }
        public override int ToInt32() {
            return (int) value;
        }
        public override uint ToUInt32() {
            return (uint) value;
        }
        public override long ToInt64() {
            return value;
        }
        public override ulong ToUInt64() {
            return (ulong) value;
        }
        public override float ToSingle() {
            return value;
        }
        /// <summary>
        /// Values beyond 2^53 round to the nearest representable double.
        /// </summary>
        public override double ToDouble() {
            return value;
        }
        public override IntPtr ToIntPtr() {
            // On a 32-bit process the value is cut to int first, as in DoubleValue.ToIntPtr.
            if (IntPtr.Size == 4)
                return new IntPtr((int) value);
            return new IntPtr(value);
        }
    }

    /// <summary>
    /// Overrides no conversion, so every ToXxx call falls through to the throwing defaults.
    /// </summary>
    private sealed class IntPtrValue : ValueNode
    {
        private IntPtr address;

        public IntPtrValue(IntPtr address) {
            this.address = address;
        }

        public override object GetValue() {
            return address;
        }
        /// <summary>
        /// Unboxes directly, so only a boxed IntPtr is accepted and anything else throws
        /// InvalidCastException.
        /// </summary>
        public override void SetValue(object value) {
            address = (IntPtr) value;
        }
        public override StackValue Clone() {
            return new IntPtrValue(address);
        }
    }

    private static class UInt32Value
    {
        /// <summary>
        /// Flag 64 on the source selects the unsigned range: with it, raw values above
        /// uint.MaxValue set flag 32; without it, values above int.MaxValue do.
        /// </summary>
        public static StackValue ReadValue(StackValue source) {
            var raw = source.ToUInt64();
            var limit = (source.GetFlags() & 64) != 0 ? uint.MaxValue : (ulong) int.MaxValue;
            // Keeps the low 32 bits whatever the range: raw 3000000000 is stored as -1294967296,
            // flagged with 32 only when flag 64 is absent.
            StackValue result = new Int32Value((int) (uint) raw);
            result.SetFlags(raw > limit ? 32 : 0);
            return result;
        }
    }

    private static class UInt64Value
    {
        /// <summary>
        /// With flag 64 no raw value overflows; without it, values above long.MaxValue set flag 32.
        /// </summary>
        public static StackValue ConvertToSigned(StackValue source) {
            var raw = source.ToUInt64();
            var overflows = (source.GetFlags() & 64) == 0 && raw > long.MaxValue;
            // Reinterprets all 64 bits, so raw 18446744073709551615 becomes -1, unflagged when
            // flag 64 is set.
            StackValue result = new Int64Value((long) raw);
            result.SetFlags(overflows ? 32 : 0);
            return result;
        }
    }
}
