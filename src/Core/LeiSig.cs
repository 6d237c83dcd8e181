using System.Collections.Generic;

namespace ChanAlert.Core
{
    /// <summary>
    /// 类二买 / 类二卖（中枢震荡里的次级别买卖点）。
    /// 一买之后，向下笔（段）的低点一直不破一买低点：第一次回落是二买，从第二次起每一次都是类二买；
    /// 一旦跌破一买低点就不再往下数。类二卖对称。只看已经走完的笔。
    /// </summary>
    public static class LeiSig
    {
        public static List<Signal> Calc(List<Bi> bis, List<Signal> sigs, string code, string period,
                                        bool wantBuy, bool wantSell)
        {
            List<Signal> outp = new List<Signal>();
            if (bis == null || sigs == null) return outp;
            HashSet<string> seen = new HashSet<string>();
            foreach (Signal s in sigs)
            {
                bool buy = s.Kind == SignalKind.Buy1;
                if (!(buy && wantBuy) && !(s.Kind == SignalKind.Sell1 && wantSell)) continue;
                int b1 = bis.FindIndex(b => b.EndTime == s.Time);
                if (b1 < 0) continue;
                int side = buy ? -1 : 1;
                double p1 = bis[b1].EndPrice;
                int legs = 0;
                for (int k = b1 + 2; k < bis.Count && bis[k].Finished; k += 2)
                {
                    if ((bis[k].EndPrice - p1) * side >= 0) break;       // 破了一买低点（一卖高点）
                    legs++;
                    if (legs < 2) continue;
                    Signal x = new Signal
                    {
                        Code = code ?? "", Period = period ?? "", Time = bis[k].EndTime, Price = bis[k].EndPrice,
                        Kind = buy ? SignalKind.LeiBuy2 : SignalKind.LeiSell2, ZsIndex = s.ZsIndex,
                        Detail = string.Format("{0} {1:F2} 之后第 {2} 次{3}，没{4}", buy ? "一买" : "一卖", p1, legs,
                            buy ? "回落" : "反弹", buy ? "跌破一买低点" : "突破一卖高点")
                    };
                    if (seen.Add(x.Key)) outp.Add(x);
                }
            }
            outp.Sort((a, b) => a.Time.CompareTo(b.Time));
            return outp;
        }
    }
}
