using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 全部设置 + 自选股清单。整份存成 BaseDir 下的 config.xml（公开字段一一对应），
    /// 启动时 Load，改了就 Save。
    /// </summary>
    public class AppConfig
    {
        // ── 自选股（缠论监控） ──
        public List<WatchItem> Items = new List<WatchItem>();

        // ── 行情 / 缠论参数（SettingsForm） ──
        public int QuoteRefreshSec = 10;
        public bool Enable60 = false;
        public double DivRatio = 0.95;
        public int MinFxGap = 4;
        public bool Buy1RequireTrend = false;

        // ── 提醒 ──
        public int AlertWithinBars = 3;
        public bool AlertSound = true;
        public bool AlertBalloon = true;
        public bool AlertOnlyTradingHours = false;
        public bool LogEnabled = true;

        // ── 主表格筛选（FilterBar / FilterForm） ──
        public string ShowPeriods = "5,15,30,D,W";
        public string ShowSignals = "B1,B2,B3,S1,S2,S3,BD,TD,LB2,LS2";
        public bool ShowResonance = true;
        public bool OnlyToday = false;

        // ── 手机推送（PushForm） ──
        public string PushChannel = "off";
        public string PushToken = "";
        public string PushWebhook = "";
        public int PushMergeSec = 60;
        public bool PushOnlyBuy = false;

        // ── 持仓盯盘推送（BandPushForm） ──
        public bool BandPushEnabled = false;
        public string BandPushLevel = "强";
        public bool BandPushBuy = true;
        public bool BandPushSell = true;

        // ── 通达信联动（TdxLinkForm） ──
        public string TdxDir = "";
        public string TdxBuyBlock = "缠论买点";
        public string TdxSellBlock = "缠论卖点";
        public bool TdxAutoWrite = false;
        public bool TdxAutoImport = false;
        public bool TdxNoBroadcast = false;

        // ── 图表 ──
        public bool ChartShowChip = false;
        public bool ChartBlackBackground = false;

        // ── 持仓面板顺序（逗号分隔的代码） ──
        public string HoldOrder = "";

        // ── 富途 OpenD 目录 ──
        public string FutuDir = "";

        // ── 选股面板（ScanPanel） ──
        public bool AutoSelect925 = true;
        public bool AutoTail1450 = true;
        public int BoardBasis = 0;            // 0=自动 1=从今天起往回找 2=只认今天 3=从昨天起往回找
        public bool SafeOnly = false;
        public bool SortFollow = true;
        public double TailMaxAmp = 5.0;
        public double StopLossPct = 5.0;
        public double Target1Pct = 5.0;
        public double Target2Pct = 10.0;
        public int TailHoldDays = 5;
        public bool WsPushPhone = false;
        public bool ChanPickDailyAuto = true;
        public string ChanPickDailyTime = "09:35";
        public string ChanPickDailyLastDay = "";

        /// <summary>程序自己的文件放哪：环境变量 CHANALERT_HOME 指的目录（存在时），否则程序所在目录。</summary>
        public static string BaseDir()
        {
            string env = null;
            try { env = Environment.GetEnvironmentVariable("CHANALERT_HOME"); } catch { }
            if (!string.IsNullOrEmpty(env) && Directory.Exists(env)) return env;
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        static string FilePath() { return Path.Combine(BaseDir(), "config.xml"); }

        public static AppConfig Load()
        {
            try
            {
                string p = FilePath();
                if (File.Exists(p))
                    using (var fs = File.OpenRead(p))
                        return (AppConfig)new XmlSerializer(typeof(AppConfig)).Deserialize(fs);
            }
            catch (Exception ex) { ErrLog.Note("AppConfig.Load", ex); }
            return new AppConfig();
        }

        public void Save()
        {
            lock (this)   // 监控线程（补名称）和界面线程都会存，同一个 .tmp 不能同时写
            try
            {
                string p = FilePath();
                string tmp = p + ".tmp";
                using (var w = new StreamWriter(tmp, false, new UTF8Encoding(false)))
                    new XmlSerializer(typeof(AppConfig)).Serialize(w, this);
                if (File.Exists(p)) File.Delete(p);
                File.Move(tmp, p);
            }
            catch (Exception ex) { ErrLog.Note("AppConfig.Save", ex); }
        }

        public ChanConfig ToChanConfig()
        {
            return new ChanConfig { MinFxGap = MinFxGap, Buy1RequireTrend = Buy1RequireTrend, DivRatio = DivRatio };
        }

        // ── 周期 / 信号 的筛选键 ──

        static readonly Period[] _order = { Period.M1, Period.M5, Period.M15, Period.M30, Period.M60, Period.Day, Period.Week };
        static readonly string[] _keys = { "1", "5", "15", "30", "60", "D", "W" };

        public static string PeriodKey(Period p)
        {
            return _keys[Array.IndexOf(_order, p)];
        }

        /// <summary>"5,15,D" → [M5, M15, Day]，按从小到大的级别排。</summary>
        public static List<Period> ParsePeriods(string s)
        {
            var list = new List<Period>();
            string all = "," + (s ?? "").Replace(" ", "") + ",";
            for (int i = 0; i < _order.Length; i++)
                if (all.IndexOf("," + _keys[i] + ",", StringComparison.OrdinalIgnoreCase) >= 0) list.Add(_order[i]);
            return list;
        }

        public static string SignalKey(SignalKind k) { return Signal.KindNameEn(k); }

        public static bool IsSignalShown(string shown, SignalKind k)
        {
            return ("," + (shown ?? "").Replace(" ", "") + ",").IndexOf("," + SignalKey(k) + ",", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public bool IsSignalShown(SignalKind k) { return IsSignalShown(ShowSignals, k); }

        public bool IsPeriodShown(Period p) { return ParsePeriods(ShowPeriods).Contains(p); }

        /// <summary>要计算的周期：主表格勾选的周期；设置里启用了 60 分钟时再加上 60 分。</summary>
        public Period[] ActivePeriods()
        {
            var shown = ParsePeriods(ShowPeriods);
            var list = new List<Period>();
            foreach (Period p in _order)
                if (shown.Contains(p) || (p == Period.M60 && Enable60)) list.Add(p);
            return list.ToArray();
        }

        /// <summary>按保存的顺序（逗号分隔的代码）排出 cur 里也有的代码；不在 cur 里的、重复的略过。</summary>
        public static List<string> OrderedCodes(string order, List<string> cur)
        {
            var outs = new List<string>();
            foreach (string c in (order ?? "").Split(','))
            {
                string t = c.Trim();
                if (t.Length > 0 && cur.Contains(t) && !outs.Contains(t)) outs.Add(t);
            }
            return outs;
        }

        // ── 持仓盯盘（BandPanel）：顶部勾选的周期，写法同 ShowPeriods ──
        public string BandPeriods = "30,D";

        // ── AI 辅助（AiClient：SettingsForm 里填，AiForm 的「问 AI」用） ──
        public string AiBaseUrl = "";
        public string AiKey = "";
        public string AiModel = "";

        // ── 主窗口（MainForm）：深色主题；通达信自选同步（TdxWatchSync）加进来的代码（逗号分隔）和来源目录 ──
        public bool DarkTheme = false;
        public string TdxSyncCodes = "";
        public string TdxSyncDir = "";
    }
}
