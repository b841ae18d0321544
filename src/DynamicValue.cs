using System;
using System.Reflection;
using System.Threading;

public partial class DynamicValue
{
    private sealed partial class SynchronizedValue : ValueNode
    {
        /// <summary>
        /// Every read and write goes to this wrapped value, and the wrapper keeps no copy of its
        /// own.
        /// </summary>
        private StackValue inner;

        /// <summary>
        /// IsNonZero and GetValueType pass straight through to the inner value without a fence.
        /// </summary>
        public override bool IsNonZero() {
            return inner.IsNonZero();
        }

        public override Type GetValueType() {
            return inner.GetValueType();
        }
        public override void SetValue(object value) {
            // The full fence comes before the write, so earlier memory accesses of this thread
            // cannot move past the inner store.
            Thread.MemoryBarrier();
            inner.SetValue(value);
        }
        public override float ToSingle() {
            // Reads take the inner value first and fence afterwards, so later accesses cannot move
            // ahead of the read.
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
        public override StackValue Clone() {
            // A synchronized wrapper cannot be cloned; this always throws
            // InvalidOperationException.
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
}
