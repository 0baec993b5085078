/*
 * Wraps a named memory-mapped file so code can read and write integers, bytes, byte arrays and
 * strings at byte offsets. Open must succeed first, either creating the map or attaching to one of
 * that name. Close disposes it. Every read and write in between maps a short-lived view over just
 * the bytes it touches through _CreateView, then hands that view to _ReleaseView in a finally
 * block. Failures are swallowed and reported through return values that differ by method, so
 * callers must check the sentinel of the method they use. Strings are stored as raw encoded bytes
 * with no length prefix or terminator, so readers must know the byte count.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Text;

namespace Plugin.SDK.HS_IPC.ShareMemory
{
	public partial class MRShareMemory
	{
		/// <summary>
		/// 共享内存文件
		/// </summary>
		private MemoryMappedFile mmf;

		/// <summary>
		/// 内存拷贝函数 
		/// </summary>
		/// <param name="dest">目的地址</param>
		/// <param name="src">原地址</param>
		/// <param name="count">拷贝字节数</param>
		[DllImport("kernel32.dll")]
		public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);

		/// <summary>
		/// 释放映射视图内存指针
		/// </summary>
		/// <param name="tuple">IntPtr-映射视图指针,MemoryMappedViewAccessor-映射视图访问器</param>
		private void _ReleaseView(Tuple<IntPtr, MemoryMappedViewAccessor> tuple)
		{
			// Accepts null so that finally blocks can pass a tuple that was never assigned because
			// _CreateView threw.
			if (tuple == null)
				return;
			MemoryMappedViewAccessor accessor = tuple.Item2;
			if (accessor != null)
			{
				// ReleasePointer undoes an AcquirePointer on the view handle, so it comes before
				// Dispose; each tuple should reach here only once.
				accessor.SafeMemoryMappedViewHandle.ReleasePointer();
				accessor.Dispose();
			}
		}

		/// <summary>
		/// 打开（或创建）共享内存
		/// </summary>
		/// <param name="mapName">共享内存名称</param>
		/// <param name="capacity">内存大小</param>
		/// <returns>0-成功 -1-失败</returns>
		public int Open(string mapName, long capacity)
		{
			try
			{
				// CreateOrOpen attaches to an existing map of this name if one exists and
				// otherwise creates one of capacity bytes, so another process opening the same
				// name shares this memory. Any exception is printed to the console and returned as
				// -1.
				mmf = MemoryMappedFile.CreateOrOpen(mapName, capacity);
				if (mmf.SafeMemoryMappedFileHandle == null)
				{
					Console.WriteLine("MMF is null");
					return -1;
				}
				return 0;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
				return -1;
			}
		}

		/// <summary>
		/// 关闭共享内存并释放资源
		/// </summary>
		/// <returns>所有操作都返回0</returns>
		public int Close()
		{
			if (mmf != null)
			{
				// Calling Close again, or before Open, does nothing beyond the collection below,
				// because mmf is set to null here.
				this.mmf.SafeMemoryMappedFileHandle.Close();
				this.mmf.Dispose();
				this.mmf = null;
			}
			GC.Collect();
			return 0;
		}

		/// <summary>
		/// 获取容量大小
		/// </summary>
		/// <returns>返回0</returns>
		public long getCapacity()
		{
			return 0;
		}

		/// <summary>
		/// 判断当前文件是否可读
		/// </summary>
		/// <returns>返回true</returns>
		public bool CanRead()
		{
			return true;
		}

		/// <summary>
		/// 映射视图结构体
		/// </summary>
		public struct ReadIntPtrStruct
		{
			/// <summary>
			/// 映射视图指针
			/// </summary>
			public IntPtr pointer;

			/// <summary>
			/// 映射视图访问器
			/// </summary>
			public MemoryMappedViewAccessor mmva;

			/// <summary>
			/// 释放映射视图
			/// </summary>
			public void Release()
			{
				// Release sets mmva to null only in this copy of the struct; because the struct is
				// copied by value, release through one copy only, or the same accessor is released
				// twice.
				if (mmva != null)
				{
					mmva.SafeMemoryMappedViewHandle.ReleasePointer();
					mmva.Dispose();
					mmva = null;
				}
			}
		}

		/// <summary>
		/// 读取映射视图
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <param name="mappingSize">映射大小</param>
		/// <returns>映射视图结构体，需要注意释放</returns>
		public ReadIntPtrStruct ReadIntPtr(int offset, int mappingSize)
		{
			ReadIntPtrStruct ret;
			ret.mmva = null;
			// Unlike the other readers there is no try here, so an exception from _CreateView
			// reaches the caller. On success the caller owns the view and must call Release on the
			// returned struct once it is done with pointer.
			var tuple = _CreateView(offset, mappingSize);
			ret.pointer = tuple.Item1;
			ret.mmva = tuple.Item2;
			return ret;
		}

		/// <summary>
		/// 读取uint值
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <returns>读取值或0</returns>
		public uint ReadUInt32(int offset)
		{
			Tuple<IntPtr, MemoryMappedViewAccessor> tuple = null;
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				tuple = _CreateView(offset, 4);
				// Reads four bytes in the machine's byte order. On any failure the method falls
				// through to return 0, which is also what a stored zero reads as.
				return (uint)Marshal.ReadInt32(tuple.Item1);
			}
			catch (Exception)
			{
			}
			finally
			{
				_ReleaseView(tuple);
			}
			return 0;
		}

		/// <summary>
		/// 读取int值
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <returns>读取值</returns>
		public int ReadInt(int offset)
		{
			Tuple<IntPtr, MemoryMappedViewAccessor> tuple = null;
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				tuple = _CreateView(offset, 4);
				return Marshal.ReadInt32(tuple.Item1);
			}
			catch (Exception)
			{
			}
			finally
			{
				_ReleaseView(tuple);
			}
			// -1 stands for failure here, so a stored -1 cannot be told apart from an error by
			// this method alone.
			return -1;
		}

		/// <summary>
		/// 读取byte值
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <returns>读取值或-1</returns>
		public int ReadByteToInt(int offset)
		{
			Tuple<IntPtr, MemoryMappedViewAccessor> tuple = null;
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				tuple = _CreateView(offset, 1);
				return Marshal.ReadByte(tuple.Item1);
			}
			catch (Exception)
			{
			}
			finally
			{
				_ReleaseView(tuple);
			}
			// Unlike ReadByte, failure can be told apart: a successful read gives 0 to 255 (a
			// stored 0xFF returns 255), while an error returns -1.
			return -1;
		}

		/// <summary>
		/// 读取byte值
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <returns>读取值或0</returns>
		public byte ReadByte(int offset)
		{
			Tuple<IntPtr, MemoryMappedViewAccessor> tuple = null;
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				tuple = _CreateView(offset, 1);
				return Marshal.ReadByte(tuple.Item1);
			}
			catch (Exception)
			{
			}
			finally
			{
				_ReleaseView(tuple);
			}
			return 0;
		}

		/// <summary>
		/// 读取byte数组
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <param name="length">读取长度</param>
		/// <returns>读取值</returns>
		public byte[] ReadByteArray(int offset, int length)
		{
			Tuple<IntPtr, MemoryMappedViewAccessor> tuple = null;
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				tuple = _CreateView(offset, length);
				// The length bytes are copied out of the view into a managed array, so the result
				// stays valid after the view is released in finally; failure returns null.
				byte[] numArray = new byte[length];
				Marshal.Copy(tuple.Item1, numArray, 0, length);
				return numArray;
			}
			catch (Exception)
			{
			}
			finally
			{
				_ReleaseView(tuple);
			}
			return null;
		}

		/// <summary>
		/// 读取byte数组，并将数据拷贝到一块新的内存中返回指针
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <param name="length">读取长度</param>
		/// <returns>读取数据的数组指针</returns>
		public IntPtr ReadByteArrayAllocNewMemory(int offset, int length)
		{
			Tuple<IntPtr, MemoryMappedViewAccessor> tuple = null;
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				tuple = _CreateView(offset, length);
				// The unmanaged buffer outlives this call and belongs to the caller, who must free
				// it with FreeMemory; IntPtr.Zero is returned on failure.
				IntPtr arrayptr = Marshal.AllocHGlobal(length);
				CopyMemory(arrayptr, tuple.Item1, (uint)length);
				return arrayptr;
			}
			catch (Exception)
			{
			}
			finally
			{
				_ReleaseView(tuple);
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// 读取ascii字符串
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <param name="length">读取长度</param>
		/// <returns>读取结果或null</returns>
		public string ReadStringASCII(int offset, int length)
		{
			try
			{

				byte[] arrayResult = ReadByteArray(offset, length);
				if (arrayResult == null)
				{
					return null;
				}

				// length counts bytes, not characters, and the whole span is decoded. For example,
				// after WriteStringASCII of "hi" into zeroed memory, reading 4 bytes gives "hi"
				// followed by two '\0' characters.
				return Encoding.ASCII.GetString(arrayResult, 0, arrayResult.Length);
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// 读取utf8字符串
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <param name="length">读取长度</param>
		/// <returns>读取结果或null</returns>
		public string ReadStringUTF8(int offset, int length)
		{
			try
			{

				byte[] arrayResult = ReadByteArray(offset, length);
				if (arrayResult == null)
				{
					return null;
				}

				return Encoding.UTF8.GetString(arrayResult, 0, arrayResult.Length);
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// 读取unicode字符串
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <param name="length">读取长度</param>
		/// <returns>读取结果或null</returns>
		public string ReadStringUnicode(int offset, int length)
		{
			try
			{
				byte[] arrayResult = ReadByteArray(offset, length);
				if (arrayResult == null)
				{
					return null;
				}

				// Encoding.Unicode is UTF-16 little-endian, with two bytes per basic character, so
				// reading "AB" needs length 4. An odd length leaves a trailing byte that decodes
				// to a replacement character.
				return Encoding.Unicode.GetString(arrayResult, 0, arrayResult.Length);
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// 释放内部分配的内存
		/// </summary>
		/// <param name="pnt">ReadByteArrayAllocNewMemory申请的内存指针</param>
		public void FreeMemory(IntPtr pnt)
		{
			// Meant for pointers from ReadByteArrayAllocNewMemory, which allocates with
			// AllocHGlobal; each pointer must be freed once.
			Marshal.FreeHGlobal(pnt);
		}

		/// <summary>
		/// 判定当前文件是否可写
		/// </summary>
		/// <returns>始终返回true</returns>
		public bool CanWrite()
		{
			return true;
		}

		/// <summary>
		/// 写入uint32数字
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <param name="source">写入值</param>
		/// <returns>0-成功 -1-失败</returns>
		public int WriteUInt32(int offset, uint source)
		{
			Tuple<IntPtr, MemoryMappedViewAccessor> tuple = null;
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				tuple = _CreateView(offset, 4);
				// BitConverter uses the machine's byte order, matching Marshal.ReadInt32 in the
				// readers; on little-endian hardware the value 1 is stored as 01 00 00 00.
				byte[] bytes = BitConverter.GetBytes(source);
				Marshal.Copy(bytes, 0, tuple.Item1, bytes.Length);
				return 0;
			}
			catch (Exception)
			{
			}
			finally
			{
				_ReleaseView(tuple);
			}
			return -1;
		}

		/// <summary>
		/// 写入int数字
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <param name="source">写入值</param>
		/// <returns>0-成功 -1-失败</returns>
		public int WriteInt(int offset, int source)
		{
			Tuple<IntPtr, MemoryMappedViewAccessor> tuple = null;
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				tuple = _CreateView(offset, 4);
				byte[] bytes = BitConverter.GetBytes(source);
				Marshal.Copy(bytes, 0, tuple.Item1, bytes.Length);
				return 0;
			}
			catch (Exception)
			{
			}
			finally
			{
				_ReleaseView(tuple);
			}
			return -1;
		}

		/// <summary>
		/// 写入byte值
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <param name="source">写入值</param>
		/// <returns>0-成功 -1-失败</returns>
		public int WriteByte(int offset, byte source)
		{
			Tuple<IntPtr, MemoryMappedViewAccessor> tuple = null;
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				tuple = _CreateView(offset, 1);
				Marshal.WriteByte(tuple.Item1, source);
				return 0;
			}
			catch (Exception)
			{
			}
			finally
			{
				_ReleaseView(tuple);
			}
			return -1;
		}

		/// <summary>
		/// 写入byte数组
		/// </summary>
		/// <param name="offset">偏移</param>
		/// <param name="source">byte数组</param>
		/// <returns>0-成功 -1-失败</returns>
		public int WriteByteArray(int offset, byte[] source)
		{
			Tuple<IntPtr, MemoryMappedViewAccessor> tuple = null;
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				// A null source throws on source.Length inside the try and is reported as -1, like
				// any other failure.
				tuple = _CreateView(offset, source.Length);
				Marshal.Copy(source, 0, tuple.Item1, source.Length);
				return 0;
			}
			catch (Exception)
			{
			}
			finally
			{
				_ReleaseView(tuple);
			}
			return -1;
		}

		/// <summary>
		/// 写入byte数组
		/// </summary>
		/// <param name="source">指向byte数组的指针</param>
		/// <param name="length">byte数组的大小</param>
		/// <param name="offset">偏移</param>
		/// <returns>0-成功 -1-失败</returns>
		public int WriteByteArray(int offset, IntPtr source, int length)
		{
			Tuple<IntPtr, MemoryMappedViewAccessor> tuple = null;
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				tuple = _CreateView(offset, length);
				IntPtr intptr = tuple.Item1;
				// A zero view pointer is treated as failure, and the finally block still releases
				// the view.
				if (intptr == IntPtr.Zero)
					return -1;
				CopyMemory(intptr, source, (uint)length);
				return 0;
			}
			catch (Exception)
			{
			}
			finally
			{
				_ReleaseView(tuple);
			}
			return -1;
		}

		/// <summary>
		/// 写入字符串
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <param name="source">字符串</param>
		/// <returns>-1-失败 其余-成功</returns>
		public int WriteStringASCII(int offset, string source)
		{
			// Returns the number of bytes written, not characters. ASCII maps each char to one
			// byte, and characters above 0x7F are written as '?'.
			byte[] arraySource = Encoding.ASCII.GetBytes(source);

			if (0 == WriteByteArray(offset, arraySource))
				return arraySource.Length;

			return -1;
		}

		/// <summary>
		/// 写入字符串
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <param name="source">字符串</param>
		/// <returns>-1-失败 其余-成功</returns>
		public int WriteStringUTF8(int offset, string source)
		{
			// UTF-8 can use several bytes per character (for example, "é" returns 2), so anyone
			// reading the text back needs this byte count rather than the string's length.
			byte[] arraySource = Encoding.UTF8.GetBytes(source);

			if (0 == WriteByteArray(offset, arraySource))
				return arraySource.Length;

			return -1;
		}

		/// <summary>
		/// 写入字符串
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <param name="source">字符串</param>
		/// <returns>-1-失败 其余-成功</returns>
		public int WriteStringUnicode(int offset, string source)
		{
			// No terminator is written, so a shorter string written over a longer one leaves the
			// old tail bytes in place for readers using the old length.
			byte[] arraySource = Encoding.Unicode.GetBytes(source);

			if (0 == WriteByteArray(offset, arraySource))
				return arraySource.Length;

			return -1;
		}
	}
}
