/*
 * Connects to a named pipe server and turns what it reads into calls of one callback with a status
 * and a string. Start connects through IpcClientPipe and starts a receive thread. That thread
 * takes the first read after a connect as the server's JSON handshake carrying the pipe ID, and
 * splits later reads into messages. Stop closes the pipe, reports PIPE_DISCONNECT and lets Start
 * connect again. Start must succeed before SendMessage or Stop, since both use the pipe it sets.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Plugin.SDK.HS_JSON;


namespace Plugin.SDK.HS_IPC.Pipe
{
	public class PipeClient
	{
		/// <summary>
		/// Sent back to the callback as "name" in the connect JSON; PIPE_ID stays 0 until the
		/// handshake has been read.
		/// </summary>
		public string PIPE_NAME = "";
		public int PIPE_ID = 0;

		//======================================================//
		// Definition Enum
		//======================================================//
		public enum PIPE_STATUS
		{
			PIPE_ERROR = -2,
			PIPE_DISCONNECT = -1,
			PIPE_CONNECT = 0,
			PIPE_GET_MESSAGE = 1,
			PIPE_SEND_MESSAGE_COMPLETE = 2,
		};

		//======================================================//
		// Definition Delegate
		//======================================================//
		public delegate void PipeClientCallBack(PIPE_STATUS status, string message);

		//======================================================//
		// Local Variable
		//======================================================//
		private bool disposed;
		//
		private PipeStream pipe;
		private Thread receiveThread;
		private PipeClientCallBack pipeClientCallBack;


		//======================================================//
		// Interface Function
		//======================================================//
		~PipeClient()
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
					PIPE_ID = 0;
					Stop();
				}
				disposed = true;
			}
		}

		//======================================================//
		// Public Function
		//======================================================//
		public bool Start(string servername = ".", string pipename = "", int timeout = 10, PipeClientCallBack callback = null)
		{
			// A running receive thread makes Start return true without connecting again; Stop
			// clears it.
			if (receiveThread != null)
				return true;

			// Function Call back Pointer
			if (callback == null)
				return false;
			pipeClientCallBack = callback;

			// Create Pipe
			IpcClientPipe clientPipe = new IpcClientPipe(servername, pipename);
			try
			{
				// A connect that throws is logged and gives false, as does a null pipe.
				pipe = clientPipe.Connect(timeout);
			}
			catch (Exception e)
			{
				Console.WriteLine("PipeClient Start failed: " + e.ToString());
				return false;
			}
			if (pipe == null)
				return false;

			// Data Recevie Thread; the new link's first read is the server's handshake again.
			PIPE_ID = 0;
			receiveThread = new Thread(ReceiveThreadFunc);
			receiveThread.Start();
			return true;
		}

		//
		public void Stop()
		{
			try
			{
				Console.WriteLine("Stop 1 failed");
				// Only a connected pipe is closed, but PIPE_DISCONNECT is reported either way;
				// Stop also runs on the receive thread when the link ends.
				if (pipe.IsConnected)
				{
					pipe.Close();
					Console.WriteLine("Stop 2 failed");
				}
				// Cleared even when the pipe was already disconnected, so a later Start connects again.
				receiveThread = null;
				pipeClientCallBack(PIPE_STATUS.PIPE_DISCONNECT, "");
				Console.WriteLine("Stop 3 failed");
			}
			catch (Exception e)
			{
				Console.WriteLine("Stop 4 failed: " + e.ToString());
			}
		}

		public void SendMessage(string message)
		{
			if (pipe.IsConnected)
			{
				// UTF-16 text, the encoding PipeServer decodes; the write is synchronous and adds
				// no framing, so the receiver relies on PipeMessage.Split.
				byte[] messageBuffer = Encoding.Unicode.GetBytes(message);
				pipe.Write(messageBuffer, 0, messageBuffer.Length);
			}
		}

		public void ReceiveThreadFunc(object n)
		{
			while (true)
			{
				try
				{
					if (pipe.IsConnected)
					{
						Console.WriteLine("ReceiveThreadFunc 0");
						// Same size as the server's in-buffer, 5120 bytes, so one read holds at
						// most 2560 UTF-16 characters.
						var messageBuffer = new byte[IpcPipeServer.SERVER_IN_BUFFER_SIZE];
						int bytesRead = pipe.Read(messageBuffer, 0, messageBuffer.Length);
						// With PIPE_ID 1234 from the handshake and PIPE_NAME "A", the callback
						// gets {"pipeID":1234,"name":"A"}.
						if (PIPE_ID == 0)
						{
							dynamic obj = JSON.JsonStringToDynamicObject(Encoding.Unicode.GetString(messageBuffer, 0, bytesRead));
							PIPE_ID = obj.pipeID;
							string json = String.Format("{{\"pipeID\":{0},\"name\":\"{1}\"}}", PIPE_ID, PIPE_NAME);
							if (pipeClientCallBack != null)
							{
								pipeClientCallBack(PIPE_STATUS.PIPE_CONNECT, json);
							}
						}
						else
						{
							// Zero bytes means the server closed; Mono on Linux still reports the
							// pipe as connected, so the disconnect is taken from here.
							if (bytesRead == 0)
							{
								Stop();
								break;
							}
							if (pipeClientCallBack != null && bytesRead > 0)
							{
								foreach (string message in PipeMessage.Split(Encoding.Unicode.GetString(messageBuffer, 0, bytesRead)))
									pipeClientCallBack(PIPE_STATUS.PIPE_GET_MESSAGE, message);
							}
						}
					}
					else
					{
						// A pipe no longer connected ends the thread through Stop.
						Console.WriteLine("ReceiveThreadFunc 1 failed");
						Stop();
						break;
					}
				}
				catch (Exception e)
				{
					// Any failure, such as a read on a closed pipe or a handshake that does not
					// parse, also ends the thread through Stop.
					Console.WriteLine("ReceiveThreadFunc 2 failed: " + e.ToString());
					Stop();
					break;
				}
			}
		}
	}
}
