namespace ChanAlert.Core
{
    /// <summary>缠论分型类型</summary>
    public enum FxType { Top = 1, Bottom = -1 }
}
