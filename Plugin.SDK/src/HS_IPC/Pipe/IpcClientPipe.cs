using System;
using System.IO.Pipes;

namespace Plugin.SDK.HS_IPC.Pipe
{
	/// <summary>
	/// 命名管道通信客户端类
	/// </summary>
	public class IpcClientPipe
	{
		/// <summary>
		/// 命名管道实例
		/// </summary>
		private readonly NamedPipeClientStream m_pipe;

		/// <summary>
		/// 初始化客户端管道
		/// </summary>
		/// <param name="serverName">服务端名称</param>
		/// <param name="pipename">管道名称</param>
		public IpcClientPipe(string serverName, string pipename)
		{
			// The client is always opened for both directions, and Asynchronous allows overlapped
			// I/O on the returned stream.
			m_pipe = new NamedPipeClientStream(serverName, pipename, PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous);
		}

		/// <summary>
		/// 尝试连接管道
		/// </summary>
		/// <param name="timeout">超时时间</param>
		public PipeStream Connect(int timeout)
		{
			m_pipe.Connect(timeout);
			// ReadMode can only be set once the pipe is connected, so Connect must run first; a
			// server not in message mode makes this throw.
			try
			{
				m_pipe.ReadMode = PipeTransmissionMode.Message;
			}
			catch (PlatformNotSupportedException)
			{
				// Mono on Linux has no message mode; the pipe stays in byte mode, as the server's.
			}
			return m_pipe;
		}
	}
}
