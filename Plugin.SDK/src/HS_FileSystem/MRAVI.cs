namespace Plugin.SDK.HS_FileSystem
{
    using System;
    using System.Runtime.InteropServices;

    public partial class MRAVI
    {
        #region 相关导入函数

        private const string DLL_PATH = "MRAVI.dll";

        /// <summary>
        ///     Inits the specified fs handle.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_Init(ref IntPtr FSHandle);

        /// <summary>
        ///     Destroies the specified fs handle.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_Destroy(ref IntPtr FSHandle);

        /// <summary>
        ///     Reads the specified fs handle.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="aviFileString">The avi file string.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_Read(ref IntPtr FSHandle, [MarshalAs(UnmanagedType.LPWStr)] string aviFileString);

        /// <summary>
        ///     Closes the specified fs handle.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_Close(ref IntPtr FSHandle);

        /// <summary>
        ///     Repires the specified fs handle.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_Repire(ref IntPtr FSHandle);

        /// <summary>
        ///     Splits the specified fs handle.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_Split(ref IntPtr FSHandle);

        /// <summary>
        ///     Gets the name of the file.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>System.IntPtr.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr MR_AVI_GetFileName(ref IntPtr FSHandle);

        /// <summary>
        ///     Gets the fps.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GetFPS(ref IntPtr FSHandle);

        /// <summary>
        ///     Determines whether [is key frame].
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns><c>true</c> if [is key frame] [the specified fs handle]; otherwise, <c>false</c>.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern bool MR_AVI_isKeyFrame(ref IntPtr FSHandle);

        /// <summary>
        ///     Gets the frame id.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GetFrameId(ref IntPtr FSHandle);

        /// <summary>
        ///     Gotoes the x sec video block.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="sec">The sec.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GotoXSecVideoBlock(ref IntPtr FSHandle, int sec);

        /// <summary>
        ///     Gotoes the i frame id video block.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="frameId">The frame id.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GotoiFrameIdVideoBlock(ref IntPtr FSHandle, int frameId);

        /// <summary>
        ///     Gotoes the pre key video block.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GotoPreKeyVideoBlock(ref IntPtr FSHandle);

        /// <summary>
        ///     Gotoes the audio block by video.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GotoAudioBlockByVideo(ref IntPtr FSHandle);

        /// <summary>
        ///     Gotoes the text block by video.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GotoTextBlockByVideo(ref IntPtr FSHandle);

        /// <summary>
        ///     Gotoes the first video block.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GotoFirstVideoBlock(ref IntPtr FSHandle);

        /// <summary>
        ///     Gotoes the first audio block.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GotoFirstAudioBlock(ref IntPtr FSHandle);

        /// <summary>
        ///     Gotoes the next video block.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GotoNextVideoBlock(ref IntPtr FSHandle);

        /// <summary>
        ///     Gotoes the next audio block.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GotoNextAudioBlock(ref IntPtr FSHandle);

        /// <summary>
        ///     Gets the video block size.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GetCurrVideoBlockSize(ref IntPtr FSHandle);

        /// <summary>
        ///     Gets the audio block size.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GetCurrAudioBlockSize(ref IntPtr FSHandle);

        /// <summary>
        ///     Gets the size of the audio continuous block.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GetCurrAudioContinuousBlockSize(ref IntPtr FSHandle);

        /// <summary>
        ///     Gets the size of the text block.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GetCurrTextBlockSize(ref IntPtr FSHandle);

        /// <summary>
        ///     Gets the current video block.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="video_block">The video_block.</param>
        /// <param name="len">The length.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GetCurrVideoBlock(ref IntPtr FSHandle, byte[] video_block, int len);

        /// <summary>
        ///     Gets the current audio block.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="audio_block">The audio_block.</param>
        /// <param name="len">The length.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GetCurrAudioBlock(ref IntPtr FSHandle, byte[] audio_block, int len);

        /// <summary>
        ///     Gets the audio continuous block.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="audio_block">The audio_block.</param>
        /// <param name="len">The length.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GetCurrAudioContinuousBlock(ref IntPtr FSHandle, byte[] audio_block, int len);

        /// <summary>
        ///     Gets the current text block.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="text_block">The text_block.</param>
        /// <param name="len">The length.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GetCurrTextBlock(ref IntPtr FSHandle, byte[] text_block, int len);

        /// <summary>
        ///     Gets the width of the avi.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GetAviWidthHeight(
            ref IntPtr FSHandle,
            ref int width,
            ref int height);

        /// <summary>
        ///     Gets the avi length time.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GetAviLengthTime(ref IntPtr FSHandle);

        /// <summary>
        ///     Gets the text scale rate.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="scale">The scale.</param>
        /// <param name="rate">The rate.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_GetTextScaleRate(ref IntPtr FSHandle, ref int scale, ref int rate);

        /// <summary>
        ///     Opens the writer.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <param name="fps">The fps.</param>
        /// <param name="isNeedAudio">if set to <c>true</c> [is need audio].</param>
        /// <param name="isNeedText">if set to <c>true</c> [is need text].</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_OpenWriter(
            ref IntPtr FSHandle,
            IntPtr fileName,
            int width,
            int height,
            float fps,
            bool isNeedAudio,
            bool isNeedText);

        /// <summary>
        ///     Adds the frame writer.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="len">The length.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_AddFrameWriter(ref IntPtr FSHandle, byte[] buffer, int len);

        /// <summary>
        ///     Adds the frame writer2.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="len">The length.</param>
        /// <param name="key">The key.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_AddFrameWriter2(ref IntPtr FSHandle, byte[] buffer, int len, int key);

        /// <summary>
        ///     Adds the audio writer.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="len">The length.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_AddAudioWriter(ref IntPtr FSHandle, byte[] buffer, int len);

        /// <summary>
        ///     Adds the text writer.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="len">The length.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_AddTextWriter(ref IntPtr FSHandle, byte[] buffer, int len);

        /// <summary>
        ///     Sets the audio information writer.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="channels">The channels.</param>
        /// <param name="bits">The bits.</param>
        /// <param name="samplesPerSecond">The samples per second.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_SetAudioInfoWriter(ref IntPtr FSHandle, int channels, int bits, int samplesPerSecond);

        /// <summary>
        ///     Sets the fourcc writer.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="fourcc">The fourcc.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_SetFourccWriter(ref IntPtr FSHandle, IntPtr fourcc);

        /// <summary>
        ///     Closes the writer.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_CloseWriter(ref IntPtr FSHandle);

        /// <summary>
        ///     Sets the text scale rate writer.
        /// </summary>
        /// <param name="FSHandle">The fs handle.</param>
        /// <param name="scale">The scale.</param>
        /// <param name="rate">The rate.</param>
        /// <returns>int.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_AVI_SetTextScaleRateWriter(ref IntPtr FSHandle, int scale, int rate);
        #endregion
    }
}
