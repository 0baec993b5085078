/*
 * Wraps a native audio output library behind an instance that owns one native handle. MRAudio_Init
 * has the library write the handle, the fill, volume and query methods pass it back by reference,
 * and Dispose destroys it. Every wrapper except MRAudio_Init returns -1 without calling native
 * code while the handle is still zero, and otherwise returns the native result unchanged. The
 * enums give values a caller can cast to ushort for MRAudio_Init. RemoveNoiseForPCM is a static
 * helper that scales 16-bit PCM samples and shares no state with an instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Plugin.SDK.HS_Audio
{
    public class MRAudio
    {
        #region 常量区
        /// <summary>
        /// Values are the standard WAVE format tag codes (PCM 1, IEEE float 3, A-law 6, mu-law 7),
        /// which is why 4 and 5 are absent; a caller casts them to ushort for the FormatTag
        /// argument.
        /// </summary>
        public enum AUDIO_FORMAT
        {
            UNKNOWN = 0,
            PCM = 1,
            ADPCM = 2,
            IEEE_FLOAT = 3,
            ALAW = 6,
            MULAW = 7,
        };

        public enum AUDIO_CHANNEL
        {
            MONO = 1,
            STEREO = 2,
        };

        /// <summary>
        /// Both rates fit the ushort SamplesPerSec parameter, whose ceiling is 65535, so 44100
        /// passes through without truncation.
        /// </summary>
        public enum AUDIO_SAMPLE_RATE
        {
            _8KHZ = 8000,
            _441KHZ = 44100
        };

        public enum AUDIO_BITE
        {
            _8BITS = 8,
            _16BITS = 16
        };

        /// <summary>
        /// A bare file name is resolved by the normal DLL search, so the native library must sit
        /// beside the executable or on the search path.
        /// </summary>
        private const string DLL_PATH = "MRAudio.dll";
        #endregion 常量区
        #region 回调函数委托区
        #endregion 回调函数委托区
        #region 私有变量声明区
        /// <summary>
        /// Zero until the native init call writes a value through its ref argument, and every
        /// wrapper treats zero as not initialised.
        /// </summary>
        private IntPtr handle;
        /// <summary>
        /// Set by the first Dispose call, so later calls return at once and the native destroy runs
        /// at most once.
        /// </summary>
        private bool disposed;
        #endregion 私有变量声明区
        #region 内部数据结构及内部类声明区
        #endregion 内部数据结构及内部类声明区
        #region 库函数映射
        /// <summary>
        /// Every import takes the handle by ref, so native code receives the address of the field
        /// and may rewrite it.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_Audio_Init(ref IntPtr FSHandle, ushort FormatTag, ushort Channels, ushort SamplesPerSec, ushort BitsPerSample);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_Audio_Destroy(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_Audio_FillData(ref IntPtr FSHandle, IntPtr data, int size);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_Audio_ClearBuffer(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_Audio_Pause(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_Audio_Resume(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_Audio_SetVolume(ref IntPtr FSHandle, uint value);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_Audio_SetVolumeAMPRate(ref IntPtr FSHandle, Single value);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_Audio_GetVolume(ref IntPtr FSHandle, ref uint volume);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_Audio_GetAudioPosition(ref IntPtr FSHandle, ref uint position);

        #endregion 库函数映射   
        #region 初始化及相关调用
        public MRAudio()
        {
            // new IntPtr() equals IntPtr.Zero, the value the wrappers test for.
            handle = new IntPtr();
        }
        /// <summary>
        /// 析构
        /// </summary>
        ~MRAudio()
        {
            this.Dispose(false);
        }
        /// <summary>
        /// Only the disposing path calls the native destroy, and only for a non-zero handle; both
        /// paths set the flag, so a repeated call does nothing.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposed) return;
            if (disposing)
            {
                if (handle != IntPtr.Zero)
                {
                    MR_Audio_Destroy(ref handle);
                }
            }
            disposed = true;
        }
        public void Dispose()
        {
            this.Dispose(true);
            // The finalizer is suppressed because the object has already been disposed.
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// There is no guard here, so calling it again on the same instance passes the existing
        /// handle to the native init by reference.
        /// </summary>
        public int MRAudio_Init(ushort FormatTag, ushort Channels, ushort SamplesPerSec, ushort BitsPerSample)
        {
            return MR_Audio_Init(ref handle, FormatTag, Channels, SamplesPerSec, BitsPerSample);
        }

        public int MRAudio_FillData(byte[] data, int size)
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            // The managed array is copied into unmanaged memory of exactly size bytes, passed to
            // the native call and freed as soon as that call returns; size must not exceed
            // data.Length, or Marshal.Copy throws.
            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.Copy(data, 0, buffer, size);
            int ret = MR_Audio_FillData(ref handle, buffer, size);
            Marshal.FreeHGlobal(buffer);
            return ret;
        }

        /// <summary>
        /// Caller-owned memory is passed straight through with no copy, so the caller keeps
        /// ownership of it.
        /// </summary>
        public int MRAudio_FillData(IntPtr data, int size)
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_Audio_FillData(ref handle, data, size);
        }

        /// <summary>
        /// These private wrappers reuse the extern names and are told apart from them only by their
        /// parameter lists.
        /// </summary>
        private int MR_Audio_ClearBuffer()
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_Audio_ClearBuffer(ref handle);
        }

        private int MR_Audio_Pause()
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_Audio_Pause(ref handle);
        }

        private int MR_Audio_Resume()
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_Audio_Resume(ref handle);
        }

        public int MR_Audio_SetVolume(uint value)
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_Audio_SetVolume(ref handle, value);
        }

        private int MR_Audio_SetVolumeAMPRate(uint value)
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            // The uint is converted to Single, so only whole-number rates reach native code; for
            // example 2 becomes 2.0f.
            return MR_Audio_SetVolumeAMPRate(ref handle, (Single)value);
        }

        /// <summary>
        /// When -1 is returned for a zero handle, volume keeps the value the caller passed in.
        /// </summary>
        public int MR_Audio_GetVolume(ref uint volume)
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_Audio_GetVolume(ref handle, ref volume);
        }

        private int MR_Audio_GetAudioPosition(ref uint position)
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_Audio_GetAudioPosition(ref handle, ref position);
        }
        #region 静态处理
        /// <summary>
        /// Copies size bytes from source, reads them as 16-bit samples in platform byte order,
        /// shifts each sample right by power and returns the bytes; a zero pointer or a size of 0
        /// gives null. With power 1, sample 1000 becomes 500, -1000 becomes -500, and -1 stays -1
        /// because the sign is kept.
        /// </summary>
        public static byte[] RemoveNoiseForPCM(IntPtr source, int size, int power = 1)
        {
            if (source == IntPtr.Zero || size == 0)
            {
                return null;
            }
            byte[] audioData = new byte[size];
            Marshal.Copy(source, audioData, 0, size);

            // Rounding up lets an odd byte count fit: size 5 gives 3 samples, the last holding the
            // fifth byte plus a zero byte on a little-endian machine, and the result is then 6
            // bytes long.
            var samples = new Int16[(int)Math.Ceiling(audioData.Length / (double)2)];
            Buffer.BlockCopy(audioData, 0, samples, 0, audioData.Length);
            // Each index touches only its own element, so the loop can run in parallel without
            // locking.
            Parallel.For(0, samples.Length, i =>
            {
                var sample = samples[i];
                // The short is promoted to int before the shift, which keeps the sign, and the
                // cast back cannot overflow because the shift only shrinks the magnitude.
                samples[i] = (short)(sample >> power);
            });

            byte[] rampedSamples = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, rampedSamples, 0, rampedSamples.Length);

            return rampedSamples;
        }
        #endregion
    }
}
