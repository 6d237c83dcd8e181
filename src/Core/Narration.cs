/*
 * Holds one interpretation as public fields and renders it as a single text block. Callers fill
 * Title, Stamp, Headline, Rows and Paragraphs, then FullText lays them out in order: the header
 * lines, a values section and an explanation section. FullText does not print the Advice fields.
 */
using System.Collections.Generic;
using System.Text;

namespace ChanAlert.Core
{
    /// <summary>单行数值:Key = 标签,Val = 数值,Note = 注释。</summary>
    public class NarRow
    {
        public string Key = "";
        public string Val = "";
        public string Note = "";
        public NarRow() { }
        public NarRow(string k, string v) { Key = k; Val = v; }
        public NarRow(string k, string v, string n) { Key = k; Val = v; Note = n; }
    }

    /// <summary>
    /// 一条解读:标题、时间、裁决句、数值行与讲解正文。
    /// </summary>
    public class Narration
    {
        public string Title = "";          // 标题
        public string Stamp = "";          // 截至 / 更新时间
        public string Headline = "";       // 裁决句
        public List<NarRow> Rows = new List<NarRow>();      // 数值
        public List<string> Paragraphs = new List<string>(); // 讲解正文
        public string AdviceTitle = "";
        public string AdviceOneLine = "";
        public int AdviceLevel = -1;

        /// <summary>整段文字。</summary>
        public string FullText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Title);
            // An empty Stamp is skipped, but the blank line after the header is always written.
            if (Stamp.Length > 0) sb.AppendLine(Stamp);
            sb.AppendLine();
            // The headline gets its own trailing blank line only when present, so an empty
            // headline adds no gap.
            if (Headline.Length > 0) { sb.AppendLine(Headline); sb.AppendLine(); }
            sb.AppendLine("── 数值 ──");
            for (int i = 0; i < Rows.Count; i++)
            {
                NarRow r = Rows[i];
                // Key "A" and Val "1" render as "  A: 1".
                sb.Append("  ").Append(r.Key).Append(": ").Append(r.Val);
                // The Length checks assume fields stay non-null, since they default to "".
                if (r.Note.Length > 0) sb.Append("    ").Append(r.Note);
                sb.AppendLine();
            }
            sb.AppendLine();
            sb.AppendLine("── 讲解 ──");
            for (int i = 0; i < Paragraphs.Count; i++)
            {
                sb.AppendLine(Paragraphs[i]);
                // Every paragraph is followed by a blank line, which keeps the paragraphs visually
                // separated.
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
