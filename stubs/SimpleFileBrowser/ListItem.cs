// Stand-in for Simple File Browser (asset-store package): one entry of the browser's list. Plain: it keeps its tag,
// its position in the list and whether it is a folder.
using UnityEngine;

namespace SimpleFileBrowser
{
    public class ListItem : MonoBehaviour
    {
        public object Tag { get; set; }
        public int Position { get; set; }
        public bool IsDirectory { get; set; }

        public void SetFile(object tag, int position, bool isDirectory)
        {
            Tag = tag; Position = position; IsDirectory = isDirectory;
        }
    }
}
