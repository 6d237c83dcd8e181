/*
 * Scans a pool of US stocks for recent Chan signals. Worker threads pull pool indices from a
 * shared counter, and each one fetches daily bars and runs the Chan engine. A Hit is kept when the
 * newest qualifying signal lies within RecentBars of the last bar. Run gathers hits under one
 * lock, then sorts them by bars ago, then by signal rank, then by day change.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
	/// <summary>批扫描美股池：一只只拉日线出缠论，收集“最近几根 K 上还在亮”的信号。
	///
	///   1) 只能逐只拉：拿一只算一只，超时还没算完的就不算了；
	///   2) 每只一次请求，多线程并行；
	///   3) 停牌过久的票，信号早过了“最近 N 根”，自动剔除。
	/// </summary>
	public static class UsScan
	{
		public class Hit
		{
			public string Code = "";
			public string Name = "";
			public double Price;
			public double ChangePct;
			public SignalKind Kind;
			public DateTime SigTime = DateTime.MinValue;
			public double SigPrice;
			/// <summary>距最后一根 K 几根；0 就是最后一根当根。</summary>
			public int AgoBars = -1;
			/// <summary>相对最近一段中枢：上沿上方 n% / 下沿下方 n% / 内部。</summary>
			public string ZhongShu = "";
			/// <summary>距近 60 根最高价几 %；不大于 0，越接近 0 越靠近高点。</summary>
			public double DistHigh;
			public int Bars;
			public string Err = "";
		}

		/// <summary>扫描参数。</summary>
		public class Opt
		{
			/// <summary>要扫多少只。</summary>
			public int Want = 500;
			/// <summary>每只拉多少根日线。</summary>
			public int Limit = 800;
			/// <summary>并行数。</summary>
			public int Threads = 8;
			/// <summary>信号“最近 N 根内”才算 —— 字面意思：信号 K 距今不超过 N 根。</summary>
			public int RecentBars = 10;
			/// <summary>只留买点。</summary>
			public bool BuyOnly = true;
		}

		/// <summary>progress=(完成只数, 总只数)；log 一条条说，免得几分钟里像死了一样。</summary>
		public static List<Hit> Run(Opt opt, Action<string> log, Action<int, int> progress)
		{
			if (opt == null) opt = new Opt();
			var hits = new List<Hit>();
			List<UsPool.Item> pool = UsPool.Get(opt.Want, log);
			// An empty pool returns the empty list before any thread is created.
			if (pool.Count == 0) { if (log != null) log("美股池是空的 —— 拉不到列表, 检查一下网络"); return hits; }
			int n = pool.Count, done = 0;
			object lk = new object();
			var bag = new List<Hit>();
			int next = 0;
			var t0 = DateTime.Now;
			var ths = new List<Thread>();
			for (int k = 0; k < opt.Threads; k++)
			{
				var th = new Thread(delegate ()
				{
					for (;;)
					{
						int i;
						// The index is claimed under the lock, so each pool item goes to exactly
						// one thread. next keeps growing past n, and every thread exits on its
						// first i >= n.
						lock (lk) { i = next; next++; }
						if (i >= n) return;
						UsPool.Item it = pool[i];
						Hit hit = One(it, opt);
						lock (lk)
						{
							done++;
							if (hit != null) bag.Add(hit);
						}
						// Progress fires on every tenth completion and on the last one. Callback
						// exceptions are swallowed so they cannot kill a worker.
						if (progress != null && (done % 10 == 0 || done == n)) { try { progress(done, n); } catch { } }
					}
				});
				th.IsBackground = true;
				th.Name = "UsScan" + k;
				ths.Add(th);
			}
			for (int a = 0; a < ths.Count; a++) ths[a].Start();
			// Joins wait up to 120 s each, in turn. Threads still running are background threads.
			// Copying bag under the lock means hits added later do not reach res.
			for (int a = 0; a < ths.Count; a++) { try { ths[a].Join(120000); } catch { } }
			List<Hit> res;
			lock (lk) res = new List<Hit>(bag);
			if (log != null) log("美股扫描完成: " + n + " 只 → 命中 " + res.Count + " 只, 用时 " + (DateTime.Now - t0).TotalSeconds.ToString("F0") + " 秒");
			// Example: AgoBars 0 sorts before 2. With equal AgoBars, Buy1 (rank 5) comes before
			// Buy3 (rank 2), and after that the higher ChangePct comes first.
			res.Sort(delegate (Hit a, Hit b)
			{
				if (a.AgoBars != b.AgoBars) return a.AgoBars.CompareTo(b.AgoBars);
				int ra = Rank(a.Kind), rb = Rank(b.Kind);
				if (ra != rb) return rb.CompareTo(ra);
				return b.ChangePct.CompareTo(a.ChangePct);
			});
			return res;
		}

		private static Hit One(UsPool.Item it, Opt opt)
		{
			List<Bar> bars = null;
			try { bars = MarketData.GetKline(it.Code, Period.Day, opt.Limit); } catch (Exception e) { ErrLog.Note("UsScan." + it.Code, e); }
			// A failed fetch is logged, and a failed fetch or fewer than 80 bars skips the code
			// with no Hit.
			if (bars == null || bars.Count < 80) return null;
			ChanResult cr = null;
			try { cr = new ChanEngine().Compute(bars, it.Code, "日线"); } catch (Exception e) { ErrLog.Note("UsScan.engine." + it.Code, e); }
			if (cr == null || cr.Bars.Count == 0) return null;
			int n = cr.Bars.Count - 1;
			double now = cr.Bars[n].Close;
			double prev = n > 0 ? cr.Bars[n - 1].Close : now;
			// Example: prev 50, now 51 gives 2.0. A non-positive prev gives 0.
			double chg = prev > 0 ? (now - prev) / prev * 100 : 0;
			Signal hit = null;
			int ago = -1;
			if (cr.Signals != null && cr.Signals.Count > 0)
			{
				// 信号是按时间排的 → 从右往左扫，第一个（最近的）就是要看的那条
				for (int i = cr.Signals.Count - 1; i >= 0; i--)
				{
					Signal s = cr.Signals[i];
					if (opt.BuyOnly && !Signal.IsBuy(s.Kind)) continue;
					int b = cr.IndexOfBar(s.Time);
					if (b < 0) continue;
					int a = n - b;
					// Example: with RecentBars 10, n = 799 and b = 785, a = 14, so the scan stops
					// without a hit.
					if (a < 0 || a > opt.RecentBars) break; // 最近的一条都过期了，比它略早的只会更远
					hit = s; ago = a; break;
				}
			}
			if (hit == null) return null;
			var h = new Hit();
			h.Code = it.Code; h.Name = it.Name; h.Price = now; h.ChangePct = chg; h.Kind = hit.Kind; h.SigTime = hit.Time;
			int bi = cr.IndexOfBar(hit.Time);
			// SigPrice is the close of the signal bar, or 0 if that bar is not found.
			h.SigPrice = bi >= 0 ? cr.Bars[bi].Close : 0;
			h.AgoBars = ago;
			h.Bars = cr.Bars.Count;
			ZhongShu zs = cr.LastZhongShu();
			// Requiring ZD > 0 keeps the percentage divisions away from zero or negative bounds.
			if (zs != null && zs.ZD > 0)
			{
				if (now > zs.ZG) h.ZhongShu = "上沿上方 " + ((now - zs.ZG) / zs.ZG * 100).ToString("F1") + "%";
				else if (now < zs.ZD) h.ZhongShu = "下沿下方 " + ((zs.ZD - now) / zs.ZD * 100).ToString("F1") + "%";
				else h.ZhongShu = "内部震荡";
			}
			else h.ZhongShu = "无中枢";
			// Takes the last 60 bars, n-59..n, starting at 0 when there are fewer. Example: hi
			// 100, now 90 gives DistHigh -10.
			int k = Math.Max(0, n - 59);
			double hi = double.MinValue;
			for (int i = k; i <= n; i++) if (cr.Bars[i].High > hi) hi = cr.Bars[i].High;
			if (hi > 0) h.DistHigh = (now - hi) / hi * 100;
			return h;
		}

		/// <summary>信号优先级 —— 同样「最近」之下，哪种留最前面。</summary>
		public static int Rank(SignalKind k)
		{
			// Higher numbers sort first in Run.
			switch (k)
			{
				case SignalKind.Buy1:      return 5;
				case SignalKind.Buy2:      return 4;
				case SignalKind.BottomDiv: return 3;
				case SignalKind.Buy3:      return 2;
				default:                   return 1;
			}
		}

		public static string KindText(SignalKind k) { return Signal.KindName(k); }
	}
}
