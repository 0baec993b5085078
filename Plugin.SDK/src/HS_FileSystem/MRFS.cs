/*
 * Wraps a native recording file-system library through P/Invoke and adds two search helpers on top
 * of it. MRFS_Initial fills the native handle, and every other wrapper returns a failure value
 * while that handle is still zero. MRFS_Open stores a play handle for each channel. Later
 * per-channel calls look that handle up by channel index, under a shared lock. Text and list
 * results come back as native pointers and are decoded here as ANSI, UTF-16 or UTF-8 strings. The
 * helpers turn a per-second availability string into start/end ranges and read an event table from
 * an SQLite file.
 */
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Plugin.SDK.HS_SQLite;
using Plugin.SDK.HS_Utility;
using System.Collections.Generic;
using System.Text;

namespace Plugin.SDK.HS_FileSystem
{
    public class MRFS
    {
        public enum MRDVR_MODULE
        {
            UNMRMD = -1,
            MR8000 = 0,
            MR8201 = 1,
            MR420 = 2
        }

        const string DLL_PATH = "MRFS.dll";

        /// <summary>
        /// Every import passes the file-system handle by ref, so any value the native call writes
        /// back lands directly in fsHandle. Strings are returned as raw IntPtr and decoded by hand
        /// below, so CharSet has no effect on those returns.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_Check(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_Rebuild(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_Initial(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_Destroy(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_Open(ref IntPtr FSHandle, int Channel);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_Close(ref IntPtr FSHandle, int PlayHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_CloseAll(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_StartPlay(ref IntPtr FSHandle, int PlayHandle, uint UTC, int mode);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_GetNextFrame(ref IntPtr FSHandle, int PlayHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_GetVideoData(ref IntPtr FSHandle, int PlayHandle, byte[] Buf, int BufSize);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_GetAudioData(ref IntPtr FSHandle, int PlayHandle, byte[] Buf, int BufSize);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern uint MR_FS_GetFrameUTC(ref IntPtr FSHandle, int PlayHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern uint MR_FS_GetFrameUTCms(ref IntPtr FSHandle, int PlayHandle);
        /// <summary>
        /// A C# bool return is marshalled by default as a 4-byte Win32 BOOL; I1 makes the runtime
        /// read a single byte instead.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MR_FS_IsIFrame(ref IntPtr FSHandle, int PlayHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr MR_FS_GetFrameHeader(ref IntPtr FSHandle, int PlayHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr MR_FS_GetDVRFrameHeader(ref IntPtr FSHandle, int PlayHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr MR_FS_GetHourList(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr MR_FS_GetSecList(ref IntPtr FSHandle, uint Timestamp);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_GetTextData(ref IntPtr FSHandle, uint Timestamp, byte[] Buf, int BufSize);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_GetTextData2(ref IntPtr FSHandle, uint Timestamp, int msTime, byte[] Buf, int BufSize);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern uint MR_FS_GetNextTextData(ref IntPtr FSHandle, int PlayHandle, byte[] Buf, int BufSize);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr MR_FS_GetAllTextData(ref IntPtr FSHandle, uint Timestamp, int Count);
        /// <summary>
        /// FillArray has no MarshalAs attribute, so it is passed with the default 4-byte BOOL
        /// layout.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr MR_FS_GetAllTextData2(ref IntPtr FSHandle, uint Timestamp, int Count, bool FillArray);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr MR_FS_GetFirstTextData(ref IntPtr FSHandle, uint Timestamp);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr MR_FS_GetAlarmTitle(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr MR_FS_GetChannelTitle(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern uint MR_FS_GetFPS(ref IntPtr FSHandle, int PlayHandle);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_FillTextData(ref IntPtr FSHandle, uint Timestamp, int Count);
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int MR_FS_ChangePlayMode(ref IntPtr FSHandle, int PlayHandle, int mode);
        #region ========  DLL與C#函數介接  ========
        /// <summary>
        /// Starts as IntPtr.Zero and becomes non-zero only through a native call that receives it
        /// by ref, in practice MRFS_Initial. The zero checks in the wrappers rely on this.
        /// </summary>
        IntPtr fsHandle;
        /// <summary>
        /// Maps a channel index to the play handle returned by MR_FS_Open. Slots keep their default
        /// 0 until opened and are not reset by MRFS_Close. An index outside MAX_CHANNEL throws
        /// IndexOutOfRangeException.
        /// </summary>
        int[] playHandle = new int[MRFS_Define.MAX_CHANNEL];
        /// <summary>
        /// Serializes the wrappers that read or write playHandle or the hour/second lists. The
        /// pointer-to-UTF-8 wrappers below do not take it.
        /// </summary>
        object thisLock = new object();

