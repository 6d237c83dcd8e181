/*
 * Defines what a bar data source must offer, plus the Period values passed to it.
 */
using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// K 线数据源接口。后续要连券商接口，只要实现这个接口即可。
    /// </summary>
    public interface IKlineSource
    {
        string Name { get; }
        /// <summary>该源当前是否可用（如免费源不可用则报错提示）</summary>
        bool Available { get; }
        /// <summary>是否支持该周期（免费日线源不支持周期切换）</summary>
        bool Supports(Period p);
        /// <summary>拉取 K 线；失败抛异常或返回 null</summary>
        List<Bar> Fetch(string marketCode, Period p, int limit, out string err);
    }

    /// <summary>
    /// The numbers are not in time order: M1 is 6, after Week.
    /// </summary>
    public enum Period { M5 = 0, M15 = 1, M30 = 2, M60 = 3, Day = 4, Week = 5, M1 = 6 }
}
