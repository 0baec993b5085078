/*
 * Runs the G-sensor and dashboard helpers on a plain form and checks what they pass on. The first
 * test uses libc to point file descriptor 1 at a temp file, so native writes to standard output
 * land there. It polls that file until both helpers have printed, then restores the descriptor and
 * checks the lines. The second test disposes the helpers while samples are still queued and checks
 * that the form outlives them.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using MelbeFen.GarvoZo;
using Xunit;

namespace MRPlayer2.Tests
{
    // 005's G-sensor chart and dashboard hand what they are sent to DrivingInfo.dll from their
    // worker threads; its stand-in prints each call, read here from this process's standard output
    public class GarvoZoTests
    {
        [DllImport("libc")]
        static extern int open(string path, int flags, int mode);
        [DllImport("libc")]
        static extern int dup(int fd);
        [DllImport("libc")]
        static extern int dup2(int fd, int to);
        [DllImport("libc")]
        static extern int close(int fd);

        [Fact]
        public void ChartAndDashboardDrawTheSamplesSentToThem()
        {
            string log = Path.GetTempFileName(), text = "";
            var form = new Form();
            var gsensor = new DvrGSensor(form);
            var dashboard = new DvrDashboard(form);
            // dup keeps a copy of the real standard output so it can be put back; dup2 then makes
            // descriptor 1 the log file.
            int saved = dup(1), fd = open(log, 0x241, 420); // O_WRONLY | O_CREAT | O_TRUNC, 0644
            dup2(fd, 1);
            try
            {
                gsensor.Start();
                dashboard.Start();
                gsensor.SendGData(new GSensorData(0.12, -0.05, 0.98, 1704067200));
                dashboard.SendDshData(new DashboardData(24.93915, 121.267527, 10, 50, 180, 3));
                // Polls up to 100 times, 100 ms apart (about 10 s), stopping once both the
                // G-sensor line and the dashboard line have appeared.
                for (int i = 0; i < 100 && !(text.Contains("G-sensor sample") && text.Contains("dashboard lat")); i++)
                {
                    Thread.Sleep(100);
                    text = File.ReadAllText(log);
                }
                gsensor.Stop();
            }
            finally
            {
                // Standard output is restored in finally, so a failed step does not leave this
                // process writing into the log.
                dup2(saved, 1);
                close(saved);
                close(fd);
            }
            // The log is read once more because the loop does not wait for the cleared line, so
            // that line may be written after the loop's last read.
            text = File.ReadAllText(log);
            File.Delete(log);
            form.Dispose();
            Assert.Contains("G-sensor sample 1: X 0.12 Y -0.05 Z 0.98 at 1704067200", text);
            Assert.Contains("dashboard lat 24.939150 lng 121.267527 alt 10.0 speed 50.0", text);
            Assert.Contains("heading 180 fix 3", text);
            Assert.Contains("G-sensor cleared (1 samples)", text);
        }

        [Fact]
        public void DisposedHelpersLeaveTheFormOpenAndNoLongerDrawOnIt()
        {
            var form = new Form();
            form.Show();
            var gsensor = new DvrGSensor(form);
            var dashboard = new DvrDashboard(form);
            var download = new DvrVideoDownload(form, null, null, Path.GetTempPath());
            gsensor.Start();
            dashboard.Start();
            gsensor.SendGData(new GSensorData(0.12, -0.05, 0.98, 1704067200));
            dashboard.SendDshData(new DashboardData(24.93915, 121.267527, 10, 50, 180, 3));
            gsensor.Dispose();
            dashboard.Dispose();
            download.Dispose();
            // A second Dispose of the same helper must not throw.
            download.Dispose();
            Assert.True(form.Visible);
            form.Width += 10;   // the resize and the repaint reach no deleted window
            form.Refresh();
            Thread.Sleep(1300); // the workers' first turn: the queued samples are gone
            form.Dispose();
        }
    }
}
