using System;
using Xunit;

public partial class DynamicValue
{
    public class ConversionTests
    {
        [Fact]
        public void UnsignedToIntegralKeepsValuesFrom2To63() {
            StackValue source = new DoubleValue(1e19);
            source.SetFlags(64);
            var result = DoubleValue.ToIntegral(source);
            Assert.Equal(10000000000000000000UL, result.ToUInt64());
            Assert.Equal(0, result.GetFlags());
        }
    }
}
