/*
 * Plain data: a span in a line plus summary text and rows.
 */
namespace Ixvavex
{
    internal sealed class IpHit
    {
        public int Start, Length;
        public string Summary;
        public string[][] Rows;
    }
}
