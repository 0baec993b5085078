using System;
using System.IO.MemoryMappedFiles;

namespace Plugin.SDK.HS_IPC.ShareMemory
{
	public partial class MRShareMemory
	{
		/// <summary>
		/// 创建映射视图并取得其内存指针
		/// </summary>
		/// <param name="offset">偏移量</param>
		/// <param name="size">映射大小</param>
		/// <returns>IntPtr-offset处的指针,MemoryMappedViewAccessor-映射视图访问器(由_ReleaseView或ReadIntPtrStruct.Release释放)</returns>
		private unsafe Tuple<IntPtr, MemoryMappedViewAccessor> _CreateView(int offset, int size)
		{
			MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor(offset, size);
			byte* pointer = null;
			try
			{
				accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
			}
			catch (Exception)
			{
				accessor.Dispose();
				throw;
			}
			// The view starts at an allocation boundary; PointerOffset leads from there to offset.
			return new Tuple<IntPtr, MemoryMappedViewAccessor>(new IntPtr(pointer + accessor.PointerOffset), accessor);
		}
	}
}
