using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Plugin.SDK.HS_IPC.Pipe;
using Plugin.SDK.HS_JSON;
using Plugin.SDK.HS_Queue;
using Xunit;

namespace MRPlayer2.Tests
{
    // 013 pipe hub link: a PipeServer and two PipeClients in one process, as the hub and the plugins use them
    public class PipeTests
    {
        private static Tuple<T, string> Next<T>(BlockingCollection<Tuple<T, string>> events, T status)
        {
            Tuple<T, string> e;
            do
                Assert.True(events.TryTake(out e, 5000), "no " + status + " within 5 s");
            while (!e.Item1.Equals(status));
            return e;
        }

        [Fact]
        public void ServerAndTwoClientsHandshakeAndExchangeMessages()
        {
            string name = "_PIPE_CMD_CENTER_TEST_" + Guid.NewGuid().ToString("N");
            var hub = new BlockingCollection<Tuple<PipeServer.PIPE_STATUS, string>>();
            var server = new PipeServer();
            server.Start(name, 2, (s, m) => hub.Add(Tuple.Create(s, m)));
            var clients = new PipeClient[2];
            var seen = new BlockingCollection<Tuple<PipeClient.PIPE_STATUS, string>>[2];
            var ids = new int[2];
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    var events = seen[i] = new BlockingCollection<Tuple<PipeClient.PIPE_STATUS, string>>();
                    clients[i] = new PipeClient { PIPE_NAME = "@Client" + i };
                    Assert.True(clients[i].Start(".", name, 1000, (s, m) => events.Add(Tuple.Create(s, m))));

                    // the server's handshake gives the client its pipeID
                    var server_side = JSON.JsonStringToObject<Dictionary<string, object>>(Next(hub, PipeServer.PIPE_STATUS.PIPE_CONNECT).Item2);
                    var client_side = JSON.JsonStringToObject<Dictionary<string, object>>(Next(events, PipeClient.PIPE_STATUS.PIPE_CONNECT).Item2);
                    ids[i] = Convert.ToInt32(server_side["pipeID"]);
                    Assert.Equal(ids[i], Convert.ToInt32(client_side["pipeID"]));
                    Assert.Equal("@Client" + i, client_side["name"]);
                    Assert.Equal(ids[i], clients[i].PIPE_ID);

                    string register = "{\"cmd\":\"CMD_REGISTERED\",\"pipeID\":" + ids[i] + ",\"name\":\"@Client" + i + "\"}";
                    clients[i].SendMessage(register);
                    Assert.Equal(register, Next(hub, PipeServer.PIPE_STATUS.PIPE_GET_MESSAGE).Item2);
                }
                Assert.NotEqual(ids[0], ids[1]);

                // the hub sends to one client by its pipeID; only that client gets it, one message
                // per send even when sent back to back (byte-mode pipes keep no boundaries)
                server.SendMessage(ids[1], "{\"cmd\":\"CMD_START\",\"file\":\"a}{b\"}");
                server.SendMessage(ids[1], "{\"cmd\":\"CMD_STOP\"}");
                Assert.Equal("{\"cmd\":\"CMD_START\",\"file\":\"a}{b\"}", Next(seen[1], PipeClient.PIPE_STATUS.PIPE_GET_MESSAGE).Item2);
                Assert.Equal("{\"cmd\":\"CMD_STOP\"}", Next(seen[1], PipeClient.PIPE_STATUS.PIPE_GET_MESSAGE).Item2);
                Assert.Equal("{\"pipeID\":" + ids[1] + "}", Next(hub, PipeServer.PIPE_STATUS.PIPE_SEND_MESSAGE_COMPLETE).Item2);
                Assert.Empty(seen[0]);

                // a client that leaves is reported to the hub by its pipeID
                clients[0].Stop();
                Assert.Equal("{\"pipeID\":" + ids[0] + "}", Next(hub, PipeServer.PIPE_STATUS.PIPE_DISCONNECT).Item2);

                // an unknown pipeID is an error, not an exception
                server.SendMessage(ids[0], "{\"cmd\":\"CMD_STOP\"}");
                Assert.StartsWith("SendMessage:", Next(hub, PipeServer.PIPE_STATUS.PIPE_ERROR).Item2);

