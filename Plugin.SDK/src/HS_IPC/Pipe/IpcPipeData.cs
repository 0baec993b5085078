/*
 * Defines the event kinds a pipe server reports, and an internal record that carries one event's
 * pipe, state and payload together.
 */
using System.IO.Pipes;

namespace Plugin.SDK.HS_IPC.Pipe
{
    public enum PipeServerState
    {
        PIPE_DISCONNECT = -1,
        PIPE_CONNECTED = 0,
        PIPE_MESSAGE = 1
    }

    internal struct IpcPipeData
    {
        public int pipeHash;
        public PipeServerState type;
        public PipeStream pipe;
        public object state;
        public int dataSize;
        public byte[] data;
    }
}
