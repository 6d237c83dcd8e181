/*
 * Carries one import's outcome: raw line count, recognised codes and names, unresolved lines,
 * source and message, all starting empty.
 */
using System.Collections.Generic;

namespace ChanAlert.Data
{
    /// <summary>一次导入的结果：识别出的代码、名称与无法识别的行。</summary>
    public class ImportResult
    {
        public int RawCount;
        public List<string> Codes = new List<string>();
        public List<string> Names = new List<string>();
        public List<string> Unresolved = new List<string>();
        public string Source = "";
        public string Message = "";
    }
}
