namespace ChanAlert.Scan
{
    /// <summary>今日特征类型（寻找明日龙头·第2关）</summary>
    public enum PickKind
    {
        /// <summary>
        /// Values are implicit, so inserting a member renumbers every later one.
        /// </summary>
        Lian1to2,   // 弱转强·刚转强（一进二）
        Lian2to3,   // 强接力（二进三）
        NShape,     // N型启动（一二之间）
        TailDip     // 高位尾部重力加速（仅提示，不入选）
    }
}
