/*
 * Unit tests for the low-level pieces the rest of the program leans on: the tolerant JSON reader
 * Js, the save and load round trip of AppConfig in the directory named by CHANALERT_HOME,
 * KlineQc's handling of minute bars whose price scale is off, and Aggregate.ToWeekly. Each test
 * builds its input inline and checks the results against numbers worked out by hand. The config
 * test changes an environment variable and puts it back in finally, so later tests see the old
 * value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;
using Xunit;

namespace ChanAlert.Tests
{
    /// <summary>各部分都站在上面的几样：读行情接口的 JSON、设置和自选股的存取、周线合成、分钟 K 线的量纲自检。</summary>
    public class FoundationTests
    {
        [Fact]
        public void JsReadsTheShapesTheFeedsSend()
        {
            // 东财涨停池那种：数字有的写成字符串，中文用 \u 转义，缺的字段一路点下去也不抛
            var root = Js.Parse("{\"rc\":0,\"data\":{\"tc\":\"2\",\"pool\":[{\"c\":\"600000\",\"n\":\"\\u6d66\\u53d1\",\"p\":9570,\"hs\":\"1.25\",\"zttj\":{\"days\":3}},{\"c\":\"000001\",\"ok\":true}]}}");
            var pool = root["data"]["pool"];
            Assert.True(pool.IsArr);
            Assert.Equal(2, pool.Count);
            Assert.Equal("浦发", pool[0]["n"].AsString());
            // tc arrives as the string "2", so AsInt must parse numeric strings as well as
            // numbers; hs is read the same way by AsDouble.
            Assert.Equal(2, root["data"]["tc"].AsInt());
            Assert.Equal(1.25, pool[0]["hs"].AsDouble());
            Assert.Equal(3, pool[0]["zttj"]["days"].AsInt());
            // The second pool entry has no zttj, and chained indexing on a missing key gives a
            // node whose Exists is false instead of throwing.
            Assert.False(pool[1]["zttj"]["days"].Exists);
            // Indexing past the end of the two-element array also gives an empty node, and its
            // AsString is the empty string.
            Assert.Equal("", pool[5]["c"].AsString());
            // A JSON null is not an array, so callers can test IsArr before walking klines and
            // need no null check.
            Assert.False(Js.Parse("{\"data\":null}")["data"]["klines"].IsArr);
            // Truncated input is the case that must throw, and the exception must be
            // FormatException.
            Assert.Throws<FormatException>(() => Js.Parse("{\"data\":[1,2"));
        }

        [Fact]
        public void AppConfigKeepsTheWatchListAndSettingsAcrossSaveAndLoad()
        {
            // The old value is kept so finally can restore it. A fresh GUID-named temp directory
            // gives this run its own config location.
            string old = Environment.GetEnvironmentVariable("CHANALERT_HOME");
            string home = Path.Combine(Path.GetTempPath(), "chanalert-cfg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("CHANALERT_HOME", home);
            try
            {
                var c = new AppConfig();
                c.Items.Add(new WatchItem { Code = "sh600519", Name = "贵州茅台", PushPhone = false });
                c.Items.Add(new WatchItem { Code = "nf_RB0", Name = "螺纹钢主力" });
                c.ShowPeriods = "5,D";
                c.ShowSignals = "B1,S3";
                c.Enable60 = true;
                c.TdxDir = "/opt/tdx";
                c.Save();

                var back = AppConfig.Load();
                Assert.Equal(new[] { "sh600519", "nf_RB0" }, back.Items.ConvertAll(w => w.Code).ToArray());
                Assert.False(back.Items[0].PushPhone);
                Assert.Equal("/opt/tdx", back.TdxDir);
                // ShowPeriods "5,D" gives 5-minute and daily, and Enable60 adds 60-minute between
                // them, so the periods come back in the order M5, M60, Day.
                Assert.Equal(new[] { Period.M5, Period.M60, Period.Day }, back.ActivePeriods());
                // ShowSignals "B1,S3" lists Sell3, so it is shown; Buy2 is not listed, so it is
                // not.
                Assert.True(back.IsSignalShown(SignalKind.Sell3));
                Assert.False(back.IsSignalShown(SignalKind.Buy2));
                // OrderedCodes follows the order of the comma list, skips x because it is not in
                // the set and skips the second b as a duplicate: "x,b,a,b" against {a,b} gives b,
                // a.
                Assert.Equal(new List<string> { "b", "a" }, AppConfig.OrderedCodes("x,b,a,b", new List<string> { "a", "b" }));
            }
            finally { Environment.SetEnvironmentVariable("CHANALERT_HOME", old); }
        }

        [Fact]
        public void KlineQcDropsBarsOffTheScaleAndGivesUpOnAHopelessSource()
        {
            var bars = new List<Bar>();
            var t0 = new DateTime(2026, 12, 10, 9, 31, 0);
            for (int i = 0; i < 30; i++) bars.Add(new Bar(t0.AddMinutes(i), 10, 10.1, 9.9, 10, 1000, 10000));
            // One bar out of 30 is priced ten times its neighbours, and it must be the only one
            // dropped.
            bars[3] = new Bar(t0.AddMinutes(3), 100, 101, 99, 100, 1000, 100000);   // 价格放大 10 倍的一根
            int dropped; bool hopeless; string note;
            var kept = KlineQc.Clean(bars, Period.M1, out dropped, out hopeless, out note);
            Assert.Equal(1, dropped);
            Assert.False(hopeless);
            Assert.Equal(29, kept.Count);
            // Assert.Same checks that the identical list instance is returned, not a copy.
            Assert.Same(bars, KlineQc.Clean(bars, Period.Day, out dropped, out hopeless, out note));   // 日线不碰

            // Now 29 bars sit near 1 and only the last sits near 10, so Clean must mark the source
            // hopeless instead of treating it as one bad bar.
            for (int i = 0; i < 29; i++) bars[i] = new Bar(t0.AddMinutes(i), 1, 1.01, 0.99, 1, 1000, 1000);   // 只有末根是对的
            KlineQc.Clean(bars, Period.M1, out dropped, out hopeless, out note);
            Assert.True(hopeless);
        }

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
            // Week one: open 10 from Monday, high 15 and low 9 across the days, close 14.5 from
            // Friday, volume 5×100=500. Week two has two days, so its volume is 200.
            var w = Aggregate.ToWeekly(days);
            Assert.Equal(2, w.Count);
            Assert.Equal(10, w[0].Open);
            Assert.Equal(15, w[0].High);
            Assert.Equal(9, w[0].Low);
            Assert.Equal(14.5, w[0].Close);
            Assert.Equal(500, w[0].Volume);
            // A weekly bar carries the time of its last day, here Friday days[4], not the start of
            // the week.
            Assert.Equal(days[4].Time, w[0].Time);
            Assert.Equal(200, w[1].Volume);
        }
    }
}
