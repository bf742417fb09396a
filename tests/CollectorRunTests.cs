/*
 * End-to-end tests that copy the built collector into a fresh temp folder, run it under mono
 * against a local page and, when needed, a local FTP server, then judge it only by the files it
 * writes and uploads. Each test takes its own folders and free ports, so runs don't share logs or
 * sockets. Waits are bounded by seconds, and every started process is killed in a finally block so
 * a failed assertion leaves nothing running.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace metrolink_data_collector.Tests
{
    /// <summary>The built exe, started with mono as a user starts it.</summary>
    public class CollectorRunTests
    {
        [Fact]
        public void Polls_the_page_and_logs_each_sentence_into_rotating_files()
        {
            string folder = Run.NewFolder();
            int port = Run.FreePort();
            using (Run.ServePage(port))
            {
                var collector = Run.StartCollector(folder, Run.Config(port, 3, "", 0));
                try
                {
                    // A file ending in _2.txt only appears once the first file is full, so file 1
                    // is complete when this wait succeeds.
                    Assert.True(Run.WaitFor(() => Run.LogFile(folder, 2) != null, 20));
                }
                finally { Run.End(collector); }
            }

            string[] lines = File.ReadAllLines(Run.LogFile(folder, 1));
            // After the first line, the first comma field counts up 0, 1, 2, 3.
            Assert.Equal(new[] { "0", "1", "2", "3" }, lines.Skip(1).Select(line => line.Split(',')[0]));
            foreach (string line in lines)
            {
                // The expected text holds both served sentences without their * checksums, each
                // after its tag, and an empty field before port_1.
                Assert.Contains(",,port_1,$WIMWV,045,R,5.2,M,A,port_2,$WIXDR,C,21.4,C,AIRTEMP,P,1.0132,B,BARO,port_3,", line);
                // port_3 is not on the page but its configured length of 4 still yields four empty
                // fields, so the columns stay aligned.
                Assert.EndsWith(",port_3,,,,", line);
            }
        }

        [Fact]
        public void Uploads_each_finished_file_under_its_bare_name()
        {
            // data is the configured log folder, so files land there and not in the working
            // folder.
            string folder = Run.NewFolder(), data = Run.NewFolder(), root = Run.NewFolder();
            int port = Run.FreePort(), ftp_port = Run.FreePort();
            var ftp = Run.StartFtp(root, ftp_port);
            using (Run.ServePage(port))
            {
                var collector = Run.StartCollector(folder, Run.Config(port, 3, data, ftp_port));
                try
                {
                    Assert.True(Run.WaitFor(() => Run.LogFile(data, 2) != null, 20));
                    // root ends in a slash, so the remote path is root plus the file name with no
                    // subfolder.
                    string local = Run.LogFile(data, 1), remote = root + Path.GetFileName(local);
                    Assert.True(Run.WaitFor(() => File.Exists(remote) && File.ReadAllBytes(remote).SequenceEqual(File.ReadAllBytes(local)), 10));
                }
                finally { Run.End(collector); Run.End(ftp); }
            }
        }

        [Fact]
        public void A_failed_upload_is_tried_again_after_the_next_polls()
        {
            string folder = Run.NewFolder(), root = Run.NewFolder();
            int port = Run.FreePort(), ftp_port = Run.FreePort();
            Process ftp = null;
            using (Run.ServePage(port))
            {
                // With 40 sentences per file and a 100 ms period, each file takes several seconds
                // to fill, which leaves time to see the retry before file 3 starts.
                var collector = Run.StartCollector(folder, Run.Config(port, 40, "", ftp_port));
                try
                {
                    Assert.True(Run.WaitFor(() => Run.LogFile(folder, 2) != null, 30));
                    // The FTP server starts only after file 1 is finished, so the first upload of
                    // it fails.
                    ftp = Run.StartFtp(root, ftp_port);
                    string remote = root + Path.GetFileName(Run.LogFile(folder, 1));
                    Assert.True(Run.WaitFor(() => File.Exists(remote), 10));
                    // The upload must land while file 2 is still being written, showing that the
                    // retry comes after later polls and not at the next file.
                    Assert.Null(Run.LogFile(folder, 3));
                }
                finally { Run.End(collector); if (ftp != null) Run.End(ftp); }
            }
        }

        [Fact]
        public void Starts_a_new_instance_after_eleven_failed_polls()
        {
            string folder = Run.NewFolder(), exe = folder + "metrolink_data_collector.exe";
            // Nothing listens on the fresh port, so every poll fails.
            var collector = Run.StartCollector(folder, Run.Config(Run.FreePort(), 3, "", 0));
            int next = 0;
            bool exited = collector.WaitForExit(40000);
            // The new instance is found by its exe path in a process command line, skipping the
            // old process id.
            bool restarted = exited && Run.WaitFor(() => (next = Run.FindProcess(exe, collector.Id)) != 0, 10);
            Run.End(collector);
            if (next != 0) Process.GetProcessById(next).Kill();

            Assert.True(restarted);
            // The old instance is expected to end with exit code 0 after starting its replacement.
            Assert.Equal(0, collector.ExitCode);
        }
    }
}
