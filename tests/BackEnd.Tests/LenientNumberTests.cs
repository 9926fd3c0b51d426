/*
 * Tests norsaTia's conversion extensions: strings and numbers convert to int, decimal or double,
 * an optional place count rounds the result, and text that cannot be parsed gives zero instead of
 * throwing.
 */
using norsaTia;
using Xunit;

public class LenientNumberTests
{
    [Fact]
    public void ConvertsAndRoundsToThePlacesGiven()
    {
        Assert.Equal(42, "42".ToInt());
        Assert.Equal(2.5m, 2.5.ToDecimal());
        Assert.Equal(2.34m, 2.345m.ToDecimal(2));
        Assert.Equal(1.25, 1.25m.ToDouble());
        Assert.Equal(1.26, 1.256.ToDouble(2));
    }

    [Fact]
    public void TextThatCannotConvertGivesZero()
    {
        Assert.Equal(0, "abc".ToInt());
        Assert.Equal(0m, "abc".ToDecimal());
        Assert.Equal(0m, "abc".ToDecimal(2));
        Assert.Equal(0d, "abc".ToDouble());
        Assert.Equal(0d, "abc".ToDouble(2));
    }
}
