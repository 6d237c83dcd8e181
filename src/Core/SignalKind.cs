/*
 * Names the buy, sell and divergence signal kinds.
 */
namespace ChanAlert.Core
{
    /// <summary>买卖点/背驰信号类型</summary>
    public enum SignalKind
    {
        /// <summary>
        /// Zero, so a default value means no signal.
        /// </summary>
        None = 0,
        // 主要趋势买卖点
        Buy1, Buy2, Buy3,
        Sell1, Sell2, Sell3,
        // 背驰
        BottomDiv, TopDiv,
        // 类买卖点（中枢震荡中的次级买卖点）
        LeiBuy2, LeiSell2
    }
}
