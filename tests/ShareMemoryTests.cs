/*
 * Checks that data written through one ShareMemoryManager is read by a second one opened on the
 * same named regions: the real-time header, the text channel it points to, the all-text rows,
 * their count and the search table. A second test checks that a row too long for its slot is
 * refused and leaves the next row intact.
 */
using System.Collections.Generic;
using MRPlayerLib2.ShareMemoryManager;
using Xunit;

namespace MRPlayer2.Tests
{
    // 007 shared memory: the player writes, a plugin (another ShareMemoryManager in the same process) reads
    public class ShareMemoryTests
    {
        [Fact]
        public void PluginSeesThePlayersRealTimeAndAllText()
        {
            var player = new ShareMemoryManager();
            // Open returns the region size: a 1024-byte header plus 12 channels of 10485760 bytes,
            // 125830144 in all.
            Assert.Equal(1024 + 10485760 * 12, player.Open(ShareMemoryManager.ShareMemoryName.RealTime, 1024 * 1024 * 10, 12));
            player.Open(ShareMemoryManager.ShareMemoryName.AllText, 1024 * 1024 * 100, 12);
            player.RealTimeHeader.startTime = 1700000000;
            player.RealTimeHeader.endTime = 1700003600;
            player.RealTimeHeader.timestamp = 1700000042;
            player.RealTimeHeader.textChannel = 11;
            player.RealTimeData[11].text = "UTC=1700000042|GX=0.12|GY=-0.50|GZ=0.98";
            Assert.True(player.AllText.text(0, "{\"UTC\":1700000000,\"GX\":0.1}") > 0);
            Assert.True(player.AllText.text(1, "{\"UTC\":1700000001,\"GX\":0.2}") > 0);
            player.AllText.count = 2;
            player.AllText.tableData = new Dictionary<uint, Dictionary<int, int>> {
                { 1700000000, new Dictionary<int, int> { { 0, 0 } } },
                { 1700000001, new Dictionary<int, int> { { 0, 1 }, { 500, 1 } } } };

            // a plugin opens the same regions afterwards, as the G-Sensor and map controllers do
            var plugin = new ShareMemoryManager();
            plugin.Open(ShareMemoryManager.ShareMemoryName.AllText, 100 << 20, 12);
            // Opened in the reverse order and with a different size argument from the player's,
            // yet it reads the same data.
            plugin.Open(ShareMemoryManager.ShareMemoryName.RealTime, (10 << 20) + 1024, 12);

            Assert.Equal(1700003600u, plugin.RealTimeHeader.endTime);
            Assert.Equal(1700000042u, plugin.RealTimeHeader.timestamp);
            // The header's textChannel, 11, selects which RealTimeData slot holds the current
            // line.
            Assert.Equal("UTC=1700000042|GX=0.12|GY=-0.50|GZ=0.98", plugin.RealTimeData[plugin.RealTimeHeader.textChannel].text);
            Assert.Equal(2, plugin.AllText.count);
            Assert.Equal("{\"UTC\":1700000001,\"GX\":0.2}", plugin.AllText.text(1));
            // Lists are not compared by contents, so entries are checked by key: two timestamps,
            // and the inner value under 500 for 1700000001.
            var table = plugin.AllText.tableData;   // the plugin's Open kept the player's search table
            Assert.Equal(2, table.Count);
            Assert.Equal(1, table[1700000001][500]);
        }

        [Fact]
        public void RowTooLongForItsSlotIsRefused()
        {
            var player = new ShareMemoryManager();
            player.Open(ShareMemoryManager.ShareMemoryName.AllText, 1024 * 1024 * 100, 12);
            // A positive return means the row was stored.
            Assert.True(player.AllText.text(5001, "{\"UTC\":1}") > 0);
            // 600 characters exceed a row's slot, so text returns -1 rather than spilling into row
            // 5001 just after it.
            Assert.Equal(-1, player.AllText.text(5000, new string('x', 600)));
            Assert.Equal("{\"UTC\":1}", player.AllText.text(5001));   // the next row is untouched
        }
    }
}
