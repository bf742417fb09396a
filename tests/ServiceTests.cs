/*
 * In-process tests of the collector's service class, its installer and its FTP helper. Config
 * values land in static fields of Service1, so each test resets the statics it asserts on before
 * loading or starting. Load points the config path at a temp file and calls the loader, and the
 * results are read straight from those statics.
 */
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using FTP_Weather;
using Xunit;

namespace metrolink_data_collector.Tests
{
    public class ServiceTests
    {
        static void Load(string config)
        {
            // The config path is static, so it must be set before the loader runs.
            Service1.Config_file_location = Path.GetTempFileName();
            File.WriteAllText(Service1.Config_file_location, config);
            // Reset before loading because the tests compare the exact tag count.
            Service1.data_tag_pos_len = 0;
            new Service1().Load_cal_data_from_file();
        }

        [Fact]
        public void Config_file_sets_tags_period_lines_per_file_and_ftp()
        {
            Load(Run.Config(8081, 10, "logs/", 2121));

            Assert.Equal("logs/", Service1.loacl_data_log_path);
            // The test expects the host and port from the config to become an http URL with
            // script.php?q=refresh appended.
            Assert.Equal("http://127.0.0.1:8081/script.php?q=refresh", Service1.meteo_link_url);
            Assert.Equal(100, Service1.data_read_period_from_meteo_link_in_ms);
            Assert.Equal(10, Service1.data_log_max_number_of_sentence_per_file);
            Assert.Equal(3, Service1.data_tag_pos_len);
            // Tags are kept from index 1, matching the pos1 to pos3 numbering in the config keys.
            Assert.Equal(new[] { "port_1", "port_2", "port_3" }, Service1.data_tag_pos.Skip(1).Take(3));
            Assert.Equal(new[] { 6, 9, 4 }, Service1.data_tag_pos1_data_length.Skip(1).Take(3));
            Assert.True(Service1.ftp_upload_enable);
            Assert.Equal("ftp://127.0.0.1:2121/", Service1.ftp_url);
            Assert.Equal("meteo", Service1.ftp_un);
            Assert.Equal("meteo", Service1.ftp_pw);
            Assert.Equal("2121", Service1.ftp_port);
        }

        [Fact]
        public void Config_mistakes_give_the_defaults_and_end_the_tags()
        {
            // Set to true first so the false assertion proves that "yes" clears it.
            Service1.ftp_upload_enable = true;
            Load("data_read_period_from_meteo_link_in_ms = soon\ndata_log_max_number_of_sentence_per_file = 10\n" +
                 "data_tag_pos1 = port_1\ndata_tag_pos1_data_length = 6\ndata_tag_pos3 = port_3\ndata_tag_pos3_data_length = 4\n" +
                 "ftp_upload_enable = yes\n");

            // "soon" is not a number, so the default of 500 ms is expected.
            Assert.Equal(500, Service1.data_read_period_from_meteo_link_in_ms);
            Assert.Equal(100, Service1.data_log_max_number_of_sentence_per_file);
            // pos2 is missing, so the tags end after pos1 and pos3 is ignored, giving a count of
            // 1.
            Assert.Equal(1, Service1.data_tag_pos_len);
            Assert.False(Service1.ftp_upload_enable);
        }

        /// <summary>
        /// Subclassing exposes the protected OnStop so the test can end the loop.
        /// </summary>
        class Stoppable : Service1
        {
            public void Stop_loop() { OnStop(); }
        }

        /// <summary>The config names a station that is not served, so each poll fails.</summary>
        [Fact]
        public void OnStart_returns_with_the_loop_polling_and_OnStop_ends_the_loop()
        {
            // The config goes in the test assembly's base directory, where the service is expected
            // to read it.
            string config = System.AppDomain.CurrentDomain.BaseDirectory + "config.txt";
            File.WriteAllText(config, Run.Config(Run.FreePort(), 3, "", 0));
            var service = new Stoppable();
            // Runs the start path on a background thread so the Join can detect whether it returns
            // within 5 s.
            var start = new Thread(service.ondegug) { IsBackground = true };
            Service1.restart_count = 0;
            start.Start();
            bool returned = start.Join(5000);
            // A rising restart_count shows that the polling loop runs and its polls fail.
            bool polled = Run.WaitFor(() => Service1.restart_count > 0, 5);
            service.Stop_loop();
            int count = Service1.restart_count;
            // After stopping, 2.5 s pass; an unchanged count then shows the loop no longer polls.
            Thread.Sleep(2500);
            File.Delete(config);

            Assert.True(returned);
            Assert.True(polled);
            Assert.Equal(count, Service1.restart_count);
        }

        [Fact]
        public void Installer_holds_the_process_and_the_service()
        {
            var installers = new ProjectInstaller().Installers;

            Assert.Equal(ServiceAccount.LocalService, installers.OfType<ServiceProcessInstaller>().Single().Account);
            var service = installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("MeteoLlink_data_collector_Service", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }

        [Fact]
        public void FTP_file_upload_stores_the_file_under_the_exact_url()
        {
            // The local name follows the timestamp_index pattern, but it is uploaded as
            // station_a.txt to show that the URL, not the local name, sets the remote name.
            string root = Run.NewFolder(), local = Run.NewFolder() + "2016371459_1.txt";
            File.WriteAllText(local, "0,2016/3/7 14:5:9,,port_1,$WIMWV,045,R,5.2,M,A\n");
            int port = Run.FreePort();
            var ftp = Run.StartFtp(root, port);
            var ftp_class = new FTP_Class();
            try
            {
                // The server is killed right after this call, so the upload must finish before the
                // call returns.
                ftp_class.FTP_file_upload("ftp://127.0.0.1:" + port + "/station_a.txt", "meteo", "meteo", local);
            }
            finally { Run.End(ftp); }

            // ftp_error_file serves as the failure message if the upload reports an error.
            Assert.False(ftp_class.ftp_error, ftp_class.ftp_error_file);
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(root + "station_a.txt"));
        }
    }
}
