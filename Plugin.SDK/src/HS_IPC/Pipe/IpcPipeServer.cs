using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using Plugin.SDK.HS_IPC;
using Plugin.SDK.HS_Queue;
using Plugin.SDK.HS_Utility;

namespace Plugin.SDK.HS_IPC.Pipe
{
	/// <summary>
	/// Owns the listening pipes. Async I/O callbacks only enqueue events. CallbackTask alone
	/// dequeues them, so every IpcCallback call runs on that one thread, in queue order.
	/// </summary>
	public class IpcPipeServer
	{
		/// <summary>
		/// One listening pipe instance. After a client connects, it keeps reading until the pipe
		/// disconnects.
		/// </summary>
		public class PipeObject
		{
			BlockingQueue<IpcPipeData> IpcPipeDataQueue;
			NamedPipeServerStream pipe;
			/// <summary>
			/// The key in m_pipes and in disconnect events is this PipeObject's hash, not the
			/// stream's hash that PipeServer uses.
			/// </summary>
			private int pipeHash;

			public PipeObject(string pipename, PipeSecurity pipeSecurity, IntPtr queue)
			{
				// Create Unique Key
				pipeHash = GetHashCode();

				// MaxAllowedServerInstances lets any number of instances share the name. The
				// buffers are 5120 bytes each.
				try
				{
					pipe = new NamedPipeServerStream(pipename, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
							PipeTransmissionMode.Message, PipeOptions.Asynchronous | PipeOptions.WriteThrough,
							SERVER_IN_BUFFER_SIZE, SERVER_OUT_BUFFER_SIZE, pipeSecurity);
				}
				catch (PlatformNotSupportedException)
				{
					// Mono on Linux has neither message mode nor pipe ACLs: byte mode, no ACL.
					pipe = new NamedPipeServerStream(pipename, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
							PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.WriteThrough,
							SERVER_IN_BUFFER_SIZE, SERVER_OUT_BUFFER_SIZE);
				}


				//
				IpcPipeDataQueue = (BlockingQueue<IpcPipeData>)Utility.ObjectToPointer(queue);
				// Listening starts as soon as the object is constructed.
				pipe.BeginWaitForConnection(OnClientConnected, pipe);
			}

			/// <summary>
			/// Only queues a disconnect. Closing and removal from m_pipes happen on CallbackTask.
			/// </summary>
			public void Stop()
			{
				lock (IpcPipeDataQueue)
				{
					IpcPipeData ipd = new IpcPipeData();
					ipd.pipeHash = pipeHash;
					ipd.pipe = pipe;
					ipd.type = PipeServerState.PIPE_DISCONNECT;
					IpcPipeDataQueue.Put(ipd);
				}
			}

			private void OnClientConnected(IAsyncResult result)
			{
				try
				{
					NamedPipeServerStream pipe = (NamedPipeServerStream)result.AsyncState;
					pipe.EndWaitForConnection(result);
					//
					IpcPipeData ipd = new IpcPipeData();
					ipd.pipeHash = pipeHash;
					ipd.pipe = pipe;
					ipd.state = null;       // Async I/O Object Null
					ipd.dataSize = 0;
					ipd.data = new byte[SERVER_IN_BUFFER_SIZE];
					ipd.type = PipeServerState.PIPE_CONNECTED;
					lock (IpcPipeDataQueue) { IpcPipeDataQueue.Put(ipd); }
					// The read starts after the connect event is queued, so the host sees the
					// connect before any message.
					BeginRead(ipd);
				}
				catch (ObjectDisposedException)
				{
					// The pipe was closed before any client connected. Queueing a disconnect still
					// removes this object from m_pipes, which IpcServerStop waits for.
					IpcPipeData ipd = new IpcPipeData();
					ipd.pipeHash = pipeHash;
					ipd.pipe = pipe;
					ipd.type = PipeServerState.PIPE_DISCONNECT;
					IpcPipeDataQueue.Put(ipd);
				}
			}

			private void BeginRead(IpcPipeData pd)
			{
				bool ok = pd.pipe.IsConnected;
				if (ok)
				{
					try
					{
						pd.pipe.BeginRead(pd.data, 0, pd.data.Length, OnAsyncMessage, pd);
					}
					catch (Exception)
					{
						ok = false;
					}
				}
				if (!ok)
				{
					lock (IpcPipeDataQueue)
					{
						pd.type = PipeServerState.PIPE_DISCONNECT;
						IpcPipeDataQueue.Put(pd);
					}
				}
			}

			private void OnAsyncMessage(IAsyncResult result)
			{
				IpcPipeData ipd = (IpcPipeData)result.AsyncState;
				Int32 bytes;
				try
				{
					bytes = ipd.pipe.EndRead(result);
				}
				catch (Exception)
				{
					// The pipe was closed while the read was pending (the server stopped, or the
					// host stopped this client): read as the other end closing.
					bytes = 0;
				}
				// Zero bytes means the other end closed. No message is queued, and the disconnect
				// is queued below (Mono on Linux still reports such a pipe as connected).
				if (bytes != 0)
				{
					lock (IpcPipeDataQueue)
					{
						//
						IpcPipeData r = new IpcPipeData();
						r.pipe = ipd.pipe;
						r.pipeHash = ipd.pipeHash;
						// Copied because ipd.data is reused by the next BeginRead.
						r.data = new byte[bytes];
						Array.Copy(ipd.data, 0, r.data, 0, bytes);
						r.dataSize = bytes;
						r.type = PipeServerState.PIPE_MESSAGE;
						IpcPipeDataQueue.Put(r);
					}
					BeginRead(ipd);
				}
				else
				{
					lock (IpcPipeDataQueue)
					{
						ipd.type = PipeServerState.PIPE_DISCONNECT;
						IpcPipeDataQueue.Put(ipd);
					}
				}
			}
		}

