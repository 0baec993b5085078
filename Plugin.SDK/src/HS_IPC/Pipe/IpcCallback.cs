/*
 * Callbacks that a pipe user implements to hear about connects, disconnects and incoming data.
 */
using System.IO.Pipes;

namespace Plugin.SDK.HS_IPC.Pipe
{
    public interface IpcCallback
    {
        void OnAsyncConnect(PipeStream pipe);
        void OnAsyncDisconnect(PipeStream pipe);
        void OnAsyncMessage(PipeStream pipe, byte[] data, int bytes);
    }
}
