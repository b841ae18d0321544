using System;

public partial class DynamicValue
{
    public static void Main() {
        // Store an int into a byte[] element, converted to the element type.
        var bytes = new byte[4];
        var element = new ArrayElement(bytes, 2);
        element.SetValue(200);
        Console.WriteLine($"byte[2] after storing int 200: {bytes[2]}");

        // A BoolValue is pushed as an Int32Value, an EnumValue as itself.
        var stack = new OperandStack();
        stack.Add(new BoolValue(true));
        stack.Add(new EnumValue(DayOfWeek.Friday));
        var day = stack.Pop();
        var flag = stack.Pop();
        Console.WriteLine($"popped {day.GetValue()} ({day.GetValueType().Name}), then {flag.GetValue()} ({flag.GetValueType().Name})");

        var narrowed = Int16Value.ToShortValue(new Int32Value(40000));
        Console.WriteLine($"40000 narrowed to short: {narrowed.ToInt32()}, overflow (bit 32): {(narrowed.GetFlags() & 32) != 0}");

        var sum = DoubleValue.Add(new DoubleValue(1.25), new DoubleValue(2.5));
        Console.WriteLine($"1.25 + 2.5 = {sum.ToDouble()}");
    }
}
