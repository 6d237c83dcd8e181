using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 缠论监控引擎：自选股（cfg.Items）每只一个 StockState。
    /// 按 QuoteRefreshSec 定时（RefreshNow 立刻）在后台线程取行情、取各周期 K 线跑缠论，
    /// 找出最近 AlertWithinBars 根 K 线内的新信号（同一个 Signal.Key 只报一次；报过的键记在 BaseDir 的
    /// alerted_keys.txt，重启、重算都不重报），标出多周期共振（两个及以上周期同方向），再通知表格（Updated）。
    /// </summary>
    public class ChanMonitor
    {
        /// <summary>一条新信号：哪只票、哪个周期、是不是多周期共振。</summary>
        public class Hit
        {
            public StockState State;
            public Period Period;
            public Signal Signal;
            public bool Resonance;
        }

        /// <summary>每轮算完调用（在后台线程上）：本轮的新信号，没有就是空表。</summary>
        public Action<List<Hit>> Updated;

        readonly AppConfig _cfg;
        readonly object _lk = new object();
        List<StockState> _states = new List<StockState>();
        readonly HashSet<string> _alerted = new HashSet<string>();
        System.Windows.Forms.Timer _timer;
        int _busy;
        volatile bool _again;

        public ChanMonitor(AppConfig cfg)
        {
            _cfg = cfg;
            try
            {
                if (File.Exists(KeysPath()))
                    foreach (string l in File.ReadAllLines(KeysPath(), Encoding.UTF8)) if (l.Length > 0) _alerted.Add(l);
            }
            catch (Exception ex) { ErrLog.Note("ChanMonitor.LoadKeys", ex); }
            Rebuild();
        }

        static string KeysPath() { return Path.Combine(AppConfig.BaseDir(), "alerted_keys.txt"); }

        /// <summary>开定时器（UI 线程上调），并立刻算一轮。</summary>
        public void Start()
        {
            if (_timer != null) return;
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = Math.Max(1, _cfg.QuoteRefreshSec) * 1000;
            _timer.Tick += delegate
            {
                _timer.Interval = Math.Max(1, _cfg.QuoteRefreshSec) * 1000;   // 设置里改了间隔，下一轮就生效
                RefreshNow();
            };
            _timer.Start();
            RefreshNow();
        }

        public void Stop()
        {
            if (_timer != null) { _timer.Stop(); _timer = null; }
        }

        /// <summary>自选股变了：按 cfg.Items 重排状态；还在的票保留已算好的结果。</summary>
        public void Rebuild()
        {
            List<WatchItem> items;
            lock (_cfg) items = new List<WatchItem>(_cfg.Items);
            lock (_lk)
            {
                var old = new Dictionary<string, StockState>();
                foreach (var st in _states) old[st.Item.Code] = st;
                var list = new List<StockState>();
                foreach (var it in items)
                {
                    StockState st;
                    if (!old.TryGetValue(it.Code, out st)) st = new StockState();
                    st.Item = it;
                    list.Add(st);
                }
                _states = list;
            }
        }

        public List<StockState> Snapshot()
        {
            lock (_lk) return new List<StockState>(_states);
        }

        /// <summary>马上在后台算一轮；正在算时，算完再补一轮。</summary>
        public void RefreshNow()
        {
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) { _again = true; return; }
            new Thread(delegate ()
            {
                try
                {
                    do
                    {
                        _again = false;
                        List<Hit> hits = Refresh();
                        if (Updated != null) Updated(hits);
                    } while (_again);
                }
                catch (Exception ex) { ErrLog.Note("ChanMonitor.RefreshNow", ex); }
                finally { Interlocked.Exchange(ref _busy, 0); }
            }) { IsBackground = true, Name = "ChanMonitor" }.Start();
        }

        /// <summary>算一轮（调用线程上）：行情 + 各周期缠论，返回新信号。</summary>
        public List<Hit> Refresh()
        {
            Rebuild();   // 自选股在别处改过（持仓页移出、通达信同步……）也跟上
            List<StockState> states = Snapshot();
            var codes = new List<string>();
            foreach (var st in states) codes.Add(st.Item.Code);
            Dictionary<string, Quote> quotes = null;
            try { quotes = MarketData.GetQuotes(codes); }
            catch (Exception ex) { ErrLog.Note("ChanMonitor.Quotes", ex); }
            Period[] periods = _cfg.ActivePeriods();
            bool named = false;
            foreach (var st in states)
            {
                Quote q;
                if (quotes != null && quotes.TryGetValue(st.Item.Code, out q) && q.Valid)
                {
                    st.Quote = q;
                    if (string.IsNullOrEmpty(st.Item.Name) && !string.IsNullOrEmpty(q.Name)) { st.Item.Name = q.Name; named = true; }
                }
                var res = new Dictionary<Period, ChanResult>();
                foreach (Period p in periods)
                {
                    try
                    {
                        List<Bar> bars = MarketData.GetKline(st.Item.Code, p, Periods.DefaultLimit(p));
                        if (bars == null || bars.Count == 0) continue;
                        ChanResult r = new ChanEngine { Cfg = _cfg.ToChanConfig() }.Compute(bars, st.Item.Code, Periods.Name(p));
                        foreach (var s in r.Signals) s.Name = st.Item.Name;
                        res[p] = r;
                    }
                    catch (Exception ex) { ErrLog.Note("ChanMonitor.Compute", ex); }
                }
                st.Results = res;   // 整份换掉：表格那边读到的总是一份完整的结果
            }
            if (named) lock (_cfg) _cfg.Save();
            return FindNew(states);
        }

        List<Hit> FindNew(List<StockState> states)
        {
            var hits = new List<Hit>();
            var fresh = new StringBuilder();
            int within = _cfg.AlertWithinBars;
            foreach (var st in states)
            {
                foreach (var kv in st.Results)
                    foreach (Signal s in kv.Value.Signals)
                    {
                        if (!kv.Value.IsFresh(s, within)) continue;
                        lock (_alerted) if (!_alerted.Add(s.Key)) continue;
                        fresh.Append(s.Key).Append('\n');
                        bool buy = Signal.IsBuy(s.Kind);
                        hits.Add(new Hit { State = st, Period = kv.Key, Signal = s, Resonance = FreshPeriods(st, within, buy) >= 2 });
                    }
            }
            if (fresh.Length > 0)
                try { File.AppendAllText(KeysPath(), fresh.ToString(), new UTF8Encoding(false)); }
                catch (Exception ex) { ErrLog.Note("ChanMonitor.SaveKeys", ex); }
            return hits;
        }

        /// <summary>这只票有几个周期在最近 within 根 K 线内出过这个方向（buy=买，否则卖）的信号。</summary>
        public static int FreshPeriods(StockState st, int within, bool buy)
        {
            int n = 0;
            foreach (var kv in st.Results)
                foreach (Signal s in kv.Value.Signals)
                    if ((buy ? Signal.IsBuy(s.Kind) : Signal.IsSell(s.Kind)) && kv.Value.IsFresh(s, within)) { n++; break; }
            return n;
        }
    }
}
