/*
 * Holds tunable parameters as public fields with defaults, which callers may overwrite after
 * construction.
 */
namespace ChanAlert.Core
{
    /// <summary>
    /// Tunable parameters.
    /// </summary>
    public class ChanConfig
    {
        public int MinFxGap = 4;
        public bool Buy1RequireTrend = false;
        public double DivRatio = 0.95;
        public int MacdFast = 12, MacdSlow = 26, MacdSignal = 9;
        public int Buy1MinGapBi = 3;
    }
}
