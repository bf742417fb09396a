/*
 * Helpers that stand up what the collector talks to and inspect what it leaves behind. Config
 * writes a config.txt text of key = value lines, ServePage answers every HTTP request with a fixed
 * page, StartFtp launches a Python FTP server, and StartCollector copies and launches the exe
 * under mono. LogFile, FindProcess and WaitFor let tests poll the file system and /proc until a
 * condition holds or a time limit passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using metrolink_data_collector;

namespace metrolink_data_collector.Tests
{
    /// <summary>
    /// Starts what the collector talks to: a page like the station's, the FTP server, and the built exe itself.
    /// </summary>
    static class Run
    {
        /// <summary>
        /// The page mimics the station: each sentence sits on its own line inside nmea_out,
        /// prefixed by its tag and a colon.
        /// </summary>
        public const string Page = "<html><body><nmea_out>\nport_1: $WIMWV,045,R,5.2,M,A*38\nport_2: $WIXDR,C,21.4,C,AIRTEMP,P,1.0132,B,BARO*0C\n</nmea_out></body></html>";

        public static string Config(int page_port, int lines_per_file, string data_folder, int ftp_port)
        {
            return "Data_file_location = " + data_folder + "\n" +
                   "Meteo_link_IP_or_domain = 127.0.0.1:" + page_port + "\n" +
                   "data_read_period_from_meteo_link_in_ms = 100\n" +
                   "data_log_max_number_of_sentence_per_file = " + lines_per_file + "\n" +
                   "data_tag_pos1 = port_1\ndata_tag_pos1_data_length = 6\n" +
                   "data_tag_pos2 = port_2\ndata_tag_pos2_data_length = 9\n" +
                   "data_tag_pos3 = port_3\ndata_tag_pos3_data_length = 4\n" +
                   "ftp_upload_enable = " + (ftp_port > 0 ? "1" : "0") + "\n" +
                   "ftp_url = ftp://127.0.0.1:" + ftp_port + "/\nftp_un = meteo\nftp_pw = meteo\nftp_port = " + ftp_port + "\n";
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused port, which is read back and then released for
            // the caller to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string NewFolder()
        {
            // The trailing slash lets callers append file names by plain concatenation, as in
            // folder + "config.txt".
            string folder = Path.Combine(Path.GetTempPath(), "meteo_" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static HttpListener ServePage(int port)
        {
            var listener = new HttpListener();
            // The prefix covers every path on this port, so the page is served whatever path and
            // query the collector requests.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            byte[] body = Encoding.ASCII.GetBytes(Page);
            // The background thread answers requests one at a time until the listener is disposed;
            // GetContext then throws, the catch ends the loop, and the thread exits.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        public static Process StartFtp(string root, int port)
        {
            // The pyftpdlib flags bind to loopback on the port, allow writes (-w), serve root
            // (-d), and accept the same meteo user and password as Config.
            var ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + port + " -w -d " + root + " -u meteo -P meteo") { UseShellExecute = false, RedirectStandardError = true });
            // Reading stderr asynchronously keeps the server's log output from filling the pipe
            // and blocking it.
            ftp.BeginErrorReadLine();
            // Waits up to 10 s until a TCP connect succeeds so callers don't race the server's
            // startup; the result is not checked.
            WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch { return false; } }, 10);
            return ftp;
        }

        /// <summary>Copies the built exe and a config.txt into folder and starts it there with mono.</summary>
        public static Process StartCollector(string folder, string config)
        {
            // File.Copy fails if the exe is already there, so each call needs a new folder.
            File.Copy(typeof(Service1).Assembly.Location, folder + "metrolink_data_collector.exe");
            File.WriteAllText(folder + "config.txt", config);
            // The working directory is the folder, so a config with an empty data folder puts the
            // logs beside the exe.
            return Process.Start(new ProcessStartInfo("mono", folder + "metrolink_data_collector.exe") { WorkingDirectory = folder, UseShellExecute = false });
        }

        /// <summary>The log file that the collector made n-th, or null.</summary>
        public static string LogFile(string folder, int n)
        {
            // For n = 1 the pattern is *_1.txt, matching a name such as 2016371459_1.txt.
            return Directory.GetFiles(folder, "*_" + n + ".txt").FirstOrDefault();
        }

        /// <summary>The id of a process whose command line names the exe, or 0.</summary>
        public static int FindProcess(string exe, int except)
        {
            // Each numeric /proc entry is a process; reading its cmdline can fail if it has just
            // exited, so errors are skipped.
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int id;
                if (!int.TryParse(Path.GetFileName(dir), out id) || id == except) continue;
                try { if (File.ReadAllText(dir + "/cmdline").Contains(exe)) return id; } catch { }
            }
            return 0;
        }

        public static void End(Process process)
        {
            // Errors are swallowed so finally blocks can call this on processes that have already
            // ended.
            try { if (!process.HasExited) process.Kill(); } catch { }
        }

        public static bool WaitFor(Func<bool> done, int seconds)
        {
            // Checks every 100 ms until the deadline, then once more so a condition met right at
            // the end still counts; 20 seconds allows about 200 checks.
            for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(100))
            {
                if (done()) return true;
            }
            return done();
        }
    }
}
