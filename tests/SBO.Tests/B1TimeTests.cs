/*
 * Checks how B1Time is built from text, from hour and minute, or from a DateTime, how
 * GetB1TimeFromString validates its input, and how B1Time values compare.
 */
using System;
using SBO.Businesslogic;
using Xunit;

namespace SBO.Tests
{
    public class B1TimeTests
    {
        [Fact]
        public void BuildsFromTextHourAndMinuteOrDateTime()
        {
            Assert.Equal("09:30", new B1Time("930").ToString());
            // 75 minutes carry one hour into 24:15, which wraps past midnight to 00:15.
            Assert.Equal("00:15", new B1Time(23, 75).ToString());
            // Seconds are dropped.
            Assert.Equal("14:05", new B1Time(new DateTime(2020, 1, 2, 14, 5, 59)).ToString());
            Assert.Throws<Exception>(() => new B1Time("9x30"));
        }

        [Fact]
        public void GetB1TimeFromStringKeepsDigitsAndChecksTheRange()
        {
            Assert.Equal(new B1Time(9, 30), B1Time.GetB1TimeFromString("9:30"));
            // Unlike the constructor, the parser rejects an hour of 24 or a minute of 60 instead
            // of wrapping.
            Assert.Throws<Exception>(() => B1Time.GetB1TimeFromString("24:00"));
            Assert.Throws<Exception>(() => B1Time.GetB1TimeFromString("12:60"));
        }

        [Fact]
        public void ComparesByTimeOfDay()
        {
            var early = new B1Time(8, 0);
            var late = new B1Time("1730");
            Assert.True(early == new B1Time("0800"));
            Assert.True(early != late);
            Assert.True(early < late && late > early && early <= late && late >= early);
            // Ordering against null is false, not an exception.
            Assert.False(early > null);
            Assert.False(early.Equals(null));
            // 7:60 normalises to 8:00, so both values hash alike.
            Assert.Equal(early.GetHashCode(), new B1Time(7, 60).GetHashCode());
        }
    }
}
