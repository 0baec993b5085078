namespace Plugin.SDK.HS_FileSystem
{
    using System;
    using System.Runtime.InteropServices;

    public partial class MRAVI
    {
        /// <summary>
        /// Native handle for the file being read or written. It stays zero until MRAVI_Init stores
        /// one here through the ref parameter, and every other method checks it first.
        /// </summary>
        private IntPtr objHandle;

        #region 构造与析构

        /// <summary>
        ///     Initializes a new instance of the <see cref="MRAVI" /> class.
        /// </summary>
        public MRAVI() { objHandle = new IntPtr(); }

        /// <summary>
        ///     Finalizes an instance of the <see cref="MRAVI" /> class.
        /// </summary>
        ~MRAVI() { }

        #endregion

        #region 公用函数

        /// <summary>
        ///     Inits the specified fs handle.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_Init()
        {
            // No zero check here, because this is the call that fills objHandle; every other
            // method returns its failure value until it succeeds.
            return MR_AVI_Init(ref objHandle);
        }

        /// <summary>
        ///     Destroies the specified fs handle.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_Destroy()
        {
            // -1 here only means MRAVI_Init has not produced a handle yet; the same sentinel is
            // used by every int-returning method below.
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_Destroy(ref objHandle);
        }

        /// <summary>
        ///     Reads the specified fs handle.
        /// </summary>
        /// <param name="fileName">The fs handle.</param>
        /// <returns>int.</returns>
        public int MRAVI_Read(string fileName)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // The path is passed as UTF-16, so Unicode file names reach the native reader intact;
            // a null string is passed as a null pointer.
            return MR_AVI_Read(ref objHandle, fileName);
        }

        /// <summary>
        ///     Closes the specified fs handle.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_Close()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_Close(ref objHandle);
        }

        /// <summary>
        ///     Repires the specified fs handle.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_Repire()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_Repire(ref objHandle);
        }

        /// <summary>
        ///     Splits the specified fs handle.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_Split()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_Split(ref objHandle);
        }

        /// <summary>
        ///     Gets the name of the file.
        /// </summary>
        /// <returns>System.String.</returns>
        public string MRAVI_GetFileName()
        {
            if (objHandle == IntPtr.Zero)
            {
                // Without a handle this returns an empty string. If the native call returns a zero
                // pointer, PtrToStringUni yields null instead, so callers may see either value.
                return "";
            }
            // PtrToStringUni copies the characters up to the first null into a managed string; the
            // native buffer is only read, never freed here.
            return Marshal.PtrToStringUni(MR_AVI_GetFileName(ref objHandle));
        }

        /// <summary>
        ///     Gets the fps.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_GetFPS()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GetFPS(ref objHandle);
        }

        /// <summary>
        ///     Determines whether [is key frame].
        /// </summary>
        /// <returns><c>true</c> if [is key frame] [the specified fs handle]; otherwise, <c>false</c>.</returns>
        public bool MRAVI_isKeyFrame()
        {
            if (objHandle == IntPtr.Zero)
            {
                return false;
            }
            // The 4-byte BOOL result is mapped so that any non-zero value is true.
            return MR_AVI_isKeyFrame(ref objHandle);
        }

        /// <summary>
        ///     Gets the frame id.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_GetFrameId()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GetFrameId(ref objHandle);
        }

        /// <summary>
        ///     Gotoes the x sec video block.
        /// </summary>
        /// <param name="sec">The sec.</param>
        /// <returns>int.</returns>
        public int MRAVI_GotoXSecVideoBlock(int sec)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // sec is a position in whole seconds; the native reader picks the video block for it.
            return MR_AVI_GotoXSecVideoBlock(ref objHandle, sec);
        }

        /// <summary>
        ///     Gotoes the i frame identifier video block.
        /// </summary>
        /// <param name="frameID">The frame identifier.</param>
        /// <returns>int.</returns>
        public int MRAVI_GotoiFrameIdVideoBlock(int frameID)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // frameID is a frame number, the same numbering that MRAVI_GetFrameId reports.
            return MR_AVI_GotoiFrameIdVideoBlock(ref objHandle, frameID);
        }

        /// <summary>
        ///     Gotoes the pre key video block.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_GotoPreKeyVideoBlock()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GotoPreKeyVideoBlock(ref objHandle);
        }

        /// <summary>
        ///     Gotoes the audio block by video.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_GotoAudioBlockByVideo()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GotoAudioBlockByVideo(ref objHandle);
        }

        /// <summary>
        ///     Gotoes the text block by video.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_GotoTextBlockByVideo()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GotoTextBlockByVideo(ref objHandle);
        }

        /// <summary>
        ///     Gotoes the first video block.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_GotoFirstVideoBlock()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GotoFirstVideoBlock(ref objHandle);
        }

        /// <summary>
        ///     Gotoes the first audio block.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_GotoFirstAudioBlock()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GotoFirstAudioBlock(ref objHandle);
        }

        /// <summary>
        ///     Gotoes the next video block.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_GotoNextVideoBlock()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GotoNextVideoBlock(ref objHandle);
        }

        /// <summary>
        ///     Gotoes the next audio block.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_GotoNextAudioBlock()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GotoNextAudioBlock(ref objHandle);
        }

        /// <summary>
        ///     Gets the current video block size.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_GetCurrVideoBlockSize()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GetCurrVideoBlockSize(ref objHandle);
        }

        /// <summary>
        ///     Gets the current audio block size.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_GetCurrAudioBlockSize()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GetCurrAudioBlockSize(ref objHandle);
        }

        /// <summary>
        ///     Gets the current audio continuous block size.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_GetCurrAudioContinuousBlockSize()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GetCurrAudioContinuousBlockSize(ref objHandle);
        }

        /// <summary>
        ///     Gets the current text block size.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_GetCurrTextBlockSize()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GetCurrTextBlockSize(ref objHandle);
        }

        /// <summary>
        ///     Gets the current video block.
        /// </summary>
        /// <returns>System.Byte[][].</returns>
        public byte[] MRAVI_GetCurrVideoBlock()
        {
            // Pattern shared by the four block readers: ask for the current block's size,
            // allocate, then have the native side copy the block into the array.
            if (objHandle == IntPtr.Zero)
            {
                return null;
            }
            var size = MRAVI_GetCurrVideoBlockSize();
            // Catches both a negative native result and an empty block, so no zero-length or
            // negative array is ever allocated.
            if (size <= 0)
            {
                return null;
            }
            // The array is one byte longer than the length given to the native call. For a
            // 1000-byte block the native side may write 1000 bytes but the array holds 1001, so
            // callers must not use the array length as the block size.
            var buffer = new byte[size + 1];
            // The array is pinned during the call, so the native copy lands directly in buffer;
            // the returned count replaces the size queried earlier.
            size = MR_AVI_GetCurrVideoBlock(ref objHandle, buffer, size);
            // A non-positive copy result discards the buffer. A positive one returns the whole
            // array even if the native side wrote fewer bytes than it was given.
            return size > 0 ? buffer : null;
        }

        /// <summary>
        ///     Gets the current audio block.
        /// </summary>
        /// <returns>System.Byte[][].</returns>
        public byte[] MRAVI_GetCurrAudioBlock()
        {
            if (objHandle == IntPtr.Zero)
            {
                return null;
            }
            var size = MRAVI_GetCurrAudioBlockSize();
            if (size <= 0)
            {
                return null;
            }
            // As for video: one spare byte beyond the length passed to the native copy.
            var buffer = new byte[size + 1];
            size = MR_AVI_GetCurrAudioBlock(ref objHandle, buffer, size);
            return size > 0 ? buffer : null;
        }

        /// <summary>
        ///     Gets the current audio continuous block.
        /// </summary>
        /// <returns>System.Byte[][].</returns>
        public byte[] MRAVI_GetCurrAudioContinuousBlock()
        {
            if (objHandle == IntPtr.Zero)
            {
                return null;
            }
            var size = MRAVI_GetCurrAudioContinuousBlockSize();
            if (size <= 0)
            {
                return null;
            }
            // Same size-then-copy order as the other block readers, using the continuous-audio
            // size query.
            var buffer = new byte[size + 1];
            size = MR_AVI_GetCurrAudioContinuousBlock(ref objHandle, buffer, size);
            return size > 0 ? buffer : null;
        }

        /// <summary>
        ///     Gets the current text block.
        /// </summary>
        /// <returns>System.Byte[][].</returns>
        public byte[] MRAVI_GetCurrTextBlock()
        {
            if (objHandle == IntPtr.Zero)
            {
                return null;
            }
            var size = MRAVI_GetCurrTextBlockSize();
            if (size <= 0)
            {
                return null;
            }
            // Text blocks get the same spare trailing byte; the native side is told only the
            // queried size.
            var buffer = new byte[size + 1];
            size = MR_AVI_GetCurrTextBlock(ref objHandle, buffer, size);
            return size > 0 ? buffer : null;
        }

        /// <summary>
        ///     Gets the width of the avi.
        /// </summary>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <returns>int.</returns>
        public int MRAVI_GetAviWidthHeight(out int width, out int height)
        {
            // Out parameters must be set on every path, so both are zeroed before the handle
            // check; without a handle the caller gets 0×0 and -1.
            width = 0;
            height = 0;
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // The native call writes straight into the caller's out variables through these
            // references.
            return MR_AVI_GetAviWidthHeight(ref objHandle, ref width, ref height);
        }

        /// <summary>
        ///     Gets the time elapsed.
        /// </summary>
        /// <returns>System.Double.</returns>
        public double MRAVI_GetTimeElapsed()
        {
            // Returns -1.0 without a handle, which callers cannot confuse with a real elapsed time
            // of zero or more.
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // Elapsed seconds are the current frame number divided by the frame rate, e.g. frame
            // 250 at 25 fps gives 10.0. The native calls are made directly, so a native -1 flows
            // into the quotient. A frame rate of 0 gives infinity, or NaN when the frame id is
            // also 0, because double division does not throw.
            return (double)MR_AVI_GetFrameId(ref objHandle) / (double)MR_AVI_GetFPS(ref objHandle);
        }

        /// <summary>
        ///     Gets the avi length time.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_GetAviLengthTime()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GetAviLengthTime(ref objHandle);
        }

        /// <summary>
        ///     Gets the text scale rate.
        /// </summary>
        /// <param name="scale">The scale.</param>
        /// <param name="rate">The rate.</param>
        /// <returns>int.</returns>
        public int MRAVI_GetTextScaleRate(out int scale, out int rate)
        {
            // As in MRAVI_GetAviWidthHeight, both outputs are zeroed first so they are defined on
            // the early return.
            scale = 0;
            rate = 0;
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_GetTextScaleRate(ref objHandle, ref scale, ref rate);
        }

        #endregion

        #region Write函数

        /// <summary>
        ///     Opens the writer.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <param name="fps">The fps.</param>
        /// <param name="isNeedAudio">if set to <c>true</c> [is need audio].</param>
        /// <param name="isNeedText">if set to <c>true</c> [is need text].</param>
        /// <returns>int.</returns>
        public int MRAVI_OpenWriter(string fileName, int width, int height, float fps, bool isNeedAudio, bool isNeedText)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // The file name goes to the writer in the system ANSI code page, unlike MRAVI_Read,
            // which uses UTF-16. Characters outside that code page cannot reach the native side
            // unchanged.
            return MR_AVI_OpenWriter(
                                     ref objHandle,
                                     Marshal.StringToHGlobalAnsi(fileName),
                                     width,
                                     height,
                                     fps,
                                     isNeedAudio,
                                     isNeedText);
        }

        #region AddFrameWriter

        /// <summary>
        ///     Adds the frame writer.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <returns>int.</returns>
        public int MRAVI_AddFrameWriter(byte[] frame)
        {
            // A null frame throws NullReferenceException here, before the handle check.
            return MRAVI_AddFrameWriter(frame, frame.Length);
        }

        /// <summary>
        ///     Adds the frame writer.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="size">The size.</param>
        /// <returns>int.</returns>
        public int MRAVI_AddFrameWriter(byte[] frame, int size)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // size is passed as given and is not compared with frame.Length, so it must not exceed
            // the array.
            return MR_AVI_AddFrameWriter(ref objHandle, frame, size);
        }

        /// <summary>
        ///     Adds the frame writer.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="size">The size.</param>
        /// <returns>int.</returns>
        public int MRAVI_AddFrameWriter(IntPtr frame, int size)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // Unmanaged input is copied into a managed array so the same byte[] import can be
            // used. A negative size throws OverflowException, and frame must point to at least
            // size readable bytes.
            var buffer = new byte[size];
            Marshal.Copy(frame, buffer, 0, size);
            var result = MR_AVI_AddFrameWriter(ref objHandle, buffer, buffer.Length);
            buffer = null;
            return result;
        }

        /// <summary>
        ///     Adds the frame writer.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="isKey">if set to <c>true</c> [is key].</param>
        /// <returns>int.</returns>
        public int MRAVI_AddFrameWriter(byte[] frame, bool isKey)
        {
            return MRAVI_AddFrameWriter(frame, frame.Length, isKey);
        }

        /// <summary>
        ///     Adds the frame writer.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="size">The size.</param>
        /// <param name="isKey">if set to <c>true</c> [is key].</param>
        /// <returns>int.</returns>
        public int MRAVI_AddFrameWriter(byte[] frame, int size, bool isKey)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // The key-frame flag travels as an int, 1 or 0, to the second writer entry point; the
            // overloads without isKey use the first one.
            return MR_AVI_AddFrameWriter2(ref objHandle, frame, size, isKey ? 1 : 0);
        }

        /// <summary>
        ///     Adds the frame writer.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="size">The size.</param>
        /// <param name="isKey">if set to <c>true</c> [is key].</param>
        /// <returns>int.</returns>
        public int MRAVI_AddFrameWriter(IntPtr frame, int size, bool isKey)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // Same copy step as the IntPtr overload without a key flag, with the same
            // preconditions on size and frame.
            var buffer = new byte[size];
            Marshal.Copy(frame, buffer, 0, size);
            var result = MR_AVI_AddFrameWriter2(ref objHandle, buffer, buffer.Length, isKey ? 1 : 0);
            buffer = null;
            return result;
        }

        #endregion

        #region AddAudioWriter

        /// <summary>
        ///     Adds the audio writer.
        /// </summary>
        /// <param name="audio">The audio.</param>
        /// <returns>int.</returns>
        public int MRAVI_AddAudioWriter(byte[] audio)
        {
            // A null audio array throws NullReferenceException here, before the handle check.
            return MRAVI_AddAudioWriter(audio, audio.Length);
        }

        /// <summary>
        ///     Adds the audio writer.
        /// </summary>
        /// <param name="audio">The audio.</param>
        /// <param name="size">The size.</param>
        /// <returns>int.</returns>
        public int MRAVI_AddAudioWriter(byte[] audio, int size)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_AddAudioWriter(ref objHandle, audio, size);
        }

        /// <summary>
        ///     Adds the audio writer.
        /// </summary>
        /// <param name="audio">The audio.</param>
        /// <param name="size">The size.</param>
        /// <returns>int.</returns>
        public int MRAVI_AddAudioWriter(IntPtr audio, int size)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // Copies size bytes from unmanaged memory before the call; size must be zero or more
            // and the source at least that long.
            var buffer = new byte[size];
            Marshal.Copy(audio, buffer, 0, size);
            var result = MR_AVI_AddAudioWriter(ref objHandle, buffer, buffer.Length);
            buffer = null;
            return result;
        }

        #endregion

        #region AddTextWriter

        /// <summary>
        ///     Adds the text writer.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>int.</returns>
        public int MRAVI_AddTextWriter(byte[] text)
        {
            // A null text array throws NullReferenceException here, before the handle check.
            return MRAVI_AddTextWriter(text, text.Length);
        }

        /// <summary>
        ///     Adds the text writer.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="size">The size.</param>
        /// <returns>int.</returns>
        public int MRAVI_AddTextWriter(byte[] text, int size)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_AddTextWriter(ref objHandle, text, size);
        }

        /// <summary>
        ///     Adds the text writer.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="size">The size.</param>
        /// <returns>int.</returns>
        public int MRAVI_AddTextWriter(IntPtr text, int size)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // Copies size bytes from unmanaged memory before the call; size must be zero or more
            // and the source at least that long.
            var buffer = new byte[size];
            Marshal.Copy(text, buffer, 0, size);
            var result = MR_AVI_AddTextWriter(ref objHandle, buffer, buffer.Length);
            buffer = null;
            return result;
        }

        #endregion

        /// <summary>
        ///     Sets the audio information writer.
        /// </summary>
        /// <param name="channels">The channels.</param>
        /// <param name="bits">The bits.</param>
        /// <param name="samplesPerSecond">The samples per second.</param>
        /// <returns>int.</returns>
        public int MRAVI_SetAudioInfoWriter(int channels, int bits, int samplesPerSecond)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // The values go through unchanged; no range check is made on channels, bits or
            // samplesPerSecond.
            return MR_AVI_SetAudioInfoWriter(ref objHandle, channels, bits, samplesPerSecond);
        }

        /// <summary>
        ///     Sets the fourcc writer.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <returns>int.</returns>
        public int MRAVI_SetFourccWriter(string format)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // The four-character code is passed as ANSI bytes, one per character.
            return MR_AVI_SetFourccWriter(ref objHandle, Marshal.StringToHGlobalAnsi(format));
        }

        /// <summary>
        ///     Closes the writer.
        /// </summary>
        /// <returns>int.</returns>
        public int MRAVI_CloseWriter()
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            // This ends writing and is separate from MRAVI_Close, which pairs with MRAVI_Read.
            return MR_AVI_CloseWriter(ref objHandle);
        }

        /// <summary>
        ///     Sets the text scale rate writer.
        /// </summary>
        /// <param name="scale">The scale.</param>
        /// <param name="rate">The rate.</param>
        /// <returns>int.</returns>
        public int MRAVI_SetTextScaleRateWriter(int scale, int rate)
        {
            if (objHandle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_AVI_SetTextScaleRateWriter(ref objHandle, scale, rate);
        }

        #endregion
    }
}
