/*
 * One parsed text record: its JSON text with its UTC second and millisecond.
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
