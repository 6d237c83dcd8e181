using System;
using System.Collections.Generic;
using ChanAlert.Core;
using Xunit;

namespace ChanAlert.Tests
{
    public class AggregateTests
    {
        [Fact]
        public void WeeklyBarsJoinTheDaysOfOneIsoWeek()
        {
            var days = new List<Bar>();
            var d0 = new DateTime(2026, 11, 30); // 周一
            for (int i = 0; i < 7; i++)
            {
                var t = d0.AddDays(i < 5 ? i : i + 2); // 两周：周一..周五，再下周一、周二
                days.Add(new Bar(t, 10 + i, 11 + i, 9 + i, 10.5 + i, 100, 1000));
            }
            var w = Aggregate.ToWeekly(days);
            Assert.Equal(2, w.Count);
            Assert.Equal(10, w[0].Open);
            Assert.Equal(15, w[0].High);
            Assert.Equal(9, w[0].Low);
            Assert.Equal(14.5, w[0].Close);
            Assert.Equal(500, w[0].Volume);
            Assert.Equal(days[4].Time, w[0].Time);
            Assert.Equal(200, w[1].Volume);
        }
    }
}
