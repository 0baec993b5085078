/*
 * One parsed text record: second, millisecond and JSON text.
 */
namespace MRPlayer
{
    internal class ShareMemoryTextData
    {
        internal uint sec;
        internal int ms;
        internal string text;
    }
}
