/*
 * Checks that dbmod.Asc and dbmod.Chr convert between a character and its code, and that Chr
 * rejects codes outside 0 to 255.
 */
using System;
using TSQLmod;
using Xunit;

public class CharacterCodeTests
{
    [Fact]
    public void AscAndChrTurnCharactersIntoCodesAndBack()
    {
        Assert.Equal(65, dbmod.Asc("A"));
        Assert.Equal("A", dbmod.Chr(65));
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(256)]
    public void ChrOutsideZeroTo255Throws(int code)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => dbmod.Chr(code));
    }
}
