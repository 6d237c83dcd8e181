/*
 * Holds one block-list entry; ToString shows Name, or File when Name is empty, followed by Count
 * and File.
 */
namespace ChanAlert.Data
{
    /// <summary>通达信板块文件的一条列表项。</summary>
    public class BlockInfo
    {
        public int Count;

        public override string ToString()
        {
            return string.Format("{0} ({1}只)  [{2}]", string.IsNullOrEmpty(Name) ? File : Name, Count, File);
        }

        public string File = "";
        public string Name = "";
        public string FullPath = "";
    }
}
