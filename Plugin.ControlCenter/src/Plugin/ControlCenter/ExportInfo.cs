/*
 * Holds one channel's export state: its writer, time offsets, begin, ready and end flags, text
 * counter and filler audio, shared by CheckVideo, InitAviParameter and ThreadEntry.
 */
using Plugin.SDK.HS_FileSystem;
using System.IO;

namespace Plugin.ControlCenter
{
    class ExportInfo
    {
        public bool Ready;
        public bool Begin;
        public bool End;
        public MRAVI MRAvi;
        public BinaryWriter bwH264;
        public uint ExportFileTime;
        public uint ExportBeginTime;
        public uint EndCount;
        public uint LastTime;
        public int LastSize;
        public int Channel;
        public int Counter;
        public int nonAudioCount;
        public byte[] nonAudio;
    }
}
