/*
 * Maps seven named shared-memory regions through MRShareMemory and gives each a struct view that
 * turns fixed byte offsets into typed properties, strings and compressed serialized objects. Open
 * counts a user of the region in the static openCount, maps the region only if shareMemDict lacks
 * its name, then calls InitValue on the matching view so the view fetches that region from
 * shareMemDict. After that, every property get or set reads or writes the region directly, with
 * nothing cached. Close lowers the count and unmaps and forgets the region once the count drops to
 * zero or the name was never counted. The dictionaries are static and shared by every instance,
 * but the views belong to each instance, so each instance must call Open before using them.
 */
using Plugin.SDK.HS_IPC.ShareMemory;
using Plugin.SDK.HS_Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MRPlayerLib2.ShareMemoryManager
{
    /// <summary>
    /// Each instance owns its own views, but every instance in the process maps regions through the
    /// same static shareMemDict. Two instances that open RealTime therefore share one mapping and
    /// count as two users.
    /// </summary>
    public class ShareMemoryManager
    {
        /// <summary>
        /// Views stay unbound until Open runs for the matching name on this instance. Open then
        /// calls InitValue on the field itself, so the bound region lives in this field and not in
        /// a copy.
        /// </summary>
        public RealTimeHeaderStruct RealTimeHeader = new RealTimeHeaderStruct();
        /// <summary>
        /// Stays null until Open(RealTime) allocates it with maxChannel entries. Every RealTime
        /// Open replaces the array with a newly initialized one.
        /// </summary>
        public RealTimeDataStruct[] RealTimeData;
        public AllTextStruct AllText = new AllTextStruct();
        public EventStatuStruct EventStatus = new EventStatuStruct();
        public PlayListHDDStruct PlayListHDD = new PlayListHDDStruct();
        public PlayListSDStruct PlayListSD = new PlayListSDStruct();
        public PlayListAVIStruct PlayListAVI = new PlayListAVIStruct();
        public ConfigStruct Config = new ConfigStruct();

        /// <summary>
        /// Open and Close each map every value to one string in ShareMemoryNameString. A new value
        /// needs a case in both switches; an unlisted value makes Open return -1 after it has
        /// already been counted.
        /// </summary>
        public enum ShareMemoryName
        {
            RealTime, AllText, EventStatus, PlayListHDD, PlayListSD, PlayListAVI, Config
        }
        /// <summary>
        /// These strings are passed to MRShareMemory.Open as the region names and also serve as the
        /// keys of shareMemDict.
        /// </summary>
        private class ShareMemoryNameString
        {
            public static string RealTime = "SM_RealTime";
            public static string AllText = "SM_AllText";
            public static string EventStatus = "SM_EventStatus";
            public static string PlayListHDD = "SM_PlayListHDD";
            public static string PlayListSD = "SM_PlayListSD";
            public static string PlayListAVI = "SM_PlayListAVI";
            public static string Config = "SM_Config";
        }
        /// <summary>
        /// Holds one MRShareMemory per region name for the whole process, shared by all
        /// ShareMemoryManager instances. Open adds an entry only when the name is absent, and Close
        /// removes it once the last user is gone.
        /// </summary>
        private static Dictionary<string, MRShareMemory> shareMemDict = new Dictionary<string, MRShareMemory>();
        // The player and every plugin run in one process and share these regions: a region ends when its last user closes it.
        private static Dictionary<ShareMemoryName, int> openCount = new Dictionary<ShareMemoryName, int>();

        /// <summary>
        /// Each offset chains off the previous one, so inserting a field moves every later offset,
        /// and all users of the region must agree on them. With the values here, pColor is 8,
        /// pTimestamp 24, pOpenType 40 and pImageStatus 60.
        /// </summary>
        private class RealTimeHeaderField
        {
            public static int HeaderSize = 1024;  //256 int fields
            // 四捨五入到Page Size（1024bytes）的整數倍
            // Page Size可以透過 SYSTEM_INFO sysInfo; GetSystemInfo(&sysInfo); 取得

            public static int pControlCenter = 0;        // (MRPlayerForm) its GCHandle, 8 bytes for a 64-bit process
            public static int pColor = pControlCenter + 8; // 顏色空間 (0: YUV, 1: RGB)
            public static int pDecodeStatus = pColor + 4; // ((DecoderInfoStruct*)(m_pControlPlayer->DecoderInfo))->DecoderStatus  (DecodeThread.cs)
            public static int pPlayerStatus = pDecodeStatus + 4;  // ((DecoderInfoStruct*)(m_pControlPlayer->DecoderInfo))->PlayerStatus   (TimerPlayerForm_Timer.cs)
            public static int pAudioStatus = pPlayerStatus + 4; // m_pControlPlayer->AudioStatus == 1  (TimerPlayerForm_Player.cs)
            public static int pTimestamp = pAudioStatus + 4; // (uint32)(m_pControlPlayer->DisplayRow.timestamp/100) (DisplayRowThread.cs)
            public static int pTimestampMS = pTimestamp + 4; // m_pControlPlayer->DisplayRow.timestamp % 100  (DisplayRowThread.cs)
            
            // 控制播放開始結束時間
            public static int pStartTime = pTimestampMS + 4;  // (InitPlayer.cs)
            public static int pEndTime = pStartTime + 4;     // (InitPlayer.cs)

            public static int pOpenType = pEndTime + 4;  // (ControlPlayer.cs)

            public static int pTextChannel = pOpenType + 4;  // m_pControlPlayer->TextChannel  (InitPlayer.cs)

            public static int pFocusChannel = pTextChannel + 4; // m_pControlPlayer->FocusChannel  (SetDisplaySplit.cs)
            public static int pDisplaySplit = pFocusChannel + 4; // m_pControlPlayer->DisplaySplit  (SetDisplaySplit.cs)
            public static int pDisplayPage = pDisplaySplit + 4; // m_pControlPlayer->DisplayPage  (SetDisplaySplit.cs)

            /// <summary>
            /// Per-channel status ints run from offset 60 to the end of the 1024-byte header, which
            /// leaves room for (1024 - 60) / 4 = 241 channels.
            /// </summary>
            public static int pImageStatus = pDisplayPage + 4; // m_pControlPlayer->DecoderInfo.DecodeThreadCtrl[ch - 1].ImageStatus  (DisplayRowThread.cs)
        }

        // RealTimeData
 
        // 每路使用一個RealTimeDataStruct結構
        // 宣告為陣列大小為攝影機數量

        // 第(n)路: 要使用RealTimeData[n-1]
        
        private class RealTimeField
        {
            /// <summary>
            /// Within each channel block, pVideo is 16, pAudioFlag 8388624, pAudio 8388632,
            /// pTextFlag 8398872, pText 8398880 and pVideoDecoderType 8404000. The fields therefore
            /// use 8404004 of the block's 10485760 bytes.
            /// </summary>
            public static int DataSize = 10485760;    //10M

            /// <summary>
            /// The size setters accept only values strictly below these capacities: at most 8388607
            /// video bytes, 10239 audio bytes and 5119 text bytes.
            /// </summary>
            public static int VideoSize = 8388608;    //8M
            public static int AudioSize = 10240;      //10k
            public static int TextSize = 5120;        //5k

            public static int pVideoFlag = 0;     //數值+1
            public static int pWidth = pVideoFlag + 4;
            public static int pHeight = pWidth + 4;
            public static int pVideoSize = pHeight + 4;
            public static int pVideo = pVideoSize + 4;
            public static int pAudioFlag = pVideo + VideoSize;    //數值+1
            public static int pAudioSize = pAudioFlag + 4;
            public static int pAudio = pAudioSize + 4;
            public static int pTextFlag = pAudio + AudioSize;     //數值+1
            public static int pTextSize = pTextFlag + 4;
            public static int pText = pTextSize + 4;
            public static int pVideoDecoderType = pText + TextSize;     //要播的影片檔的Decoder Type
        }

        /// <summary>
        /// Every property reads or writes the region at a fixed header offset without caching, so
        /// each get sees the latest value written by any user of the region.
        /// </summary>
        public struct RealTimeHeaderStruct
        {
            private MRShareMemory realTime;
            /// <summary>
            /// Must run before any property is used. It binds the region that Open stored in
            /// shareMemDict; the dictionary indexer throws KeyNotFoundException if RealTime was
            /// never opened.
            /// </summary>
            public void InitValue(int maxChannel)
            {
                realTime = shareMemDict[ShareMemoryNameString.RealTime];
            }

            public object controlCenter
            {
                get
                {
                    // Reads the 8 raw bytes at offset 0 as an Int64 and widens it to an IntPtr.
                    // That pointer is passed to Utility.ObjectToPointer, and the result is
                    // returned as object.
                    IntPtr p = (IntPtr)BitConverter.ToInt64(realTime.ReadByteArray(RealTimeHeaderField.pControlCenter, 8), 0);
                    return Plugin.SDK.HS_Utility.Utility.ObjectToPointer(p);
                }
                set
                {
                    // The dynamic cast makes the ObjectToPointer overload be chosen at run time
                    // from value's actual type instead of object. The returned IntPtr is stored
                    // through ToInt64 as 8 bytes, matching what the getter reads.
                    IntPtr p = Plugin.SDK.HS_Utility.Utility.ObjectToPointer((dynamic)value);
                    realTime.WriteByteArray(RealTimeHeaderField.pControlCenter, BitConverter.GetBytes(p.ToInt64()));
                }
            }

            public int color
            {
                get
                {
                    return realTime.ReadInt(RealTimeHeaderField.pColor);
                }
                set
                {
                    realTime.WriteInt(RealTimeHeaderField.pColor, value);
                }
            }
            public int decodeStatus
            {
                get
                {
                    return realTime.ReadInt(RealTimeHeaderField.pDecodeStatus);
                }
                set
                {
                    realTime.WriteInt(RealTimeHeaderField.pDecodeStatus, value);
                }
            }
            public int playerStatus
            {
                get
                {
                    return realTime.ReadInt(RealTimeHeaderField.pPlayerStatus);
                }
                set
                {
                    realTime.WriteInt(RealTimeHeaderField.pPlayerStatus, value);
                }
            }
            public int audioStatus
            {
                get
                {
                    return realTime.ReadInt(RealTimeHeaderField.pAudioStatus);
                }
                set
                {
                    realTime.WriteInt(RealTimeHeaderField.pAudioStatus, value);
                }
            }
            public uint timestamp
            {
                get
                {
                    return realTime.ReadUInt32(RealTimeHeaderField.pTimestamp);
                }
                set
                {
                    realTime.WriteUInt32(RealTimeHeaderField.pTimestamp, value);
                }
            }
            public uint timestamp_ms
            {
                get
                {
                    return realTime.ReadUInt32(RealTimeHeaderField.pTimestampMS);
                }
                set
                {
                    realTime.WriteUInt32(RealTimeHeaderField.pTimestampMS, value);
                }
            }
            public uint startTime
            {
                get
                {
                    return realTime.ReadUInt32(RealTimeHeaderField.pStartTime);
                }
                set
                {
                    realTime.WriteUInt32(RealTimeHeaderField.pStartTime, value);
                }
            }
            public uint endTime
            {
                get
                {
                    return realTime.ReadUInt32(RealTimeHeaderField.pEndTime);
                }
                set
                {
                    realTime.WriteUInt32(RealTimeHeaderField.pEndTime, value);
                }
            }
            public int openType
            {
                get
                {
                    return realTime.ReadInt(RealTimeHeaderField.pOpenType);
                }
                set
                {
                    realTime.WriteInt(RealTimeHeaderField.pOpenType, value);
                }
            }
            public int textChannel
            {
                get
                {
                    return realTime.ReadInt(RealTimeHeaderField.pTextChannel);
                }
                set
                {
                    realTime.WriteInt(RealTimeHeaderField.pTextChannel, value);
                }
            }
            public int focusChannel
            {
                get
                {
                    return realTime.ReadInt(RealTimeHeaderField.pFocusChannel);
                }
                set
                {
                    realTime.WriteInt(RealTimeHeaderField.pFocusChannel, value);
                }
            }
            public int displaySplit
            {
                get
                {
                    return realTime.ReadInt(RealTimeHeaderField.pDisplaySplit);
                }
                set
                {
                    realTime.WriteInt(RealTimeHeaderField.pDisplaySplit, value);
                }
            }
            public int displayPage
            {
                get
                {
                    return realTime.ReadInt(RealTimeHeaderField.pDisplayPage);
                }
                set
                {
                    realTime.WriteInt(RealTimeHeaderField.pDisplayPage, value);
                }
            }
            /// <summary>
            /// Channels are 1-based: channel 1 reads offset 60, and channel 3 reads 60 + 2 * 4 =
            /// 68.
            /// </summary>
            public int imageStatus(uint ch)
            {
                return realTime.ReadInt(RealTimeHeaderField.pImageStatus + (((int)ch - 1) * 4));
            }
            /// <summary>
            /// Returns whatever WriteInt reports, so a caller can check the write.
            /// </summary>
            public int imageStatus(uint ch, int value)
            {
                return realTime.WriteInt(RealTimeHeaderField.pImageStatus + (((int)ch - 1) * 4), value);
            }
        }

        /// <summary>
        /// Gives one view per channel. All views share the single RealTime region and differ only
        /// in their offset.
        /// </summary>
        public struct RealTimeDataStruct
        {
            private MRShareMemory realTime;
            private int index;
            private int offset;
            public void InitValue(int index)
            {
                this.index = index;
                realTime = shareMemDict[ShareMemoryNameString.RealTime];
                // Index is 0-based. For example, index 2 gives offset 1024 + 2 * 10485760 =
                // 20972544, and every field of this struct adds its own offset to that.
                offset = RealTimeHeaderField.HeaderSize + (RealTimeField.DataSize * index);
            }

            public int videoFlag
            {
                get
                {
                    return realTime.ReadInt(offset + RealTimeField.pVideoFlag);
                }
                set
                {
                    realTime.WriteInt(offset + RealTimeField.pVideoFlag, value);
                }
            }
            public int width
            {
                get
                {
                    return realTime.ReadInt(offset + RealTimeField.pWidth);
                }
                set
                {
                    realTime.WriteInt(offset + RealTimeField.pWidth, value);
                }
            }
            public int height
            {
                get
                {
                    return realTime.ReadInt(offset + RealTimeField.pHeight);
                }
                set
                {
                    realTime.WriteInt(offset + RealTimeField.pHeight, value);
                }
            }
            public uint videoSize
            {
                get
                {
                    return realTime.ReadUInt32(offset + RealTimeField.pVideoSize);
                }
                set
                {
                    // Rejects a size before anything is written. The pointer and byte-array
                    // setters below copy according to this stored size, so set it before the frame
                    // bytes.
                    if (value < RealTimeField.VideoSize)
                        realTime.WriteUInt32(offset + RealTimeField.pVideoSize, value);
                    else
                        throw new InvalidOperationException("The video size is too big.");
                }
            }
            public MRShareMemory.ReadIntPtrStruct videoIntPtr
            {
                get
                {
                    // Returns a window over the whole 8388608-byte video area, not only videoSize
                    // bytes. The length of valid data comes from videoSize.
                    return realTime.ReadIntPtr(offset + RealTimeField.pVideo, RealTimeField.VideoSize);
                }
                set
                {
                    // Copies exactly the stored videoSize bytes from value.pointer, so videoSize
                    // must already hold the frame length. The guard tests that stored size, not
                    // the source.
                    if (videoSize < RealTimeField.VideoSize)
                        realTime.WriteByteArray(offset + RealTimeField.pVideo, value.pointer, (int)videoSize);
                    else
                        throw new InvalidOperationException("The video size is too big.");
                }
            }
            public byte[] videoByteAray
            {
                get
                {
                    // Reads exactly videoSize bytes, so the result follows the last size written,
                    // not the capacity.
                    return realTime.ReadByteArray(offset + RealTimeField.pVideo, (int)videoSize);
                }
                set
                {
                    // The guard checks the stored videoSize, not value.Length, so set videoSize to
                    // the array's length first.
                    if (videoSize < RealTimeField.VideoSize)
                        realTime.WriteByteArray(offset + RealTimeField.pVideo, value);
                    else
                        throw new InvalidOperationException("The video size is too big.");
                }
            }

            public int audioFlag
            {
                get
                {
                    return realTime.ReadInt(offset + RealTimeField.pAudioFlag);
                }
                set
                {
                    realTime.WriteInt(offset + RealTimeField.pAudioFlag, value);
                }
            }
            public uint audioSize
            {
                get
                {
                    return realTime.ReadUInt32(offset + RealTimeField.pAudioSize);
                }
                set
                {
                    // Uses the same strict bound as video: 10239 bytes is the largest size
                    // accepted.
                    if (value < RealTimeField.AudioSize)
                        realTime.WriteUInt32(offset + RealTimeField.pAudioSize, value);
                    else
                        throw new InvalidOperationException("The audio size is too big.");
                }
            }
            public MRShareMemory.ReadIntPtrStruct audioIntPtr
            {
                get
                {
                    return realTime.ReadIntPtr(offset + RealTimeField.pAudio, RealTimeField.AudioSize);
                }
                set
                {
                    // Follows the same order as video: set audioSize first, because it decides how
                    // many bytes are copied from value.pointer.
                    if (audioSize < RealTimeField.AudioSize)
                        realTime.WriteByteArray(offset + RealTimeField.pAudio, value.pointer, (int)audioSize);
                    else
                        throw new InvalidOperationException("The audio size is too big.");
                }
            }
            public byte[] audioByteAray
            {
                get
                {
                    return realTime.ReadByteArray(offset + RealTimeField.pAudio, (int)audioSize);
                }
                set
                {
                    if (audioSize < RealTimeField.AudioSize)
                        realTime.WriteByteArray(offset + RealTimeField.pAudio, value);
                    else
                        throw new InvalidOperationException("The audio size is too big.");
                }
            }

            public int textFlag
            {
                get
                {
                    return realTime.ReadInt(offset + RealTimeField.pTextFlag);
                }
                set
                {
                    realTime.WriteInt(offset + RealTimeField.pTextFlag, value);
                }
            }
            public uint textSize
            {
                get
                {
                    return realTime.ReadUInt32(offset + RealTimeField.pTextSize);
                }
                set
                {
                    // The largest accepted size is 5119 bytes. The text setter below relies on
                    // this guard for its byte limit.
                    if (value < RealTimeField.TextSize)
                        realTime.WriteUInt32(offset + RealTimeField.pTextSize, value);
                    else
                        throw new InvalidOperationException("The text size is too big.");
                }
            }
            public MRShareMemory.ReadIntPtrStruct textIntPtr
            {
                get
                {
                    // Returns a window over the full 5120-byte text area; the stored textSize
                    // gives how much of it is valid.
                    return realTime.ReadIntPtr(offset + RealTimeField.pText, RealTimeField.TextSize);
                }
                set
                {
                    if (textSize < RealTimeField.TextSize)
                        realTime.WriteByteArray(offset + RealTimeField.pText, value.pointer, (int)textSize);
                    else
                        throw new InvalidOperationException("The text size is too big.");
                }
            }
            public string text
            {
                get
                {
                    // Decodes the bytes as UTF-16 little-endian (Encoding.Unicode) at two bytes
                    // per char, the same encoding the setter uses.
                    byte[] bytes = realTime.ReadByteArray(offset + RealTimeField.pText, (int)textSize);
                    if (bytes != null)
                        return Encoding.Unicode.GetString(bytes);
                    else
                        return null;
                }
                set
                {
                    // This check counts chars, but each char encodes to two bytes, and textSize
                    // rejects 5120 bytes or more. So 2559 chars store 5118 bytes, while 3000 chars
                    // pass this check, become 6000 bytes and throw when textSize is set, before
                    // any text bytes are written.
                    if (value.Length < RealTimeField.TextSize)
                    {
                        byte[] bytes = Encoding.Unicode.GetBytes(value);
                        // The size goes in before the bytes, so the getter decodes exactly this
                        // byte length.
                        textSize = (uint)bytes.Length;
                        realTime.WriteByteArray(offset + RealTimeField.pText, bytes);
                    }
                    else
                        throw new InvalidOperationException("The text size is too big.");
                }
            }

            public int videoDecoderType
            {
                get
                {
                    return realTime.ReadInt(offset + RealTimeField.pVideoDecoderType);
                }
                set
                {
                    realTime.WriteInt(offset + RealTimeField.pVideoDecoderType, value);
                }
            }
        }




        /// <summary>
        /// Layout: the uncompressed size is at 0 and the compressed size at 4, followed by the
        /// compressed table from offset 8 across 20971520 bytes. Then come the count at 20971528
        /// with 512 bytes reserved, and fixed 512-byte text rows whose length ints start at
        /// 20972040 and whose characters start at 20972044.
        /// </summary>
        private class AllTextField
        {
            public static int SearchTableSize = 20971520;    //20M

            public static int pOrgTableSize = 0;   // gzip之前的資料大小
            public static int pTableSize = pOrgTableSize + 4;  // gzip之後的資料大小
            public static int pTableData = pTableSize + 4;   // 文字表格資料

            public static int TextRowSize = 512;
            public static int pCount = pTableData + SearchTableSize;  // 文字資料數量
            public static int pTextSize = pCount + TextRowSize;       // 單筆文字大小
            public static int pText = pTextSize + 4;      // 單筆文字
        }

        /// <summary>
        /// Holds two independent kinds of data: one compressed, serialized lookup table, and a run
        /// of fixed-size ASCII rows indexed from 0.
        /// </summary>
        public struct AllTextStruct
        {
            private MRShareMemory allText;
            /// <summary>
            /// Seeding an empty table matters because the tableData getter, unlike the HDD list
            /// getters, has no zero-size check and always decompresses tableSize bytes.
            /// </summary>
            public void InitValue()
            {
                allText = shareMemDict[ShareMemoryNameString.AllText];
                if (tableSize == 0) // a new region only: a reader's Open keeps the writer's table
                    tableData = new Dictionary<uint, Dictionary<int, int>>();
            }
            public int orgTableSize
            {
                get
                {
                    return allText.ReadInt(AllTextField.pOrgTableSize);
                }
                set
                {
                    // The bound applies to the uncompressed length as well. A table whose
                    // serialized form reaches 20971520 bytes is refused even if it would compress
                    // below that.
                    if (value < AllTextField.SearchTableSize)
                        allText.WriteInt(AllTextField.pOrgTableSize, value);
                    else
                        throw new InvalidOperationException("The table size is too big.");
                }
            }
            public int tableSize
            {
                get
                {
                    return allText.ReadInt(AllTextField.pTableSize);
                }
                set
                {
                    if (value < AllTextField.SearchTableSize)
                        allText.WriteInt(AllTextField.pTableSize, value);
                    else
                        throw new InvalidOperationException("The table size is too big.");
                }
            }
            public Dictionary<uint, Dictionary<int, int>> tableData
            {
                get
                {
                    // Reads tableSize compressed bytes, inflates them to orgTableSize bytes and
                    // deserializes the result. Each get builds a new dictionary, so edits to it
                    // stay local until the whole table is assigned back.
                    return (Dictionary<uint, Dictionary<int, int>>)allText.ReadByteArray(AllTextField.pTableData, tableSize)
                        .Decompress(orgTableSize)
                        .ByteArrayToObject();
                }
                set
                {
                    // Serializes and then compresses. Both size fields are written before the
                    // bytes so the getter knows how much to read and how large the inflated data
                    // is.
                    byte[] tableByte = value.ObjectToByteArray();
                    byte[] tableByteCompress = tableByte.Compress();
                    if (tableByteCompress != null)
                    {
                        orgTableSize = tableByte.Length;
                        tableSize = tableByteCompress.Length;
                        if (tableSize < AllTextField.SearchTableSize)
                            allText.WriteByteArray(AllTextField.pTableData, tableByteCompress);
                        else
                            throw new InvalidOperationException("The table size is too big.");
                    }
                    else
                        throw new InvalidOperationException("Compress Error.");
                }
            }
            /// <summary>
            /// text(index, json) never updates this value. Callers keep the count in step with the
            /// rows they write.
            /// </summary>
            public int count
            {
                get
                {
                    return allText.ReadInt(AllTextField.pCount);
                }
                set
                {
                    allText.WriteInt(AllTextField.pCount, value);
                }
            }
            /// <summary>
            /// Rows are 0-based. For example, row 2 reads its length at 20972040 + 1024 and its
            /// characters 4 bytes after that.
            /// </summary>
            public string text(int index)
            {
                int size = allText.ReadInt(AllTextField.pTextSize + AllTextField.TextRowSize*index);
                return allText.ReadStringASCII(AllTextField.pText + AllTextField.TextRowSize * index, size);
            }
            public int text(int index, string json)
            {
                // A row is 512 bytes with a 4-byte length prefix, leaving 508. A string of 508
                // chars or more is refused with -1, so at most 507 chars go into a row.
                if (json.Length >= AllTextField.TextRowSize-4)
                    return -1;

                // The characters are written first and the length prefix after, using the size
                // that WriteStringASCII returns. That size is also the return value.
                int size = allText.WriteStringASCII(AllTextField.pText + AllTextField.TextRowSize * index, json);

                allText.WriteInt(AllTextField.pTextSize + AllTextField.TextRowSize * index, size);

                return size;
            }
        }


        // 預覽時間軸上圖示需要的統計資料
        // 使用方法：
        // 1. 開啟預覽時先計算統計資料
        //    取得Connot Play時間帶資料
        //    紀錄起始時間
        //    送出多c1 (timestamp=下一個時間改變的時間點)
        // 2. 預覽時間軸有使用到EventStatus
        // 3. 若時間改變(例如滾動時間捲軸)、正/反向改變、FF改變或停止，則重新計算統計

        private class EventStatusField
        {
            /// <summary>
            /// Status bytes start at offset 12, after the start time, end time and count ints.
            /// status(index, byte) refuses any index of 1048560 or more, so the last writable byte
            /// is at 12 + 1048559 = 1048571.
            /// </summary>
            public static int EventStatusSize = 1048576;    //1MB
            // 每一分鐘1個byte (bit0..6)代表1~7個事件類型是否有事件
            // 可以依需求縮放換GOP單位或不同事件種類

            public static int pStartTime = 0;   // 計算統計的開始時間
            public static int pEndTime = pStartTime + 4;  // 計算統計的結束時間
            public static int pCount = pEndTime + 4;  // 統計天數
            public static int pStatus = pCount + 4;   // 連續的統計天數，起始時間為00:00
            //Status(n) 對應日期為 startTime + (n*1440分) 時刻
        }

        /// <summary>
        /// count is stored only as written: neither status method reads it or checks indexes
        /// against it.
        /// </summary>
        public struct EventStatuStruct
        {
            private MRShareMemory eventStatus;
            public void InitValue()
            {
                eventStatus = shareMemDict[ShareMemoryNameString.EventStatus];
            }

            public uint startTime
            {
                get
                {
                    return eventStatus.ReadUInt32(EventStatusField.pStartTime);
                }
                set
                {
                    eventStatus.WriteUInt32(EventStatusField.pStartTime, value);
                }
            }
            public uint endTime
            {
                get
                {
                    return eventStatus.ReadUInt32(EventStatusField.pEndTime);
                }
                set
                {
                    eventStatus.WriteUInt32(EventStatusField.pEndTime, value);
                }
            }
            public int count
            {
                get
                {
                    return eventStatus.ReadInt(EventStatusField.pCount);
                }
                set
                {
                    eventStatus.WriteInt(EventStatusField.pCount, value);
                }
            }
            /// <summary>
            /// Reads one byte at pStatus + index; index 0 is offset 12.
            /// </summary>
            public byte status(int index)
            {
                return eventStatus.ReadByte(EventStatusField.pStatus + index);
            }
            /// <summary>
            /// Returns -1 and writes nothing when index is 1048560 (EventStatusSize - 16) or more.
            /// Otherwise it writes the byte and returns 0; for example, index 1048559 lands at
            /// offset 1048571.
            /// </summary>
            public int status(int index, byte status)
            {
                if (index >= EventStatusField.EventStatusSize - 16)
                {
                    return -1;
                }
                eventStatus.WriteByte(EventStatusField.pStatus + index, status);
                return 0;
            }
        }

        /// <summary>
        /// 播放來源
        /// </summary>
        public enum SourceType
        {
            /// <summary>
            /// HDD
            /// </summary>
            HDD,
            /// <summary>
            /// SD
            /// </summary>
            SD,
            /// <summary>
            /// AVI
            /// </summary>
            AVI
        }

        /// <summary>
        /// Layout: type at 0, the two time-list sizes at 4 and 8, and the compressed time list from
        /// 12 across 2097152 bytes. After that come the two event-list sizes at 2097164 and
        /// 2097168, and the compressed event list from 2097172.
        /// </summary>
        private class PlayListHDDField
        {
            public static int PlayListHDDSize = 10485760;    //10MB
            public static int TimeListSize = 2097152 ;       //2MB  (128*16384)
            /// <summary>
            /// 10485760 - 2097152 - 16 = 8388592 bytes. Both event-list size setters bound their
            /// values by this number.
            /// </summary>
            public static int EventListSize = (PlayListHDDSize - TimeListSize - 16);  //約8MB

            public static int pType = 0;         //卡號
            public static int pOrgListSize = pType + 4;  // gzip之前的資料大小
            public static int pTimeListSize = pOrgListSize + 4;  // gzip之後的資料大小
            public static int pTimeList = pTimeListSize + 4;     // 時間表格資料, 若索引列表比較大:
            //中間有可能用offset (GOP最後一個frame tag的size>64k)，
            //bit0不使用 (GOP開頭有音、影、文件時一定設0)
            public static int pOrgEventListSize = pTimeList + (TimeListSize);  // gzip之前的資料大小
            public static int pEventListSize = pOrgEventListSize + 4;  // gzip之後的資料大小
            public static int pEventList = pEventListSize + 4;   // 事件列表資料
        }

        /// <summary>
        /// Holds two independent compressed objects, each with its own pair of sizes. In both
        /// getters a compressed size of 0 means no list.
        /// </summary>
        public struct PlayListHDDStruct
        {
            private MRShareMemory playListHDD;
            public void InitValue()
            {
                playListHDD = shareMemDict[ShareMemoryNameString.PlayListHDD];
            }

            public int type
            {
                get
                {
                    return playListHDD.ReadInt(PlayListHDDField.pType);
                }
                set
                {
                    playListHDD.WriteInt(PlayListHDDField.pType, value);
                }
            }
            public int orgListSize
            {
                get
                {
                    return playListHDD.ReadInt(PlayListHDDField.pOrgListSize);
                }
                set
                {
                    // The uncompressed length is bound by TimeListSize too, so the serialized
                    // array must stay under 2097152 bytes before compression.
                    if (value < PlayListHDDField.TimeListSize)
                        playListHDD.WriteInt(PlayListHDDField.pOrgListSize, value);
                    else
                        throw new InvalidOperationException("The time list size is too big.");
                }
            }
            public int timeListSize
            {
                get
                {
                    return playListHDD.ReadInt(PlayListHDDField.pTimeListSize);
                }
                set
                {
                    if (value < PlayListHDDField.TimeListSize)
                        playListHDD.WriteInt(PlayListHDDField.pTimeListSize, value);
                    else
                        throw new InvalidOperationException("The time list size is too big.");
                }
            }
            public uint[] timeList
            {
                get
                {
                    // A zero size means no list: the getter returns null instead of decompressing,
                    // and the setter stores 0 when given null.
                    if (timeListSize == 0)
                        return null;
                    return (uint[])playListHDD.ReadByteArray(PlayListHDDField.pTimeList, timeListSize)
                        .Decompress(orgListSize)
                        .ByteArrayToObject();
                }
                set
                {
                    if (value == null)
                    {
                        timeListSize = 0;
                        return;
                    }
                    // Follows the same path as the AllText table: serialize, compress, record both
                    // sizes, then write. A null result from compression throws.
                    byte[] timeByte = value.ObjectToByteArray();
                    byte[] timeByteCompress = timeByte.Compress();
                    if (timeByteCompress != null)
                    {
                        orgListSize = timeByte.Length;
                        timeListSize = timeByteCompress.Length;
                        if (timeListSize < PlayListHDDField.TimeListSize)
                            playListHDD.WriteByteArray(PlayListHDDField.pTimeList, timeByteCompress);
                        else
                            throw new InvalidOperationException("The time list size is too big.");
                    }
                    else
                        throw new InvalidOperationException("Compress error.");
                }
            }

            public int orgEventListSize
            {
                get
                {
                    return playListHDD.ReadInt(PlayListHDDField.pOrgEventListSize);
                }
                set
                {
                    // As with the time list, this bound of 8388592 also limits the serialized
                    // event list before compression.
                    if (value < PlayListHDDField.EventListSize)
                        playListHDD.WriteInt(PlayListHDDField.pOrgEventListSize, value);
                    else
                        throw new InvalidOperationException("The event list size is too big.");
                }
            }
            public int eventListSize
            {
                get
                {
                    return playListHDD.ReadInt(PlayListHDDField.pEventListSize);
                }
                set
                {
                    if (value < PlayListHDDField.EventListSize)
                        playListHDD.WriteInt(PlayListHDDField.pEventListSize, value);
                    else
                        throw new InvalidOperationException("The event list size is too big.");
                }
            }
            /// <summary>
            /// Each get deserializes a new list. Changes to it are kept only by assigning the list
            /// back, which serializes and compresses the whole list again.
            /// </summary>
            public List<Dictionary<string, object>> eventList
            {
                get
                {
                    if (eventListSize == 0)
                        return null;
                    return (List<Dictionary<string, object>>)playListHDD.ReadByteArray(PlayListHDDField.pEventList, eventListSize)
                        .Decompress(orgEventListSize)
                        .ByteArrayToObject();
                }
                set
                {
                    if (value == null)
                    {
                        eventListSize = 0;
                        return;
                    }
                    byte[] eventByte = value.ObjectToByteArray();
                    byte[] eventByteCompress = eventByte.Compress();
                    if (eventByteCompress != null)
                    {
                        orgEventListSize = eventByte.Length;
                        eventListSize = eventByteCompress.Length;
                        if (eventListSize < PlayListHDDField.EventListSize)
                            playListHDD.WriteByteArray(PlayListHDDField.pEventList, eventByteCompress);
                        else
                            throw new InvalidOperationException("The event list size is too big.");
                    }
                    else
                        throw new InvalidOperationException("Compress error.");
                }
            }

        }

        /// <summary>
        /// Layout: type at 0, byte length at 4, and UTF-8 text from offset 8.
        /// </summary>
        private class PlayListSDField
        {
            public static int PlayListSDSize = 10485760;    //10MB

            public static int pType = 0;         //卡號
            public static int pSize = pType + 4;
            public static int pData = pSize + 4;       //空一個128k byte的表格, 輸入線性
        }

        public struct PlayListSDStruct
        {
            private MRShareMemory playListSD;
            public void InitValue()
            {
                playListSD = shareMemDict[ShareMemoryNameString.PlayListSD];
            }

            public int type
            {
                get
                {
                    return playListSD.ReadInt(PlayListSDField.pType);
                }
                set
                {
                    playListSD.WriteInt(PlayListSDField.pType, value);
                }
            }
            public int size
            {
                get
                {
                    return playListSD.ReadInt(PlayListSDField.pSize);
                }
                set
                {
                    // The bound is the whole 10485760-byte region, even though the text itself
                    // starts 8 bytes in.
                    if (value < PlayListSDField.PlayListSDSize)
                        playListSD.WriteInt(PlayListSDField.pSize, value);
                    else
                        throw new InvalidOperationException("The SD json list size is too big.");
                }
            }
            public string json
            {
                get
                {
                    int size = playListSD.ReadInt(PlayListSDField.pSize);
                    // size is a byte count, so it is larger than the char count whenever the text
                    // is not plain ASCII.
                    return playListSD.ReadStringUTF8(PlayListSDField.pData, size);
                }
                set
                {
                    // WriteStringUTF8 writes the text and returns a count, which becomes size so
                    // the getter reads back that many bytes.
                    this.size = playListSD.WriteStringUTF8(PlayListSDField.pData, value);
                }
            }
        }


        /// <summary>
        /// Uses the same layout as the SD list, with a type int at 0, a byte length at 4 and UTF-8
        /// text from 8.
        /// </summary>
        private class PlayListAVIField
        {
            public static int PlayListAVISize = 10485760;    //10MB

            public static int pType = 0;
            public static int pSize = pType + 4;
            public static int pData = pSize + 4;       //空一個128k byte的表格, 輸入線性
        }

        public struct PlayListAVIStruct
        {
            private MRShareMemory playListAVI;
            public void InitValue()
            {
                playListAVI = shareMemDict[ShareMemoryNameString.PlayListAVI];
            }

            public int type
            {
                get
                {
                    return playListAVI.ReadInt(PlayListAVIField.pType);
                }
                set
                {
                    playListAVI.WriteInt(PlayListAVIField.pType, value);
                }
            }
            public int size
            {
                get
                {
                    return playListAVI.ReadInt(PlayListAVIField.pSize);
                }
                set
                {
                    if (value < PlayListAVIField.PlayListAVISize)
                        playListAVI.WriteInt(PlayListAVIField.pSize, value);
                    else
                        throw new InvalidOperationException("The AVI json list size is too big.");
                }
            }
            public string json
            {
                get
                {
                    int size = playListAVI.ReadInt(PlayListAVIField.pSize);
                    return playListAVI.ReadStringUTF8(PlayListAVIField.pData, size);
                }
                set
                {
                    // Here the unqualified size is this struct's own size property, the same
                    // member the SD and Config setters reach through this.size.
                    size = playListAVI.WriteStringUTF8(PlayListAVIField.pData, value);
                }
            }
        }


        /// <summary>
        /// There is no type field here: the length sits at 0 and the UTF-8 text starts at 4, so
        /// these offsets sit 4 bytes lower than in the play-list regions.
        /// </summary>
        private class ConfigField
        {
            public static int ConfigSize = 1048576;    //1MB

            public static int pSize = 0;
            public static int pData = pSize + 4;
        }

        public struct ConfigStruct
        {
            private MRShareMemory config;
            public void InitValue()
            {
                config = shareMemDict[ShareMemoryNameString.Config];
            }
            
            public int size
            {
                get
                {
                    return config.ReadInt(ConfigField.pSize);
                }
                set
                {
                    if (value < ConfigField.ConfigSize)
                        config.WriteInt(ConfigField.pSize, value);
                    else
                        throw new InvalidOperationException("The config json size is too big.");
                }
            }
            public string json
            {
                get
                {
                    int size = config.ReadInt(ConfigField.pSize);
                    return config.ReadStringUTF8(ConfigField.pData, size);
                }
                set
                {
                    this.size = config.WriteStringUTF8(ConfigField.pData, value);
                }
            }
        }

        /// <summary>
        /// Returns the region's size in bytes, or -1 for a name without a case. The count goes up
        /// before the switch, so a call that returns -1 has still been counted.
        /// </summary>
        public int Open(ShareMemoryName name, int capacity, int maxChannel)
        {
            // TryGetValue lets the first Open start from 0, so the first call stores 1 and the
            // second stores 2.
            openCount[name] = (openCount.TryGetValue(name, out int users) ? users : 0) + 1;
            switch (name)
            {
                case ShareMemoryName.RealTime:
                    // Ignores the caller's capacity and computes it from maxChannel. For example,
                    // maxChannel 4 gives 1024 + 4 * 10485760 = 41944064 bytes. The int product
                    // stays in range only up to maxChannel 204.
                    capacity = RealTimeHeaderField.HeaderSize + (RealTimeField.DataSize * maxChannel);
                    // A region already in shareMemDict is reused as it is, so its size comes from
                    // its first Open. Later calls only rebind this instance's views and return the
                    // size computed for this call.
                    if (!shareMemDict.ContainsKey(ShareMemoryNameString.RealTime))
                    {
                        MRShareMemory mMap = new MRShareMemory();
                        mMap.Open(ShareMemoryNameString.RealTime, capacity);
                        shareMemDict.Add(ShareMemoryNameString.RealTime, mMap);
                    }
                    if (!shareMemDict.ContainsKey(ShareMemoryNameString.RealTime))
                    {
                        return -1;
                    }
                    RealTimeHeader.InitValue(maxChannel);
                    // Creates a new array each time. RealTimeData[c].InitValue(c) changes the
                    // array element in place because array elements are variables; a struct copied
                    // into a local would be initialized only in that copy.
                    RealTimeData = new RealTimeDataStruct[maxChannel];
                    for (int c = 0; c < maxChannel; c++)
                    {
                        RealTimeData[c].InitValue(c);
                    }
                    return capacity;
                case ShareMemoryName.AllText:
                    // Only this case keeps the caller's capacity, adding pTableSize (4). For
                    // example, 30000000 becomes 30000004, which is also the value returned. Rows
                    // start past offset 20972040, so the capacity decides how many rows fit.
                    capacity += AllTextField.pTableSize;
                    if (!shareMemDict.ContainsKey(ShareMemoryNameString.AllText))
                    {
                        MRShareMemory mMap = new MRShareMemory();
                        mMap.Open(ShareMemoryNameString.AllText, capacity);
                        shareMemDict.Add(ShareMemoryNameString.AllText, mMap);
                    }
                    if (!shareMemDict.ContainsKey(ShareMemoryNameString.AllText))
                    {
                        return -1;
                    }
                    AllText.InitValue();
                    return capacity;
                case ShareMemoryName.EventStatus:
                    // This case and all later ones use fixed region sizes and ignore both capacity
                    // and maxChannel.
                    capacity = EventStatusField.EventStatusSize;
                    if (!shareMemDict.ContainsKey(ShareMemoryNameString.EventStatus))
                    {
                        MRShareMemory mMap = new MRShareMemory();
                        mMap.Open(ShareMemoryNameString.EventStatus, capacity);
                        shareMemDict.Add(ShareMemoryNameString.EventStatus, mMap);
                    }
                    if (!shareMemDict.ContainsKey(ShareMemoryNameString.EventStatus))
                    {
                        return -1;
                    }
                    EventStatus.InitValue();
                    return capacity;
                case ShareMemoryName.PlayListHDD:
                    capacity = PlayListHDDField.PlayListHDDSize;
                    if (!shareMemDict.ContainsKey(ShareMemoryNameString.PlayListHDD))
                    {
                        MRShareMemory mMap = new MRShareMemory();
                        mMap.Open(ShareMemoryNameString.PlayListHDD, capacity);
                        shareMemDict.Add(ShareMemoryNameString.PlayListHDD, mMap);
                    }
                    if (!shareMemDict.ContainsKey(ShareMemoryNameString.PlayListHDD))
                    {
                        return -1;
                    }
                    PlayListHDD.InitValue();
                    return capacity;
                case ShareMemoryName.PlayListSD:
                    capacity = PlayListSDField.PlayListSDSize;
                    if (!shareMemDict.ContainsKey(ShareMemoryNameString.PlayListSD))
                    {
                        MRShareMemory mMap = new MRShareMemory();
                        mMap.Open(ShareMemoryNameString.PlayListSD, capacity);
                        shareMemDict.Add(ShareMemoryNameString.PlayListSD, mMap);
                    }
                    if (!shareMemDict.ContainsKey(ShareMemoryNameString.PlayListSD))
                    {
                        return -1;
                    }
                    PlayListSD.InitValue();
                    return capacity;
                case ShareMemoryName.PlayListAVI:
                    capacity = PlayListAVIField.PlayListAVISize;
                    if (!shareMemDict.ContainsKey(ShareMemoryNameString.PlayListAVI))
                    {
                        MRShareMemory mMap = new MRShareMemory();
                        mMap.Open(ShareMemoryNameString.PlayListAVI, capacity);
                        shareMemDict.Add(ShareMemoryNameString.PlayListAVI, mMap);
                    }
                    if (!shareMemDict.ContainsKey(ShareMemoryNameString.PlayListAVI))
                    {
                        return -1;
                    }
                    PlayListAVI.InitValue();
                    return capacity;
                case ShareMemoryName.Config:
                    capacity = ConfigField.ConfigSize;
                    if (!shareMemDict.ContainsKey(ShareMemoryNameString.Config))
                    {
                        MRShareMemory mMap = new MRShareMemory();
                        mMap.Open(ShareMemoryNameString.Config, capacity);
                        shareMemDict.Add(ShareMemoryNameString.Config, mMap);
                    }
                    if (!shareMemDict.ContainsKey(ShareMemoryNameString.Config))
                    {
                        return -1;
                    }
                    Config.InitValue();
                    return capacity;
            }
            return -1;
        }

        /// <summary>
        /// Returns 0 while other users remain or after a successful unmap. It returns -1 when no
        /// region is mapped under the name or when MRShareMemory.Close reports a non-zero result.
        /// </summary>
        public int Close(ShareMemoryName name)
        {
            // The assignment inside the condition stores the decremented count and then tests it.
            // After two Opens, the first Close leaves 1 and returns 0 with the region still
            // mapped, and the second leaves 0 and goes on to unmap. A name that was never opened
            // skips the count entirely.
            if (openCount.TryGetValue(name, out int users) && (openCount[name] = users - 1) > 0)
                return 0;
            string target = "";
            switch (name)
            {
                case ShareMemoryName.RealTime:
                    target = ShareMemoryNameString.RealTime;
                    break;
                case ShareMemoryName.AllText:
                    target = ShareMemoryNameString.AllText;
                    break;
                case ShareMemoryName.EventStatus:
                    target = ShareMemoryNameString.EventStatus;
                    break;
                case ShareMemoryName.PlayListHDD:
                    target = ShareMemoryNameString.PlayListHDD;
                    break;
                case ShareMemoryName.PlayListSD:
                    target = ShareMemoryNameString.PlayListSD;
                    break;
                case ShareMemoryName.PlayListAVI:
                    target = ShareMemoryNameString.PlayListAVI;
                    break;
                case ShareMemoryName.Config:
                    target = ShareMemoryNameString.Config;
                    break;
            }
            List<string> keys = new List<string>(shareMemDict.Keys);
            if (keys.Contains(target))
            {
                // A non-zero result short-circuits the Remove, so the entry stays in shareMemDict
                // and -1 is returned, even though the count has already dropped.
                int result = shareMemDict[target].Close();
                if (result == 0 && shareMemDict.Remove(target))
                    return result;
                else
                    return -1;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns a copy of the names of regions mapped in this process, so callers can keep or
        /// change the list without touching shareMemDict.
        /// </summary>
        public List<string> ActiveShareMemoryName()
        {
            return new List<string>(shareMemDict.Keys);
        }

        
        /// <summary>
        /// Returns a 4-byte window over the header's color field. The dictionary indexer throws
        /// KeyNotFoundException when RealTime is not open.
        /// </summary>
        public MRShareMemory.ReadIntPtrStruct Debug()
        {
            return shareMemDict[ShareMemoryNameString.RealTime].ReadIntPtr(RealTimeHeaderField.pColor, 4);
        }
    }
}