		Thread callbackThread;
		IntPtr IpcPipeDataIntPtr;
		/// <summary>
		/// A message longer than 5120 bytes arrives as several PIPE_MESSAGE events.
		/// </summary>
		public const int SERVER_IN_BUFFER_SIZE = 1024 * 5; // 5Kbyte
		public const int SERVER_OUT_BUFFER_SIZE = 1024 * 5; // 5Kbyte

		readonly string m_pipename;
		Dictionary<int, PipeObject> m_pipes = new Dictionary<int, PipeObject>();
		readonly IpcCallback m_callback;

		BlockingQueue<IpcPipeData> IpcPipeDataQueue = new BlockingQueue<IpcPipeData>();
		readonly PipeSecurity m_ps;
		private bool disposed;
		private bool isStartSendDataThread = true;
		private bool stopping;

		public IpcPipeServer(string pipename, IpcCallback callback, int instances)
		{
			m_pipename = pipename;
			m_callback = callback;

			// セキュリティ設定
			m_ps = new PipeSecurity();
			// The current user gets full control, and authenticated users get read/write.
			try
			{
				m_ps.AddAccessRule(new PipeAccessRule(
						WindowsIdentity.GetCurrent().User /* 自分自身 */,
						PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
				m_ps.AddAccessRule(new PipeAccessRule(
						new SecurityIdentifier(
								WellKnownSidType.AuthenticatedUserSid, null) /* 認証済みユーザ */,
						PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
			}
			catch (NotImplementedException)
			{
				// Mono on Linux has no pipe ACLs; PipeObject then creates the pipes without one.
			}

			IpcPipeData ipd = new IpcPipeData();
			ipd.pipe = null;    // Stop Data is pipe = null
			ipd.state = null;       // Async I/O Object Null
			ipd.data = null;
			IpcPipeDataIntPtr = Utility.ObjectToPointer(IpcPipeDataQueue);

			// Each connect creates a replacement instance, so this many instances stay free for
			// new clients.
			for (int i = 0; i < instances; i++)
			{
				PipeObject pipe = new PipeObject(m_pipename, m_ps, IpcPipeDataIntPtr);
				m_pipes.Add(pipe.GetHashCode(), pipe);
			}

			callbackThread = new Thread(CallbackTask);
			callbackThread.Start();
		}

		~IpcPipeServer()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposeing)
		{
			if (!disposed)
			{
				if (disposeing)
				{
					IpcServerStop();
					m_pipes = null;
				}
				disposed = true;
			}
		}

		public void IpcServerStop()
		{
			// Every pipe object queues a disconnect. The loop then waits, checking every 5 ms,
			// until CallbackTask has removed them all. This works only while CallbackTask is still
			// running, so the flag is cleared afterwards.
			lock (m_pipes) { stopping = true; foreach (int pipeId in m_pipes.Keys) { m_pipes[pipeId].Stop(); } }
			while (true)
			{
				int cnt = 0;
				lock (m_pipes) { cnt = m_pipes.Count; }
				if (cnt == 0)
					break;

				// The predicate is always false, so this is only a 5 ms wait.
				SpinWait.SpinUntil(() => { return false; }, 5);
			}

			IpcPipeDataQueue.Clear();
			isStartSendDataThread = false;
			// No event of a closed pipe is handled after the stop returns.
			callbackThread.Join();
		}

		private void CallbackTask()
		{
			while (isStartSendDataThread)
			{
				// The 500 ms timeout lets the loop recheck isStartSendDataThread, so the thread
				// ends within about that time after a stop.
				IpcPipeData ipd = IpcPipeDataQueue.Get(500);

				//
				if (ipd.pipe == null)
				{ // Finish No Message
					continue;
				}
				switch (ipd.type)
				{
					case PipeServerState.PIPE_CONNECTED:
						m_callback.OnAsyncConnect(ipd.pipe);

						IpcPipeDataIntPtr = Utility.ObjectToPointer(IpcPipeDataQueue);
						// The host is notified before the replacement listener exists.
						PipeObject pipe = new PipeObject(m_pipename, m_ps, IpcPipeDataIntPtr); // Reset Next Connect
						// A replacement made while the server stops is stopped too, so m_pipes empties.
						lock (m_pipes) { m_pipes.Add(pipe.GetHashCode(), pipe); if (stopping) pipe.Stop(); }    // Thead Safety
						break;

					case PipeServerState.PIPE_MESSAGE:
						m_callback.OnAsyncMessage(ipd.pipe, ipd.data, ipd.dataSize);
						break;

					case PipeServerState.PIPE_DISCONNECT:
						lock (m_pipes)
						{
							// A pipe already removed is not reported again (its wait or read fails
							// once the pipe is closed).
							if (!m_pipes.ContainsKey(ipd.pipeHash))
								break;
						}
						if (ipd.pipe != null)
						{
							// The pipe is closed before the host is notified.
							ipd.pipe.Close();
							m_callback.OnAsyncDisconnect(ipd.pipe);
						}
						lock (m_pipes)
						{
							if (m_pipes.ContainsKey(ipd.pipeHash))
							{
								m_pipes.Remove(ipd.pipeHash);
							}
						}
						break;
				}
			}
		}
	}
}
