/*
 * Checks Russian plural forms for day counts and rouble amounts given in kopeks. 1 and 21 share
 * one form, 3 takes another, and 11 and 112 take the plural of many. Whole amounts drop the
 * fraction, other amounts show it after a comma, and null stays null.
 */
using GarroRo.Core.Formatting;
using Xunit;

namespace GarroRo.Tests.Core;

public class DisplayFormatTests
{
    [Theory]
    [InlineData(1, "1 день")]
    [InlineData(3, "3 дня")]
    [InlineData(11, "11 дней")]
    [InlineData(21, "21 день")]
    [InlineData(112, "112 дней")]
    public void DaysTakeTheRussianPluralForm(int days, string expected)
        => Assert.Equal(expected, DisplayFormat.Days(days));

    [Fact]
    public void RublesShowKopeksOnlyWhenThereAreAny()
    {
        // 20100 kopeks is exactly 201 roubles, so no fraction is shown.
        Assert.Equal("201 ₽", DisplayFormat.Rubles(20100));
        Assert.Equal("299,50 ₽", DisplayFormat.Rubles(29950));
        Assert.Null(DisplayFormat.Rubles((long?)null));
    }
}
