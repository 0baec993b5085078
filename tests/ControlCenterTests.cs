/*
 * Checks the command hub end to end over named pipes. Two clients connect to the hub form's pipe,
 * answer its connect message with a registration listing the commands they take, and then send
 * through it. Incoming messages are queued in blocking collections, so each check can wait with a
 * timeout. Stopping one client must shrink the hub's list to the other.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Plugin.ControlCenter;
using Plugin.SDK.HS_IPC.Pipe;
using Plugin.SDK.HS_JSON;
using Xunit;

namespace MRPlayer2.Tests
{
    // 008 ControlCenter hub: two plugins register on _PIPE_CMD_CENTER_ as 002/014 do
    [Collection("_PIPE_CMD_CENTER_")]
    public class ControlCenterTests
    {
        /// <summary>
        /// On the hub's connect message the client answers CMD_REGISTERED, echoing that message's
        /// pipeID and name and giving recvcmd; every later message is added to received.
        /// </summary>
        private static PipeClient Register(string name, string[] recvcmd, BlockingCollection<string> received)
        {
            var client = new PipeClient { PIPE_NAME = name };
            client.Start(".", PluginForm.PIPE_NAME, 1000, (status, message) =>
            {
                if (status == PipeClient.PIPE_STATUS.PIPE_CONNECT)
                {
                    dynamic json = JSON.JsonStringToDynamicObject(message);
                    client.SendMessage(JSON.ObjectToJsonString(new Dictionary<string, dynamic>
                    {
                        ["cmd"] = "CMD_REGISTERED",
                        ["pipeID"] = json.pipeID,
                        ["name"] = json.name.ToString(),
                        ["sendcmd"] = new[] { "CMD_SEARCH" },
                        ["recvcmd"] = recvcmd,
                    }));
                }
                if (status == PipeClient.PIPE_STATUS.PIPE_GET_MESSAGE)
                    received.Add(message);
            });
            return client;
        }

        [Fact]
        public void HubRoutesToListedClientsAndForgetsDisconnected()
        {
            var form = new PluginForm();
            var toMaps = new BlockingCollection<string>();
            var toList = new BlockingCollection<string>();
            PipeClient maps = null, list = null;
            try
            {
                maps = Register("@Maps", new[] { "CMD_READ_TEXT", "CMD_STOP" }, toMaps);
                list = Register("@PlayList", new[] { "CMD_PREV", "CMD_STOP" }, toList);
                // Both clients must be registered before anything is sent, or a message could find
                // no listener.
                Assert.True(SpinWait.SpinUntil(() => form.Clients.Length == 2, 5000));

                // only the play list listens to CMD_PREV, only the map to CMD_READ_TEXT
                maps.SendMessage("{\"cmd\":\"CMD_PREV\"}");
                string got;
                Assert.True(toList.TryTake(out got, 5000));
                Assert.Equal("CMD_PREV", (string)JSON.JsonStringToDynamicObject(got).cmd);
                list.SendMessage("{\"cmd\":\"CMD_READ_TEXT\",\"n\":1}");
                Assert.True(toMaps.TryTake(out got, 5000));
                // The message is forwarded unchanged, extra field included, not rebuilt from its
                // cmd.
                Assert.Equal("{\"cmd\":\"CMD_READ_TEXT\",\"n\":1}", got);
                // Nothing else arrives: no echo goes to the sender, and CMD_PREV does not go to
                // the map, which does not list it. The 300 ms wait covers both checks, so the
                // second needs none.
                Assert.False(toMaps.TryTake(out got, 300));
                Assert.False(toList.TryTake(out got, 0));

                // a disconnected client is dropped; the other stays registered
                list.Stop();
                Assert.True(SpinWait.SpinUntil(() => form.Clients.SequenceEqual(new[] { "@Maps" }), 5000));
            }
            finally
            {
                if (maps != null) maps.Stop();
                form.Dispose();
            }
        }
    }
}
