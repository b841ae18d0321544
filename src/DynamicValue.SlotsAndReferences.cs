/*
 * Wraps single runtime values (narrow integers, native-sized unsigned integers, pointers, methods
 * and plain objects) and accessors that read and write through an array slot, a reader object held
 * in a field, or a linked pair of values. Each value class has GetValue/SetValue for boxed access
 * and Clone for an independent wrapper. The narrow integer types widen to an Int32Value in
 * GetHandler. Static helpers narrow another value's ToUInt64 reading to 8 or 16 bits and set flag
 * 32 when it exceeds a limit. ArgumentScope pins objects for native calls and releases all of them
 * together when disposed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class DynamicValue
{
	private sealed partial class UInt16Value : DynamicValue.StackValue
	{
		private ushort value;

		public override int ToInt32()
		{
			return this.value;
		}

		/// <summary>
		/// Convert.ToUInt16 throws OverflowException for numbers outside 0..65535, such as -1 or
		/// 70000, and FormatException for non-numeric strings, so a failed write leaves the old
		/// value in place.
		/// </summary>
		public override void SetValue(object value)
		{
			this.value = Convert.ToUInt16(value);
		}

		public override uint ToUInt32()
		{
			return this.value;
		}

		public override ushort ToUInt16()
		{
			return this.value;
		}

		/// <summary>
		/// Zero-extends into an Int32Value, so 65535 stays 65535 and never turns into -1.
		/// </summary>
		public override DynamicValue.ValueNode GetHandler()
		{
			return new DynamicValue.Int32Value(this.ToInt32());
		}

		/// <summary>
		/// The copy holds the current number by value, so a later SetValue on either instance does
		/// not affect the other.
		/// </summary>
		public override DynamicValue.StackValue Clone()
		{
			return new DynamicValue.UInt16Value(this.value);
		}

		public override object GetValue()
		{
			return this.value;
		}

		public UInt16Value(ushort value)
		{
			this.value = value;
		}
	}

	/// <summary>
	/// Points at one live slot of an array rather than holding a copy, so writes made elsewhere to
	/// that slot show up in GetValue and the other way round.
	/// </summary>
	private sealed class ArrayElement : DynamicValue.MemberAccessor
	{
		public override Type GetValueType()
		{
			return this.array.GetType().GetElementType();
		}

		public override void SetValue(object value)
		{
			// Array.SetValue accepts only the exact element type or a widening primitive
			// conversion, so a boxed int written into a short[] would fail without this step;
			// Convert narrows it instead and throws OverflowException if the value does not fit.
			// Element types not listed here, such as bool, float or reference types, pass through
			// unchanged.
			switch (Type.GetTypeCode(this.GetValueType()))
			{
			case TypeCode.Char:
				value = Convert.ToChar(value);
				break;
			case TypeCode.SByte:
				value = Convert.ToSByte(value);
				break;
			case TypeCode.Byte:
				value = Convert.ToByte(value);
				break;
			case TypeCode.Int16:
				value = Convert.ToInt16(value);
				break;
			case TypeCode.UInt16:
				value = Convert.ToUInt16(value);
				break;
			case TypeCode.Int32:
				value = Convert.ToInt32(value);
				break;
			case TypeCode.UInt32:
				value = Convert.ToUInt32(value);
				break;
			case TypeCode.Int64:
				value = Convert.ToInt64(value);
				break;
			case TypeCode.UInt64:
				value = Convert.ToUInt64(value);
				break;
			default:
				break;
			}
			// An index outside the array's bounds throws here and on GetValue, not when the
			// accessor is built.
			this.array.SetValue(value, this.index);
		}

		public override object GetValue()
		{
			return this.array.GetValue(this.index);
		}

		public override DynamicValue.StackValue Clone()
		{
			// The clone refers to the same array and index, so both objects address the same slot.
			return new DynamicValue.ArrayElement(this.array, this.index);
		}

		public ArrayElement(Array array, int index)
		{
			this.array = array;
			this.index = index;
		}

		private Array array;

		private int index;
	}

	private abstract class MemberAccessor : DynamicValue.ValueNode
	{
		/// <summary>
		/// Reports non-zero for every accessor, whatever value is currently stored behind it.
		/// </summary>
		public override bool IsNonZero()
		{
			return true;
		}
	}

	private sealed partial class Int16Value : DynamicValue.StackValue
	{
		private short value;

		public Int16Value(short value)
		{
			this.value = value;
		}

		public override Type GetValueType()
		{
			return typeof(short);
		}

		public override short ToInt16()
		{
			return this.value;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.value;
		}

		public override int ToInt32()
		{
			return this.value;
		}

		public override uint ToUInt32()
		{
			return (uint)this.value;
		}

		public override byte ToByte()
		{
			return (byte)this.value;
		}

		/// <summary>
		/// Unlike ToByteValue, flag 64 is not checked here. Example: a raw value of 40000 exceeds
		/// 32767, so flag 32 is set, and the cast keeps the low 16 bits, giving -25536, which is
		/// sign-extended into the Int32Value.
		/// </summary>
		public static DynamicValue.StackValue ToShortValue(DynamicValue.StackValue source)
		{
			ulong raw = source.ToUInt64();
			int flags = 0;
			if (raw > (ulong)short.MaxValue)
			{
				flags |= 32;
			}
			DynamicValue.StackValue result = new DynamicValue.Int32Value((short)raw);
			result.SetFlags(flags);
			return result;
		}

		public override DynamicValue.StackValue Clone()
		{
			return new DynamicValue.Int16Value(this.value);
		}

		public override DynamicValue.ValueNode GetHandler()
		{
			return new DynamicValue.Int32Value(this.ToInt32());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.value;
		}

		public override object GetValue()
		{
			return this.value;
		}

		public override void SetValue(object value)
		{
			this.value = Convert.ToInt16(value);
		}
	}

	private sealed class ByteValue : DynamicValue.StackValue
	{
		public override ushort ToUInt16()
		{
			return this.value;
		}

		public override object GetValue()
		{
			return this.value;
		}

		/// <summary>
		/// The limit depends on flag 64 of the source: when it is set, values above 255 get flag
		/// 32; otherwise values above 127 do. Example: a raw value of 200 gets flag 32 without flag
		/// 64 and no flag with it, and in both cases 200 is stored.
		/// </summary>
		public static DynamicValue.StackValue ToByteValue(DynamicValue.StackValue source)
		{
			ulong raw = source.ToUInt64();
			bool isUnsigned = (source.GetFlags() & 64) != 0;
			int flags = 0;
			if (isUnsigned)
			{
				if (raw > byte.MaxValue)
				{
					flags |= 32;
				}
			}
			else if (raw > (ulong)sbyte.MaxValue)
			{
				flags |= 32;
			}
			// The cast keeps the low 8 bits and zero-extends them, so 300 becomes 44.
			DynamicValue.StackValue result = new DynamicValue.Int32Value((byte)raw);
			result.SetFlags(flags);
			return result;
		}

		public override int ToInt32()
		{
			return this.value;
		}

		public override byte ToByte()
		{
			return this.value;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.value;
		}

		public override DynamicValue.ValueNode GetHandler()
		{
			return new DynamicValue.Int32Value(this.ToInt32());
		}

		public override Type GetValueType()
		{
			return typeof(byte);
		}

		public override DynamicValue.StackValue Clone()
		{
			return new DynamicValue.ByteValue(this.value);
		}

		public override short ToInt16()
		{
			return this.value;
		}

		public override uint ToUInt32()
		{
			return this.value;
		}

		public override void SetValue(object value)
		{
			this.value = Convert.ToByte(value);
		}

		public ByteValue(byte value)
		{
			this.value = value;
		}

		private byte value;
	}

	private sealed partial class UIntPtrValue : DynamicValue.ValueNode
	{
		/// <summary>
		/// A signed mirror of address sized to the platform pointer. The constructor and SetValue
		/// rebuild it together with address, and every numeric conversion except ToUIntPtr reads
		/// from it.
		/// </summary>
		private DynamicValue.StackValue inner;

		private UIntPtr address;

		public UIntPtrValue(UIntPtr address)
		{
			this.address = address;
			this.inner = DynamicValue.UIntPtrValue.FromUIntPtr(address);
		}

		public override byte ToByte()
		{
			return this.inner.ToByte();
		}

		public override object GetValue()
		{
			return this.address;
		}

		public override void SetValue(object value)
		{
			// The argument must be a boxed UIntPtr; any other type throws InvalidCastException
			// before either field changes.
			this.address = (UIntPtr)value;
			this.inner = DynamicValue.UIntPtrValue.FromUIntPtr(this.address);
		}

		public override int ToInt32()
		{
			return this.inner.ToInt32();
		}

		public override IntPtr ToIntPtr()
		{
			return this.inner.ToIntPtr();
		}

		/// <summary>
		/// The bits are reinterpreted, not range-checked. On a 32-bit process 0xFFFFFFFF becomes
		/// the Int32Value -1, and on 64-bit the top bit likewise turns into a negative long.
		/// </summary>
		private static DynamicValue.StackValue FromUIntPtr(UIntPtr value)
		{
			if (IntPtr.Size == 4)
			{
				return new DynamicValue.Int32Value((int)value.ToUInt32());
			}
			return new DynamicValue.Int64Value((long)value.ToUInt64());
		}

		public override double ToDouble()
		{
			return this.inner.ToDouble();
		}

		public override DynamicValue.StackValue Clone()
		{
			return new DynamicValue.UIntPtrValue(this.address);
		}

		/// <summary>
		/// Picks the 64-bit or 32-bit helper from IntPtr.Size, so the same input can give a value
		/// of a different width depending on the process.
		/// </summary>
		public static DynamicValue.StackValue ToNativeValue(DynamicValue.StackValue source)
		{
			if (IntPtr.Size != 4)
			{
				return DynamicValue.UInt64Value.ConvertToSigned(source);
			}
			return DynamicValue.UInt32Value.ReadValue(source);
		}

		public override long ToInt64()
		{
			return this.inner.ToInt64();
		}

		public override short ToInt16()
		{
			return this.inner.ToInt16();
		}

		public override uint ToUInt32()
		{
			return this.inner.ToUInt32();
		}

		public override float ToSingle()
		{
			return this.inner.ToSingle();
		}

		public override UIntPtr ToUIntPtr()
		{
			return this.address;
		}

		public override Type GetValueType()
		{
			return typeof(UIntPtr);
		}

		public override ushort ToUInt16()
		{
			return this.inner.ToUInt16();
		}

		public override sbyte ToSByte()
		{
			return this.inner.ToSByte();
		}

		/// <summary>
		/// Compares the stored address directly rather than going through inner, so only a zero
		/// address is false.
		/// </summary>
		public override bool ToBoolean()
		{
			return this.address != UIntPtr.Zero;
		}

		public override ulong ToUInt64()
		{
			return this.inner.ToUInt64();
		}
	}

	private sealed partial class FieldLoad : DynamicValue.MemberAccessor
	{
		private object target;

		private FieldInfo field;

		public FieldLoad(FieldInfo field, object target)
		{
			this.field = field;
			this.target = target;
		}

		/// <summary>
		/// Reads the field on every call, so if a different reader is stored in the field, later
		/// reads and writes use it. The field must hold a ReaderBase and value must be a boxed int,
		/// otherwise the casts throw InvalidCastException.
		/// </summary>
		public override void SetValue(object value)
		{
			DynamicValue.ReaderBase reader = (DynamicValue.ReaderBase)this.field.GetValue(this.target);
			reader.SetIndex((int)value);
		}

		public override object GetValue()
		{
			DynamicValue.ReaderBase reader = (DynamicValue.ReaderBase)this.field.GetValue(this.target);
			return reader.GetIndex();
		}

		public override DynamicValue.StackValue Clone()
		{
			return new DynamicValue.FieldLoad(this.field, this.target);
		}

		public override Type GetValueType()
		{
			return typeof(int);
		}
	}

	private sealed partial class SByteValue : DynamicValue.StackValue
	{
		private sbyte value;

		public SByteValue(sbyte value)
		{
			this.value = value;
		}

		public override DynamicValue.StackValue Clone()
		{
			return new DynamicValue.SByteValue(this.value);
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.value;
		}

		public override void SetValue(object value)
		{
			this.value = Convert.ToSByte(value);
		}

		/// <summary>
		/// Example: a raw value of 200 exceeds 127, so flag 32 is set, and the cast keeps the low 8
		/// bits as -56, which is stored sign-extended.
		/// </summary>
		public static DynamicValue.StackValue ToSByteValue(DynamicValue.StackValue source)
		{
			ulong raw = source.ToUInt64();
			int flags = 0;
			if (raw > (ulong)sbyte.MaxValue)
			{
				flags |= 32;
			}
			DynamicValue.StackValue result = new DynamicValue.Int32Value((sbyte)raw);
			result.SetFlags(flags);
			return result;
		}

		public override short ToInt16()
		{
			return this.value;
		}

		public override sbyte ToSByte()
		{
			return this.value;
		}

		public override byte ToByte()
		{
			return (byte)this.value;
		}

		public override uint ToUInt32()
		{
			return (uint)this.value;
		}

		public override DynamicValue.ValueNode GetHandler()
		{
			return new DynamicValue.Int32Value(this.ToInt32());
		}

		public override object GetValue()
		{
			return this.value;
		}

		public override int ToInt32()
		{
			return this.value;
		}

		public override Type GetValueType()
		{
			return typeof(sbyte);
		}
	}

	private sealed partial class PointerValue : DynamicValue.StackValue
	{
		private Type elementType;

		private object pointer;

		public PointerValue(object pointer, Type elementType)
		{
			this.pointer = pointer;
			this.elementType = elementType;
		}

		public override void SetValue(object value)
		{
			this.pointer = value;
		}

		/// <summary>
		/// Unboxes the boxed pointer into an address. A null pointer becomes IntPtr.Zero instead of
		/// failing.
		/// </summary>
		public override unsafe DynamicValue.ValueNode GetHandler()
		{
			IntPtr address = (this.pointer != null) ? new IntPtr(Pointer.Unbox(this.pointer)) : IntPtr.Zero;
			return new DynamicValue.IntPtrValue(address);
		}

		/// <summary>
		/// Returns the type supplied to the constructor, not the runtime type of the boxed pointer.
		/// </summary>
		public override Type GetValueType()
		{
			return this.elementType;
		}

		public override DynamicValue.StackValue Clone()
		{
			return new DynamicValue.PointerValue(this.pointer, this.elementType);
		}

		public override object GetValue()
		{
			return this.pointer;
		}
	}

	private sealed class PairValue : DynamicValue.MemberAccessor
	{
		/// <summary>
		/// Writes into source first, then copies what source reads back into destination. Any
		/// conversion source applies on write, such as an ArrayElement narrowing, is therefore also
		/// what destination receives.
		/// </summary>
		public override void SetValue(object value)
		{
			this.source.SetValue(value);
			this.destination.SetValue(this.source.GetValue());
		}

		public override Type GetValueType()
		{
			return this.source.GetValueType();
		}

		public override DynamicValue.StackValue Clone()
		{
			// The clone shares both inner objects rather than cloning them, so writes through
			// either pair reach the same storage.
			return new DynamicValue.PairValue(this.source, this.destination);
		}

		public override object GetValue()
		{
			return this.source.GetValue();
		}

		public PairValue(DynamicValue.StackValue source, DynamicValue.StackValue destination)
		{
			this.source = source;
			this.destination = destination;
		}

		private DynamicValue.StackValue destination;

		private DynamicValue.StackValue source;
	}

	private abstract class ReaderBase
	{
		public abstract void SetIndex(int index);

		public abstract int GetIndex();
	}

	/// <summary>
	/// Each Pin allocates a pinned GCHandle and keeps it, and the returned address is usable only
	/// until Dispose frees the handles. Dispose clears the list, so a second call frees nothing.
	/// GCHandle.Alloc throws ArgumentException for objects that cannot be pinned, such as ones
	/// containing references.
	/// </summary>
	private sealed class ArgumentScope : IDisposable
	{
		private List<GCHandle> handles = new List<GCHandle>();

		public void Dispose()
		{
			foreach (GCHandle handle in this.handles)
			{
				handle.Free();
			}
			this.handles.Clear();
		}

		public IntPtr Pin(object value)
		{
			GCHandle gchandle = GCHandle.Alloc(value, GCHandleType.Pinned);
			this.handles.Add(gchandle);
			return gchandle.AddrOfPinnedObject();
		}
	}

	private sealed partial class MethodValue : DynamicValue.ValueNode
	{
		private MethodBase method;

		public MethodValue(MethodBase method)
		{
			this.method = method;
		}

		public override object GetValue()
		{
			return this.method;
		}

		public override void SetValue(object value)
		{
			this.method = (MethodBase)value;
		}

		public override DynamicValue.StackValue Clone()
		{
			return new DynamicValue.MethodValue(this.method);
		}

		public override IntPtr ToIntPtr()
		{
			// Returns the entry address of the method through its runtime handle, which is what
			// lets a method be passed where a native function pointer is expected.
			return this.method.MethodHandle.GetFunctionPointer();
		}

		public override Type GetValueType()
		{
			return typeof(MethodBase);
		}
	}

	private sealed partial class ObjectValue : DynamicValue.ValueNode
	{
		private object payload;

		public ObjectValue(object payload)
		{
			this.payload = payload;
		}

		public override object GetValue()
		{
			return this.payload;
		}

		public override void SetValue(object value)
		{
			this.payload = value;
		}

		public override DynamicValue.StackValue Clone()
		{
			// The clone shares the same payload reference, so changes made to a mutable payload
			// object are visible through both wrappers.
			return new DynamicValue.ObjectValue(this.payload);
		}
	}
}