                // the hub going away is reported to the clients still connected
                server.Stop();
                Next(seen[1], PipeClient.PIPE_STATUS.PIPE_DISCONNECT);
            }
            finally
            {
                server.Stop();
                clients[1]?.Stop();
            }
        }

        private static int Id(string json)
        {
            return Convert.ToInt32(JSON.JsonStringToObject<Dictionary<string, object>>(json)["pipeID"]);
        }

        [Fact]
        public void ServerOutlivesPipesClosedDuringTheirIo()
        {
            string name = "_PIPE_IO_TEST_" + Guid.NewGuid().ToString("N");
            var hub = new BlockingCollection<Tuple<PipeServer.PIPE_STATUS, string>>();
            var gone = new ConcurrentQueue<int>();
            var server = new PipeServer();
            server.Start(name, 1, (s, m) => { hub.Add(Tuple.Create(s, m)); if (s == PipeServer.PIPE_STATUS.PIPE_DISCONNECT) gone.Enqueue(Id(m)); });
            try
            {
                // the hub drops a client whose read is pending: one disconnect, the process lives
                var client = new PipeClient();
                Assert.True(client.Start(".", name, 1000, (s, m) => { }));
                int id = Id(Next(hub, PipeServer.PIPE_STATUS.PIPE_CONNECT).Item2);
                server.Stop(id);
                Assert.Equal(id, Id(Next(hub, PipeServer.PIPE_STATUS.PIPE_DISCONNECT).Item2));

                // a client leaves before the hub's write to it completes: an error, not a crash
                using (var raw = new NamedPipeClientStream(".", name, PipeDirection.InOut))
                {
                    raw.Connect(1000);
                    server.SendMessage(Id(Next(hub, PipeServer.PIPE_STATUS.PIPE_CONNECT).Item2), new string('x', 1 << 20));
                }
                Assert.StartsWith("OnAsyncWriteComplete:", Next(hub, PipeServer.PIPE_STATUS.PIPE_ERROR).Item2);
                Thread.Sleep(500);
            }
            finally
            {
                server.Stop();
            }
            // each pipe is reported once
            Assert.Equal(gone.Count, new HashSet<int>(gone).Count);
        }

        [Fact]
        public void StopEndsWhenAClientConnectsDuringIt()
        {
            string name = "_PIPE_STOP_TEST_" + Guid.NewGuid().ToString("N");
            var connecting = new ManualResetEventSlim();
            var server = new PipeServer();
            // the hub is still busy with the connect when the stop begins
            server.Start(name, 1, (s, m) => { if (s == PipeServer.PIPE_STATUS.PIPE_CONNECT) { connecting.Set(); Thread.Sleep(500); } });
            var client = new PipeClient();
            Assert.True(client.Start(".", name, 1000, (s, m) => { }));
            Assert.True(connecting.Wait(5000));
            Assert.True(Task.Run(() => server.Stop()).Wait(5000), "Stop did not return");
        }

        [Fact]
        public void ClientConnectsAgainAfterTheServerLeft()
        {
            string name = "_PIPE_AGAIN_TEST_" + Guid.NewGuid().ToString("N");
            var seen = new BlockingCollection<Tuple<PipeClient.PIPE_STATUS, string>>();
            var client = new PipeClient();
            for (int round = 0; round < 2; round++)
            {
                var hub = new BlockingCollection<Tuple<PipeServer.PIPE_STATUS, string>>();
                var server = new PipeServer();
                server.Start(name, 1, (s, m) => hub.Add(Tuple.Create(s, m)));
                try
                {
                    Assert.True(client.Start(".", name, 1000, (s, m) => seen.Add(Tuple.Create(s, m))));
                    int id = Id(Next(hub, PipeServer.PIPE_STATUS.PIPE_CONNECT).Item2);
                    Assert.Equal(id, Id(Next(seen, PipeClient.PIPE_STATUS.PIPE_CONNECT).Item2));
                }
                finally
                {
                    server.Stop();
                }
                Next(seen, PipeClient.PIPE_STATUS.PIPE_DISCONNECT);
            }
        }

        [Fact]
        public void QueueTellsOfAFullPutAndCancelReleasesABlockedGet()
        {
            // the queue under the hub's events and the players' frames
            var queue = new BlockingQueue<int>(1);
            Assert.True(queue.Put(1, 100));
            Assert.False(queue.Put(2, 100));
            Assert.Equal(1, queue.Get());
            var blocked = Task.Run(() => queue.Get());
            Thread.Sleep(100);
            queue.Cancel();
            Assert.IsAssignableFrom<OperationCanceledException>(Assert.Throws<AggregateException>(() => blocked.Wait(5000)).InnerException);
        }
    }
}
