using System;

namespace ChanAlert.Data
{
    /// <summary>一只品种此刻的行情快照。Volume / InVol / OutVol / Bid1Vol 以手计，Amount 以元计。</summary>
    public class Quote
    {
        public string MarketCode = "";   // sh600000 / sz000001 / nf_RB0 / gb_aapl
        public string Name = "";
        public bool Valid;               // 取到了有效价格
        public double Price, PreClose, Open, High, Low;
        public double ChangePct;         // 涨跌幅 %
        public double Volume;            // 成交量（手）
        public double Amount;            // 成交额（元）
        public double TurnoverRate;      // 换手率 %
        public double InVol, OutVol;     // 内盘 / 外盘（手）
        public double Bid1Price, Bid1Vol;
        public DateTime Time = DateTime.MinValue;   // 行情时间
    }
}
