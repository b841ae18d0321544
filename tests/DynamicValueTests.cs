/*
 * xUnit facts that drive DynamicValue's typed slots, operand stack, conversions, double
 * arithmetic, reference values, entry tables and pinning, then assert values, raw 64-bit patterns
 * and flag words. In the conversion and arithmetic facts, inputs carrying flag 64 are read as
 * unsigned, and flag 32 on a result marks overflow. The nested classes share no state;
 * ReferenceTests keeps its own stack field so that a FieldLoad can write through it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

public partial class DynamicValue
{
    /// <summary>
    /// Its one member has all 32 bits set, so reading it as Int32 yields -1.
    /// </summary>
    public enum Wide : uint { Max = uint.MaxValue }

    /// <summary>
    /// A mutable struct, so a field written through an ArrayElement is only visible if it lands in
    /// the array's own storage.
    /// </summary>
    public struct Point
    {
        public int X;
    }

    public class SlotTests
    {
        [Fact]
        public void SlotsReadBackInOtherWidthsAndClone() {
            StackValue slot = new ByteValue(0);
            // The int 200 is stored into a byte slot, which must convert it to the slot's type.
            slot.SetValue(200);
            Assert.Equal((byte) 200, slot.Clone().GetValue());
            // Reading the same bits as signed gives 200 - 256 = -56.
            Assert.Equal((sbyte) -56, slot.ToSByte());
            Assert.Equal(typeof(byte), slot.GetValueType());
            // Narrow signed values sign-extend: -1 as SByte becomes 0xFFFF, and -1 as Int16
            // becomes 0xFFFFFFFF.
            Assert.Equal((ushort) 65535, new SByteValue(-1).ToUInt16());
            Assert.Equal(4294967295u, new Int16Value(-1).Clone().ToUInt32());
            Assert.Equal((ushort) 65535, new UInt16Value(65535).Clone().GetValue());
            Assert.Equal(1, new BoolValue(true).Clone().ToInt32());
            Assert.Equal(DayOfWeek.Friday, new EnumValue(DayOfWeek.Friday).Clone().GetValue());
            Assert.Equal(5L, new EnumValue(DayOfWeek.Friday).ToInt64());
            Assert.Equal('\u0002', new DoubleValue(2.75).Clone().ToChar());
            Assert.Equal((short) 7, new UIntPtrValue(new UIntPtr(7)).Clone().ToInt16());
            var method = typeof(SlotTests).GetMethod(nameof(SlotsReadBackInOtherWidthsAndClone));
            Assert.Same(method, new MethodValue(method).Clone().GetValue());
            Assert.Equal("x", new ObjectValue("x").Clone().GetValue());
            Assert.Equal(18446744073709551615UL, new Int32Value(-1).Clone().ToUInt64());
            // Only the low 32 bits survive: 0x1_00000001 reads as 1.
            Assert.Equal(1, new Int64Value(0x100000001L).Clone().ToInt32());
        }

        [Fact]
        public void UnsupportedAndOutOfRangeValuesThrow() {
            Assert.Equal(-1, new EnumValue(Wide.Max).ToInt32());
            Assert.Throws<ArgumentException>(() => new EnumValue(Wide.Max).SetValue(null));
            // 70000 exceeds UInt16's 65535, so the store throws instead of wrapping.
            Assert.Throws<OverflowException>(() => new UInt16Value(0).SetValue(70000));
            // A bool slot has no double reading.
            Assert.Throws<InvalidOperationException>(() => new BoolValue(true).ToDouble());
        }
    }

    public class StackTests
    {
        [Fact]
        public unsafe void ValuesArePushedAsTheirHandlers() {
            var stack = new OperandStack();
            // Pushes start at slot 2, so slots 0 and 1 stay null, and four pushes leave the height
            // at 6.
            stack.SetIndex(2);
            // Bool and SByte are widened and pushed as Int32Value, with true stored as 1.
            stack.Add(new BoolValue(true));
            stack.Add(new SByteValue(-3));
            // A pointer is pushed as an IntPtrValue that carries the same address.
            stack.Add(new PointerValue(Pointer.Box((void*) 1234, typeof(int*)), typeof(int)));
            var top = new DoubleValue(1.5);
            stack.Add(top);
            Assert.Equal(6, stack.GetIndex());
            Assert.Null(stack.GetAt(0));
            Assert.Equal(1, Assert.IsType<Int32Value>(stack.GetAt(2)).ToInt32());
            Assert.Equal(-3, Assert.IsType<Int32Value>(stack.GetAt(3)).ToInt32());
            // At height 6, offset -1 resolves to slot 4, one below the top value in slot 5.
            Assert.Equal(new IntPtr(1234), Assert.IsType<IntPtrValue>(stack.GetAt(-1)).GetValue());
            Assert.Same(top, stack.PeekLast());
            stack.SetAt(-1, top);
            Assert.Same(top, stack.GetAt(4));
            Assert.Same(top, stack.Pop());
            // After the pop the height is 5, and trimming returns it to 2, the height set before
            // the pushes.
            stack.TrimToLimit();
            Assert.Equal(2, stack.GetIndex());
        }
    }

    public class ConversionTests
    {
        /// <summary>
        /// Returns the same instance so a flagged input can be built inline.
        /// </summary>
        private static StackValue Flagged(StackValue value, int flags) {
            value.SetFlags(flags);
            return value;
        }

        /// <summary>
        /// Compares the raw 64-bit pattern, so signed results are checked through their
        /// two's-complement bits.
        /// </summary>
        private static void AssertResult(ulong raw, int flags, StackValue result) {
            Assert.Equal(raw, result.ToUInt64());
            Assert.Equal(flags, result.GetFlags());
        }

        [Fact]
        public void CheckedConversionsSetOverflowFlag() {
            // With flag 64 set, 1e19 fits an unsigned 64-bit integer, so no overflow is flagged.
            AssertResult(10000000000000000000UL, 0, DoubleValue.ToIntegral(Flagged(new DoubleValue(1e19), 64)));
            // 40000 wraps to 40000 - 65536 = -25536 and raises flag 32.
            AssertResult(unchecked((ulong) -25536), 32, Int16Value.ToShortValue(new Int32Value(40000)));
            // An unflagged source is range-checked as signed, so 200 keeps its bits but still
            // raises 32, while 127 does not.
            AssertResult(200, 32, ByteValue.ToByteValue(new Int32Value(200)));
            AssertResult(unchecked((ulong) -56), 32, SByteValue.ToSByteValue(new Int32Value(200)));
            // -1 becomes all ones either way, but flag 32 is raised only when the source lacks
            // flag 64.
            AssertResult(ulong.MaxValue, 32, UIntPtrValue.ToNativeValue(new Int32Value(-1)));
            AssertResult(ulong.MaxValue, 0, UIntPtrValue.ToNativeValue(Flagged(new Int32Value(-1), 64)));
        }

        [Fact]
        public void OverflowLimits() {
            Assert.Equal(0, SByteValue.ToSByteValue(new Int32Value(127)).GetFlags());
            Assert.Equal(32, SByteValue.ToSByteValue(new Int32Value(128)).GetFlags());
            Assert.Equal(0, ByteValue.ToByteValue(Flagged(new Int32Value(255), 64)).GetFlags());
            Assert.Equal(32, ByteValue.ToByteValue(Flagged(new Int32Value(256), 64)).GetFlags());
            Assert.Equal(0, ByteValue.ToByteValue(new Int32Value(127)).GetFlags());
            Assert.Equal(32, Int16Value.ToShortValue(new Int32Value(32768)).GetFlags());
            Assert.Equal(0, Int16Value.ToShortValue(new Int32Value(32767)).GetFlags());
            // Unsigned conversion truncates -0.5 to 0 without overflow, while -1 and 2^64
            // overflow.
            AssertResult(0, 0, DoubleValue.ToIntegral(Flagged(new DoubleValue(-0.5), 64)));
            Assert.Equal(32, DoubleValue.ToIntegral(Flagged(new DoubleValue(-1), 64)).GetFlags());
            Assert.Equal(32, DoubleValue.ToIntegral(Flagged(new DoubleValue(18446744073709551616d), 64)).GetFlags());
            // -2^63 is the signed minimum, so its pattern is 1 << 63 with no flag; +2^63 is one
            // past the signed maximum.
            AssertResult(1UL << 63, 0, DoubleValue.ToIntegral(new DoubleValue(-9223372036854775808d)));
            Assert.Equal(32, DoubleValue.ToIntegral(new DoubleValue(9223372036854775808d)).GetFlags());
        }
    }

    public class ArithmeticTests
    {
        [Fact]
        public void DoubleArithmetic() {
            StackValue a = new DoubleValue(7.5), b = new DoubleValue(2);
            Assert.Equal(9.5, DoubleValue.Add(a, b).ToDouble());
            Assert.Equal(15d, DoubleValue.Multiply(a, b).ToDouble());
            Assert.Equal(3.75, DoubleValue.Divide(a, b).ToDouble());
            // Remainder keeps the dividend's fraction: 7.5 - 3 * 2 = 1.5.
            Assert.Equal(1.5, DoubleValue.Modulo(a, b).ToDouble());
            Assert.Equal(-7.5, DoubleValue.Negate(a).ToDouble());
            Assert.Equal(3d, DoubleValue.FromValue(new Int32Value(3)).ToDouble());
            Assert.Equal(-1d, DoubleValue.FromInteger(new Int32Value(-1)).ToDouble());
            StackValue unsigned = new Int32Value(-1);
            unsigned.SetFlags(64);
            // With flag 64 the all-ones pattern is read as 2^64 - 1 rather than -1.
            Assert.Equal(18446744073709551615d, DoubleValue.FromInteger(unsigned).ToDouble());
        }

        [Fact]
        public void CompareToCodes() {
            // Results are bit codes: 8 for equal, 16 for less, 0 for greater or when either side
            // is NaN.
            StackValue one = new DoubleValue(1), two = new DoubleValue(2), nan = new DoubleValue(double.NaN);
            Assert.Equal(8, DoubleValue.CompareTo(one, new DoubleValue(1)).ToInt32());
            Assert.Equal(16, DoubleValue.CompareTo(one, two).ToInt32());
            Assert.Equal(0, DoubleValue.CompareTo(two, one).ToInt32());
            Assert.Equal(0, DoubleValue.CompareTo(nan, one).ToInt32());
            Assert.Equal(0, DoubleValue.CompareTo(one, nan).ToInt32());
        }
    }

    public class ReferenceTests
    {
        /// <summary>
        /// Reached by reflection from the FieldLoad below.
        /// </summary>
        private OperandStack stack = new OperandStack();

        [Fact]
        public void ReferencesWriteThrough() {
            var bytes = new byte[2];
            var element = new ArrayElement(bytes, 1);
            element.SetValue(200);
            Assert.Equal((byte) 200, bytes[1]);
            var copy = new ObjectValue(null);
            // The ObjectValue ends up holding a byte, the array's element type, not the long that
            // was passed in.
            new PairValue(element.Clone(), copy).SetValue(7L);
            Assert.Equal((byte) 7, copy.GetValue());
            var height = new FieldLoad(typeof(ReferenceTests).GetField("stack", BindingFlags.NonPublic | BindingFlags.Instance), this);
            // After the int is assigned through the field, the field's stack reports height 3, and
            // a clone reads 3 back.
            height.SetValue(3);
            Assert.Equal(3, stack.GetIndex());
            Assert.Equal(3, height.Clone().GetValue());
        }

        [Fact]
        public void SynchronizedValuePassesToInner() {
            var points = new Point[1];
            var x = typeof(Point).GetField("X");
            var synchronized = new SynchronizedValue(new ArrayElement(points, 0));
            // Field reads and writes are forwarded to the wrapped array element, so they reach
            // points[0] itself.
            synchronized.SetFieldValue(x, 5);
            Assert.Equal(5, points[0].X);
            Assert.Equal(5, synchronized.GetFieldValue(x));
            synchronized.SetValue(new Point());
            Assert.Equal(0, ((Point) synchronized.GetValue()).X);
            // Cloning the wrapper is refused rather than copied.
            Assert.Throws<InvalidOperationException>(() => synchronized.Clone());
            // 300 does not fit a byte element, so the store throws.
            Assert.Throws<OverflowException>(() => new ArrayElement(new byte[1], 0).SetValue(300));
        }
    }

    public class TableTests
    {
        [Fact]
        public void TablesSortAndHoldEntries() {
            var tables = new List<EntryTable> { new EntryTable(1, 5), new EntryTable(1, 9), new EntryTable(0, 0) };
            // Ordering is by the first key ascending, then by the secondary key descending: (0,0),
            // (1,9), (1,5).
            tables.Sort((a, b) => a.CompareTo(b));
            Assert.Equal(new[] { 0, 9, 5 }, tables.ConvertAll(t => t.GetSecondaryKey()));
            // Any table sorts after null.
            Assert.Equal(1, tables[0].CompareTo(null));
            tables[0].Add(2, 10, 20);
            var entry = Assert.Single(tables[0].GetEntries());
            Assert.Equal((2, 10, 20), (entry.GetKind(), entry.GetPrimaryKey(), entry.GetSecondaryKey()));
        }
    }

    public class PinningTests
    {
        [Fact]
        public void PinnedArrayReadsThroughItsAddressUntilDispose() {
            // Pin keeps the array at a fixed address until the scope is disposed; a second Dispose
            // must not throw.
            var scope = new ArgumentScope();
            var pinned = PinArray(scope);
            GC.Collect();
            Assert.True(pinned.IsAlive);
            scope.Dispose();
            scope.Dispose();
            GC.Collect();
            Assert.False(pinned.IsAlive);
        }

        /// <summary>
        /// Without inlining, no stack slot in the caller holds the array, so only the pin keeps it
        /// alive across GC.Collect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference PinArray(ArgumentScope scope) {
            var array = new[] { 1, 2, 3 };
            // Offset 4 skips the first 4-byte int and reads the second element, 2.
            Assert.Equal(2, Marshal.ReadInt32(scope.Pin(array), 4));
            return new WeakReference(array);
        }
    }
}