        public MRFS()
        {
            this.fsHandle = new IntPtr();
        }
        ~MRFS()
        {

        }
        public int MRFS_Check()
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_FS_Check(ref fsHandle);
        }
        public int MRFS_Rebuild()
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_FS_Rebuild(ref fsHandle);
        }
        /// <summary>
        /// This is the only wrapper without a zero-handle guard, because it is the call that gives
        /// fsHandle its value.
        /// </summary>
        public int MRFS_Initial()
        {
            return MR_FS_Initial(ref fsHandle);
        }
        public int MRFS_Destroy()
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_FS_Destroy(ref fsHandle);
        }
        /// <summary>
        /// The play handle is stored and returned inside the lock, so a concurrent call for the
        /// same channel never sees a half-updated slot.
        /// </summary>
        public int MRFS_Open(int channel)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            lock (thisLock)
            {
                this.playHandle[channel] = MR_FS_Open(ref fsHandle, channel);
                return this.playHandle[channel];
            }

        }
        public int MRFS_Close(int channel)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            lock (thisLock)
            {
                // Passes the stored play handle, not the channel number, to the native close.
                return MR_FS_Close(ref fsHandle, this.playHandle[channel]);
            }
        }
        public int MRFS_CloseAll()
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_FS_CloseAll(ref fsHandle);
        }
        public int MRFS_ChangePlayMode(int channel, int mode)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            lock (thisLock)
            {
                return MR_FS_ChangePlayMode(ref fsHandle, this.playHandle[channel], mode);
            }
        }
        public int MRFS_StartPlay(int channel, uint UTC, int mode)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            lock (thisLock)
            {
                return MR_FS_StartPlay(ref fsHandle, this.playHandle[channel], UTC, mode);
            }
        }
        public int MRFS_GetAudioData(int channel, byte[] Buf, int BufSize)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            lock (thisLock)
            {
                return MR_FS_GetAudioData(ref fsHandle, this.playHandle[channel], Buf, BufSize);
            }
        }
        public int MRFS_GetVideoData(int channel, byte[] Buf, int BufSize)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            lock (thisLock)
            {
                return MR_FS_GetVideoData(ref fsHandle, this.playHandle[channel], Buf, BufSize);
            }
        }
        public int MRFS_GetNextFrame(int channel)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            lock (thisLock)
            {
                return MR_FS_GetNextFrame(ref fsHandle, this.playHandle[channel]);
            }
        }
        public uint MRFS_GetFrameUTC(int channel)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return 0;
            }
            lock (thisLock)
            {
                return MR_FS_GetFrameUTC(ref fsHandle, this.playHandle[channel]);
            }
        }
        /// <summary>
        /// Uses 0xFFFFFFFF as its no-handle value, whereas MRFS_GetFrameUTC uses 0. Callers must
        /// test each against its own sentinel.
        /// </summary>
        public uint MRFS_GetFrameUTCms(int channel)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return 0xFFFFFFFF;
            }
            lock (thisLock)
            {
                return MR_FS_GetFrameUTCms(ref fsHandle, this.playHandle[channel]);
            }
        }
        public bool MRFS_IsIFrame(int channel)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return false;
            }
            lock (thisLock)
            {
                return MR_FS_IsIFrame(ref fsHandle, this.playHandle[channel]);
            }
        }
        //傳回json格式字串
        public string MRFS_GetFrameHeader(int channel)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return null;
            }
            lock (thisLock)
            {
                // The native pointer is read as a null-terminated UTF-16 string while the lock is
                // still held.
                return Marshal.PtrToStringUni(MR_FS_GetFrameHeader(ref fsHandle, this.playHandle[channel]));
            }
        }
        //傳回json格式字串
        public string MRFS_GetDVRFrameHeader(int channel)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return null;
            }
            lock (thisLock)
            {
                return Marshal.PtrToStringUni(MR_FS_GetDVRFrameHeader(ref fsHandle, this.playHandle[channel]));
            }
        }
        //傳回uint array格式字串
        public uint[] MRFS_GetHourList()
        {
            // Unlike the per-channel wrappers, this relies on MRFS_Check for the zero-handle test.
            // That call runs inside the lock, and a negative native result also returns null.
            string buffer;
            lock (thisLock)
            {
                if (MRFS_Check() < 0)
                {
                    return null;
                }
                // The list arrives as a single-byte (ANSI) string.
                buffer = Marshal.PtrToStringAnsi(MR_FS_GetHourList(ref fsHandle));
                if (buffer.Length <= 0)
                {
                    return null;
                }

                // Each newline-separated piece must be a decimal uint, otherwise uint.Parse throws
                // FormatException. For example, "100\n200" becomes { 100, 200 }.
                return Array.ConvertAll(buffer.Split('\n'), uint.Parse);
            }
        }
        //傳回uint array格式字串
        public string MRFS_GetSecList(uint timestamp)
        {
            lock (thisLock)
            {
                if (MRFS_Check() < 0)
                {
                    return null;
                }
                // Returned unparsed. MRFS_GetSecListSearchVideoTime interprets it as one character
                // per second.
                string buffer = Marshal.PtrToStringAnsi(MR_FS_GetSecList(ref fsHandle, timestamp));
                if (buffer.Length <= 0)
                {
                    return null;
                }
                return buffer;
            }

        }
        public string MRFS_GetTextData(uint Timestamp)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return null;
            }
            lock (thisLock)
            {
                // The native call is given the whole buffer size. If it fills every byte with no
                // zero terminator, IndexOf returns -1 and an empty string is returned instead of
                // the text.
                byte[] buffer = new byte[MRFS_Define.TEXT_BUFFER_SIZE];
                if (MR_FS_GetTextData(ref fsHandle, Timestamp, buffer, MRFS_Define.TEXT_BUFFER_SIZE) < 0)
                {
                    return null;
                }

                int iLen = Array.IndexOf<byte>(buffer, 0);
                if (iLen < 0)
                {
                    return string.Empty;
                }
                // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on
                // .NET Core and later, so the decoded text depends on the runtime.
                return Encoding.Default.GetString(buffer, 0, iLen);
            }

        }
        public string MRFS_GetTextData2(uint Timestamp, int msTime)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return null;
            }
            lock (thisLock)
            {
                // One byte larger than the size handed to the native call. As long as the call
                // writes within that size, the last byte stays zero and IndexOf always finds a
                // terminator.
                byte[] buffer = new byte[MRFS_Define.TEXT_BUFFER_SIZE + 1];
                if (MR_FS_GetTextData2(ref fsHandle, Timestamp, msTime, buffer, MRFS_Define.TEXT_BUFFER_SIZE) < 0)
                {
                    return null;
                }
                int iLen = Array.IndexOf<byte>(buffer, 0);
                if (iLen < 0)
                {
                    return string.Empty;
                }
                return Encoding.Default.GetString(buffer, 0, iLen);
            }
        }
        public string MRFS_GetNextTextData(int channel)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return null;
            }
            lock (thisLock)
            {
                byte[] buffer = new byte[MRFS_Define.TEXT_BUFFER_SIZE + 1];
                // The native result is unsigned, so only a return of 0 is treated as no data and
                // mapped to null.
                if (MR_FS_GetNextTextData(ref fsHandle, this.playHandle[channel], buffer, MRFS_Define.TEXT_BUFFER_SIZE) <= 0)
                {
                    return null;
                }
                int iLen = Array.IndexOf<byte>(buffer, 0);
                if (iLen < 0)
                {
                    return string.Empty;
                }
                return Encoding.Default.GetString(buffer, 0, iLen);
            }
        }
        /// <summary>
        /// Scans forward byte by byte until a zero byte and copies exactly that many bytes before
        /// decoding them as UTF-8. For example, bytes 41 42 00 give len 2 and "AB". A null pointer
        /// yields an empty string rather than null.
        /// </summary>
        private string PtrToStringUTF8(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return string.Empty;
            int len = 0;
            while (Marshal.ReadByte(ptr, len) != 0) len++;
            byte[] buf = new byte[len];
            Marshal.Copy(ptr, buf, 0, len);
            return Encoding.UTF8.GetString(buf);
        }
        /// <summary>
        /// Along with the next three wrappers, this calls the native function without taking
        /// thisLock. Only the zero-handle check guards it.
        /// </summary>
        private string MRFS_GetAllTextData(uint Timestamp, int Count)
        {
            if (this.fsHandle == IntPtr.Zero) return null;
            return PtrToStringUTF8(MR_FS_GetAllTextData(ref fsHandle, Timestamp, Count));
        }
        public string MRFS_GetAllTextData2(uint Timestamp, int Count, bool FillArray)
        {
            if (this.fsHandle == IntPtr.Zero) return null;
            return PtrToStringUTF8(MR_FS_GetAllTextData2(ref fsHandle, Timestamp, Count, FillArray));
        }
        public string MRFS_GetFirstTextData(uint Timestamp)
        {
            if (this.fsHandle == IntPtr.Zero) return null;
            return PtrToStringUTF8(MR_FS_GetFirstTextData(ref fsHandle, Timestamp));
        }
        public string MRFS_GetAlarmTitle()
        {
            if (this.fsHandle == IntPtr.Zero) return null;
            return PtrToStringUTF8(MR_FS_GetAlarmTitle(ref fsHandle));
        }
        public string MRFS_GetChannelTitle()
        {
            if (this.fsHandle == IntPtr.Zero) return null;
            return PtrToStringUTF8(MR_FS_GetChannelTitle(ref fsHandle));
        }

        /// <summary>
        /// Returns 0 when there is no file-system handle, and otherwise whatever the native call
        /// reports for the channel's play handle.
        /// </summary>
        public uint MRFS_GetFPS(int channel)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return 0;
            }
            lock (thisLock)
            {
                return MR_FS_GetFPS(ref fsHandle, this.playHandle[channel]);
            }
        }
        /// <summary>
        /// Shares its name with the native import. Overload resolution picks the import only for
        /// the inner call, whose first argument is passed by ref. With no handle this returns 0
        /// rather than -1.
        /// </summary>
        public int MR_FS_FillTextData(uint Timestamp, int Count)
        {
            if (this.fsHandle == IntPtr.Zero)
            {
                return 0;
            }
            return MR_FS_FillTextData(ref fsHandle, Timestamp, Count);
        }

        #endregion

        #region ========  搜尋影像輔助函數  ========
        //輸入：Secstamp | YMD_hms
        //輸出：list of Dictionary<string,object>(start_utc,end_utc)
        public List<Dictionary<string, object>> MRFS_GetSecListSearchVideoTime(uint timestamp)
        {
            // Reuses MRFS_GetSecList, so a missing handle or an empty list makes this return null
            // rather than an empty list.
            string secList = this.MRFS_GetSecList(timestamp);
            if (secList == null)
                return null;

            // Each character is read as the status of one second, and timestamp is advanced once
            // per character.
            char[] secListChars = secList.ToCharArray();
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            Dictionary<string, object> temp = null;
            int i;
            // Each character stands for one second, starting at the given timestamp.
            int len = secListChars.Length;
            for (i = 0; i < len; i++, timestamp++)
            {
                // Characters '1', '2' and '3' count as recorded seconds. '0' and any other
                // character are skipped without closing an open range.
                switch (secListChars[i])
                {
                    case '0':  //無影像
                        continue;
                    case '1':
                        break;  //有影像
                    case '2':
                        break;  //圖片
                    case '3':
                        break;  //部分有影像
                    default:
                        continue;
                }
                //第一次填入
                if (temp == null)
                {
                    temp = new Dictionary<string, object>();
                    temp.Add("start_utc", timestamp);
                }
                //最後一次填入，需檢查是否有填入結尾時間，若無則需新增結尾時間為最後一次紀錄；若有則不另外新增結尾時間
                if (len == (i + 0x01) || (len != (i + 0x01) && secListChars[i + 0x01] == '0') || (i == len - 0x01))
                {
                    temp.Add("end_utc", timestamp);
                    result.Add(temp);
                    temp = null;
                }
            }
            return result;
        }
        public List<Dictionary<string, object>> MRFS_GetEventList()
        {
            // Looks up the event database by file name through the utility search. Null means it
            // was not found, and the method then returns null.
            var strPath = HS_Utility.Utility.SearchFileInAllRootDrives("eventlist.db3");
            if (strPath != null)
            {
                List<Dictionary<string, object>> eventlist = null;
                var sqlite = new MRSQLite();
                if (sqlite == null)
                    return null;

                // When Open fails, eventlist stays null and null is returned. The connection is
                // closed in both cases before returning.
                if (sqlite.Open(strPath) == true)
                {
                    // Reads only the four listed columns from the eventlist table. Each row is a
                    // dictionary keyed by column name.
                    eventlist = sqlite.Get("eventlist", new string[] { "id", "event_name", "start_utc", "end_utc" });
                }
                sqlite.Close();
                return eventlist;
            }
            else
            {
                return null;
            }
        }

        #endregion
    }
}
