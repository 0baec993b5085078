/*
 * Wraps IpcPipeServer and turns its connect, message and disconnect events into calls of one
 * callback with a status and a string. Each connected stream is keyed by its GetHashCode, and that
 * key is sent to the client as the pipeID handshake. SendMessage and Stop(int) both look a stream
 * up by that key. Incoming bytes are decoded as UTF-16 and split into messages. Writes are
 * asynchronous, and their completion is reported with the pipe's ID.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using Plugin.SDK.HS_IPC;
using Plugin.SDK.HS_JSON;
using Plugin.SDK.HS_Utility;


namespace Plugin.SDK.HS_IPC.Pipe
{
	public class PipeServer : IpcCallback
	{
		//======================================================//
		// Enum Definition
		//======================================================//
		public enum PIPE_STATUS
		{
			PIPE_ERROR = -2,
			PIPE_DISCONNECT = -1,
			PIPE_CONNECT = 0,
			PIPE_GET_MESSAGE = 1,
			PIPE_SEND_MESSAGE_COMPLETE = 2,
		}
		public static class DEF_JSON_KEY
		{
			public static string PIPE_ID = "pipeID";
		}


		//======================================================//
		// Delegate Definition
		//======================================================//
		public delegate void PipeServerCallBack(PIPE_STATUS status, string message);


		//======================================================//
		// Local Variable
		//======================================================//
		private PipeServerCallBack pipeServerCallBack;
		/// <summary>
		/// Filled in OnAsyncConnect and emptied in OnAsyncDisconnect or Stop(); the key is the ID
		/// the client got in its handshake.
		/// </summary>
		private Dictionary<int, PipeStream> pipeStreamTable = new Dictionary<int, PipeStream>();
		private bool disposed;
		IpcPipeServer m_srv;


		//======================================================//
		// Interface Function
		//======================================================//
		~PipeServer()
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
					Stop();
					pipeServerCallBack = null;
				}
				disposed = true;
			}
		}

		//======================================================//
		// Public Function
		//======================================================//
		public void Start(string pipename = "", int instances = 10, PipeServerCallBack callback = null)
		{
			// The callback is set before the listeners start, since a client may connect at once.
			pipeServerCallBack = callback;
			// The IpcPipeServer constructor opens `instances` listening pipes and starts its
			// callback thread, which calls back into this object.
			m_srv = new IpcPipeServer(pipename, this, instances);
		}

		//
		public void Stop(int pipe_id)
		{
			try
			{
				// An unknown ID throws here and is reported as PIPE_ERROR; closing a stream ends
				// its pending read, which leads to OnAsyncDisconnect.
				PipeStream pipe = pipeStreamTable[pipe_id];
				if (pipe != null && pipe.IsConnected)
				{
					pipe.Close();
				}
			}
			catch (Exception e)
			{
				pipeServerCallBack(PIPE_STATUS.PIPE_ERROR, "Stop:" + e.Message);
			}
		}
		public void Stop()
		{
			if (m_srv != null)
			{
				// IpcServerStop blocks until every listening pipe is removed and its callback
				// thread has ended, so no event follows the Clear.
				m_srv.IpcServerStop();
				pipeStreamTable.Clear();
			}
		}

		public void SendMessage(int pipe_id, string msg)
		{
			try
			{
				var bytes = Encoding.Unicode.GetBytes(msg);
				PipeStream pipe = pipeStreamTable[pipe_id];
				if (pipe != null && pipe.IsConnected)
				{
					// Completion arrives in OnAsyncWriteComplete; an unknown ID is reported as
					// PIPE_ERROR.
					pipe.BeginWrite(bytes, 0, bytes.Length, new AsyncCallback(OnAsyncWriteComplete), pipe);
				}
			}
			catch (Exception e)
			{
				pipeServerCallBack(PIPE_STATUS.PIPE_ERROR, "SendMessage:" + e.Message);
			}
		}

		//======================================================//
		//
		//======================================================//
		public void OnAsyncConnect(PipeStream pipe)
		{
			lock (pipeStreamTable)
			{
				try
				{
					// The handshake the client reads as its first message; it is written with no
					// completion callback, so it yields no PIPE_SEND_MESSAGE_COMPLETE.
					var obj = new Dictionary<string, int>()
					{
						{ DEF_JSON_KEY.PIPE_ID, pipe.GetHashCode() }
					};

					string json = JSON.ObjectToJsonString(obj);
					byte[] messageBuffer = Encoding.Unicode.GetBytes(json);
					pipe.BeginWrite(messageBuffer, 0, messageBuffer.Length, null, pipe);
					// Stored before PIPE_CONNECT is reported, so the handler may send to the new
					// ID at once; a hash code already present makes Add throw, and that is
					// reported as PIPE_ERROR.
					pipeStreamTable.Add(pipe.GetHashCode(), pipe);
					pipeServerCallBack(PIPE_STATUS.PIPE_CONNECT, json);
				}
				catch (Exception e)
				{
					pipeServerCallBack(PIPE_STATUS.PIPE_ERROR, "OnAsyncConnect:" + e.Message);
				}
			}
		}

		public void OnAsyncDisconnect(PipeStream pipe)
		{
			lock (pipeStreamTable)
			{
				// Removing an ID that is not present does nothing, and the disconnect is still
				// reported.
				pipeStreamTable.Remove(pipe.GetHashCode());
				var obj = new Dictionary<string, int>()
				{
					{ DEF_JSON_KEY.PIPE_ID, pipe.GetHashCode() }
				};

				string json = JSON.ObjectToJsonString(obj);
				pipeServerCallBack(PIPE_STATUS.PIPE_DISCONNECT, json);
			}
		}

		public void OnAsyncMessage(PipeStream pipe, Byte[] data, Int32 bytes)
		{
			try
			{
				lock (pipe)
				{
					// Decodes only the `bytes` received, and may report several messages from one
					// read.
					foreach (string message in PipeMessage.Split(Encoding.Unicode.GetString(data, 0, bytes)))
						pipeServerCallBack(PIPE_STATUS.PIPE_GET_MESSAGE, message);
				}
			}
			catch (Exception e)
			{
				pipeServerCallBack(PIPE_STATUS.PIPE_ERROR, "OnAsyncMessage:" + e.Message);
			}
		}
		private void OnAsyncWriteComplete(IAsyncResult result)
		{
			// The stream passed as state to BeginWrite.
			PipeStream pipe = ((PipeStream)result.AsyncState);
			try
			{
				pipe.EndWrite(result);
			}
			catch (Exception e)
			{
				// The client left before the write completed.
				pipeServerCallBack(PIPE_STATUS.PIPE_ERROR, "OnAsyncWriteComplete:" + e.Message);
				// A failed write is reported only as PIPE_ERROR, with no completion.
				return;
			}

			var obj = new Dictionary<string, int>()
			{
				{ DEF_JSON_KEY.PIPE_ID, pipe.GetHashCode() }
			};

			string json = JSON.ObjectToJsonString(obj);
			// Reports only the pipe's ID, not the text that was sent.
			pipeServerCallBack(PIPE_STATUS.PIPE_SEND_MESSAGE_COMPLETE, json);
		}
	}
}
