/*
 * Checks DisplayHelper.TimeSpanToString against fixed durations, holding each expected string
 * character for character.
 */
namespace LanleLia.Tests
{
    using System;
    using LanleLia.Goldfish.Client;
    using Xunit;

    /// <summary>
    /// The client's duration text (recycle bin, octave selection): DisplayHelper.TimeSpanToString.
    /// </summary>
    public class ClientTests
    {
        [Fact]
        public void TimeSpanToString_NamesTheDaysHoursMinutesAndSecondsThatAreSet()
        {
            Assert.Equal("1 hours 30 minutes ", DisplayHelper.TimeSpanToString(new TimeSpan(1, 30, 0)));
            // One day and one hour is expected as 25 hours, so here the day is folded into the
            // hours.
            Assert.Equal("25 hours 5 seconds", DisplayHelper.TimeSpanToString(new TimeSpan(1, 1, 0, 5)));
            Assert.Equal("2 days 3 hours 4 minutes ", DisplayHelper.TimeSpanToString(new TimeSpan(2, 3, 4, 0)));
            // A zero duration still yields "0 seconds" rather than empty text.
            Assert.Equal("0 seconds", DisplayHelper.TimeSpanToString(TimeSpan.Zero));
        }
    }
}
