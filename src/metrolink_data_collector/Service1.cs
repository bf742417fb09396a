/*
 * Runs a Windows service that polls an HTTP endpoint on a fixed period, pulls one $…* sentence for
 * each configured tag out of the reply, and appends a timestamped line per poll to rotating local
 * text files. OnStart reads config.txt from the executable's folder into static settings, then
 * starts a worker thread whose loop waits, fetches, builds the line and writes it. When the
 * per-file line count passes its limit, a new file is started and the previous one is queued for
 * upload through FTP_Class. After more than ten failed fetches in a row, the process starts a new
 * copy of itself and exits. OnStop ends the loop and waits for the thread.
 */
using System.Net;

using System;
using System.Net.Sockets;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using FTP_Weather;
using System.Windows.Forms;
namespace metrolink_data_collector {
    public class Service1 : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Counts consecutive failed fetches. Each pass with a successful fetch resets it.
        /// </summary>
        public static int restart_count = 0;
        /// <summary>
        /// Load_cal_data_from_file sets this when reading the log path or endpoint host throws;
        /// OnStart checks it before starting the loop.
        /// </summary>
        bool exp_error = false;
        /// <summary>
        /// OnStop writes this from another thread, and volatile makes the worker loop see the
        /// change to false.
        /// </summary>
        volatile bool main_loop_run = false;
        Thread main_loop_thread = null;
        /// <summary>
        /// read_meteo_link_data sets this to report whether the last fetch threw.
        /// </summary>
        bool http_exp_error = false;
        String http_responce = "";
        String temp1 = "";
        String data_sentance = "";
        /// <summary>
        /// A single instance is reused, so its error fields carry over from one upload to the next.
        /// </summary>
        FTP_Class ins_FTP_Class = new FTP_Class();
        string ftp_upload_file_name = "";
        /// <summary>
        /// True while a finished log file waits for upload. A rotation sets it, and only an upload
        /// that reports no error clears it.
        /// </summary>
        bool ftp_upload_flgue = false;
        public static string loacl_path = "";
        public static string loacl_data_log_path = "";
        public static string Config_file_location  = "";
        /// <summary>
        /// Stays empty until the first file is created, which is why rotation checks for "" before
        /// queueing an upload.
        /// </summary>
        string current_local_log_file = "";
        
      
          ///////////  setings
       
        public static String meteo_link_url  = "";
        public static int data_read_period_from_meteo_link_in_ms = 1000;
        /// <summary>
        /// The counter starts at the default limit. With a limit of 100, the first poll takes it to
        /// 101 and starts a file at once, and since no file existed yet, no upload is queued.
        /// </summary>
        public static int data_log_max_number_of_sentence_per_file = 100;
        public static int data_log_max_number_of_sentence_per_file_count = 100;
       
        public static bool ftp_upload_enable = false;
        public static String ftp_url = "";
        public static String ftp_un = "";
        public static String ftp_pw = "";
        public static String ftp_port = "";
        /// <summary>
        /// Configuration fills these from index 1 up to 19, and index 0 is never used.
        /// data_tag_pos_len holds the highest index whose tag and length were both read.
        /// </summary>
        public static String[] data_tag_pos = new String [100];
        public static int[]  data_tag_pos1_data_length = new int [100];
        public static int    data_tag_pos_len = 0;
     

     

        #region "variables used in threading"

   
        private static object _look3 = new object();
        /// <summary>
        /// The counter is incremented before each name is built, so the first file of a run ends in
        /// "_1".
        /// </summary>
        public static int _thread_data_local_log_sequantial_file_name = 0;
        string Save_local_log_data_temp1 = "";
        int _thread_data_local_file_data_max_line_per_file_count = 0;
        int genarate_new_file_log_file_count = 0;

        #endregion

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public Service1()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }
		/// <summary>
		/// Runs OnStart directly with no arguments, so the same logic can run as a plain process;
		/// Program.Main calls it and then keeps the process alive.
		/// </summary>
		public void ondegug()
		{
		   OnStart(null);
		}

        /// <summary>
        /// Returns once the polling loop below runs on its own thread, so the Service Control
        /// Manager sees the start finish. OnStop ends the loop.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // BaseDirectory is the executable's folder and ends with a separator, so the file name
            // can be appended directly.
            loacl_path  = System.AppDomain.CurrentDomain.BaseDirectory;
            debug_out(loacl_path);
         //********** getting configuration file  *******************************
             Config_file_location  = loacl_path + "config.txt";
            debug_out(Config_file_location);

            exp_error = false;
            // Load_cal_data_from_file handles its own errors, so this catch only covers anything
            // else it throws.
            try
            {
                Load_cal_data_from_file();
            }
            catch
            {
                
            }
            // exp_error is set when the config file can't be read; the loop then doesn't start.
            if (exp_error == false)
            {
            //********** starting main loop  *******************************
                main_loop_run = true;
                // The loop reads and writes instance fields such as temp1 and data_sentance, which
                // only this thread uses once it is running.
                main_loop_thread = new Thread(() => {
                while(main_loop_run)   // main loop
                {
                    // The wait comes before the fetch, so the first request is sent one period
                    // after start.
                    waitt_delay_with_thread_release(data_read_period_from_meteo_link_in_ms);
                    http_exp_error = false;
                    // The reset above keeps a stale failure from being read if the fetch path
                    // changes; read_meteo_link_data sets the flag itself.
                    http_responce = read_meteo_link_data(meteo_link_url);

                    if (http_exp_error == false) 
                    {
                                //*******  extracting nmea data **************
                                try
                                {
                                    data_sentance = "";
                                    // Runs from 1 to data_tag_pos_len inclusive, matching the
                                    // indices the configuration loop fills.
                                    for (int i1 = 1; i1 < data_tag_pos_len+1; i1++)
                                    {
                                        try
                                        {
                                             temp1 = extract_nmea_out_ascii2(http_responce, data_tag_pos[i1].Trim());
                                        }catch
                                        {
                                            temp1 = "";
                                        }

                                        // When a tag yields nothing, length minus one commas keep
                                        // the columns aligned. With length 4, ",T1," + ",,,"
                                        // leaves four empty fields after the tag.
                                        if (temp1 == "")
                                        {
                                            temp1 = "";
                                            for (int i2 = 0; i2 < data_tag_pos1_data_length[i1] - 1; i2++)
                                            {
                                                temp1 = temp1 + ",";
                                            }

                                        }
                                           // Every tag adds ",TAG,value", so the built text starts
                                           // with a comma and the finished line reads
                                           // "timestamp,,T1,…".
                                           data_sentance = data_sentance + "," + data_tag_pos[i1].Trim() +"," + temp1 ;
                                    }
                                    data_sentance = read_date_time_stamp() + "," + data_sentance;
                                }
                                catch {};
                                //*********************************
                                try
                                {
                                    // The count goes up once per successful fetch. When it passes
                                    // the limit, the current file becomes the upload target and a
                                    // new file is created with this line, not yet numbered, as its
                                    // first line.
                                    data_log_max_number_of_sentence_per_file_count = data_log_max_number_of_sentence_per_file_count + 1;
                                    if (data_log_max_number_of_sentence_per_file_count > data_log_max_number_of_sentence_per_file)
                                    {
                                        data_log_max_number_of_sentence_per_file_count = 0;
                                       ////////////////
                                        ftp_upload_file_name = current_local_log_file;
                                        ftp_upload_flgue = (ftp_upload_file_name != "");
                                       ////////////// 
                                        genarate_new_file_log_file(data_sentance);
                                    }

                                    // Numbers lines from 0 after each rotation. With a limit of
                                    // 100, a file holds the header line plus lines numbered 0 to
                                    // 100.
                                    data_sentance = data_log_max_number_of_sentence_per_file_count.ToString() + "," + data_sentance ; 
                                    debug_out(data_sentance);
                                    Save_local_log_data(data_sentance);
                                } 
                                catch
                                {
                                    // After an error in rotation or writing, numbering restarts
                                    // from 0 in the current file.
                                    data_log_max_number_of_sentence_per_file_count = 0;
                                }


                                    //*******  FTP upload  **************
                                   
                                    if (ftp_upload_enable == true)
                                    {
                                        try {
                                             if (ftp_upload_flgue == true) 
                                             {
                                                ins_FTP_Class.FTP_file_upload2(ftp_url  , ftp_un, ftp_pw, ftp_upload_file_name);
                                                debug_out("FTP-upload done");
                                                debug_out(ins_FTP_Class.ftp_error_file );
                                                ins_FTP_Class.ftp_error_file = "";
                                                // Copies the upload's error flag. False ends retries
                                                // and true keeps the same file queued, but a later
                                                // rotation replaces the queued name, so a file that
                                                // still fails by then is not retried.
                                                ftp_upload_flgue = ins_FTP_Class.ftp_error;
                                            }
                                        }
                                        catch 
                                        {
                                            // A failed upload keeps the flag set, so it is retried
                                            // after the next successful poll. FTP_file_upload2
                                            // reports its own errors in ftp_error, which sets the
                                            // flag above; this branch runs if something else throws.
                                            ftp_upload_flgue = true;
                                        }
                                    }
                                    // Reset after any pass whose fetch succeeded, even if parsing,
                                    // logging or upload failed.
                                    restart_count = 0;
                                    //**************************************
                    }
                    else
                    {
                        debug_out("http_responce error");
                        // Each failed fetch adds an extra one-second pause. On the eleventh
                        // failure in a row the process launches its own executable again and
                        // exits.
                        restart_count++;
                        Thread.Sleep(1000);
                        if (restart_count > 10)
                        {
                            restart_count = 0;
                            System.Diagnostics.Process.Start(Application.ExecutablePath); // to start new instance of application
                            System.Environment.Exit(0); // to close current instance of application
                        }
                    }
                 }
                });
                main_loop_thread.Start();
            }
         }
        /// <summary>
        /// Supplies the first field of every log line.
        /// </summary>
        public string read_date_time_stamp()
        {
            // Month, day, minute and second have no zero padding, so 09:05:03 is written as
            // 09:5:3. Only the hour uses "HH". The clock is read once, so all parts are one instant.
            DateTime now = DateTime.Now;
            return now.Year.ToString() + "/" + now.Month.ToString() + "/" + now.Day.ToString() + " " + now.ToString("HH") + ":" + now.Minute.ToString() + ":" + now.Second.ToString();
        }
        /// <summary>
        /// Collects characters from just after a "nmea_out" marker up to a "/nmea_out" marker; a
        /// match moves the index past the marker's eight characters first.
        /// </summary>
        private string extract_nmea_out_ascii(string input)
        {
            string out1 = "";
              bool nmea_out_data_collect_flag = false;


            for (int i = 0; i < (input.Length - 8); i++)
            {
                if ("nmea_out" == input.Substring(i, 8)) 
                { 
                    nmea_out_data_collect_flag = true; i = i + 8;
                    debug_out("nmea_out tag found");
                }
                if ("/nmea_out" == input.Substring(i, 9)) { nmea_out_data_collect_flag = false; debug_out("/nmea_out tag found"); }
                if (nmea_out_data_collect_flag == true) { out1 = out1 + input.Substring(i, 1); }
                
            }
            debug_out(out1);

            return out1;
        }
     
        /// <summary>
        /// Compares six-character windows with tag_name, so only a tag of exactly six characters
        /// can match. After a match it jumps eight positions, collects from the next "$" through
        /// the first "*" and stops. The trailing "*" is then removed, so "$AB,1,2*3F" gives
        /// "$AB,1,2". Substring errors are logged and the scan continues at the next position.
        /// </summary>
        private string extract_nmea_out_ascii2(string input, string tag_name)
        {
            string out1 = "";
            bool nmea_out_data_collect_flag = false;
            bool dollar_one_data_found_flag = false;
          


            for (int i = 0; i < (input.Length - 6); i++)
            {
                try {
                    if (tag_name == input.Substring(i,6))
                    {
                        nmea_out_data_collect_flag = true;
                        i = i + 8;
                    }
                    if (nmea_out_data_collect_flag == true)
                    {
                        if ("$" == input.Substring(i, 1)) { dollar_one_data_found_flag = true; }
                    }
                    if (dollar_one_data_found_flag == true) 
                        { 
                        out1 = out1 + input.Substring(i, 1);
                        if ("*" == input.Substring(i, 1)) 
                        { 
                            nmea_out_data_collect_flag = false; 
                            dollar_one_data_found_flag = false; 
                            i = input.Length ; 
                            break;
                        }
                        
                    
                    } 
                }
                catch
                {
                    debug_out("data ext error");
                    
                }


                
            }
            if (out1.Length == 0)
            {
                return "";
            }
            else
            {
                try
                {
                    return out1.Substring(0, out1.Length - 1);
                }
                catch
                {
                    return "";
                }
            }
            
        }

        /// <summary>
        /// Sleeps in 10 ms steps. Integer division drops the remainder, so 1005 gives 100 steps
        /// (1000 ms) and any value under 10 gives no wait.
        /// </summary>
        void waitt_delay_with_thread_release(int delay_in)
        {
            delay_in = delay_in / 10;
            for (int i = 0; i < delay_in; i++)
            {
                System.Threading.Thread.Sleep(10);
            }
        }
        
       /// <summary>
       /// Returns the body decoded as ASCII with a newline in front of it. On any exception it
       /// returns "" and sets http_exp_error.
       /// </summary>
       string read_meteo_link_data(string request_url)
        {
           
            string out1 = "";
            try
            {

                HttpWebRequest request = WebRequest.Create(request_url.Trim()) as HttpWebRequest;
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                var encoding = ASCIIEncoding.ASCII;
                using (var reader = new System.IO.StreamReader(response.GetResponseStream(), encoding))
                {
                    var responseText = reader.ReadToEnd();
                   out1 =  out1 + Environment.NewLine + responseText;
                }
                http_exp_error = false; 
            }
            catch (Exception ex)
                {
                debug_out(ex.Message);
                http_exp_error = true; 
                };
            
            return out1;
       }
		/// <summary>
		/// Join waits for the current pass to finish, which can include a full wait period and a
		/// fetch.
		/// </summary>
		protected override void OnStop(){
			main_loop_run = false;
			if (main_loop_thread != null) { main_loop_thread.Join(); }
			}
         public void debug_out(string output_str)
        {
            System.Diagnostics.Debug.Print(output_str);
        }


        public  void Load_cal_data_from_file()
        {
            string temp1 = "";
            try 
            {
                 loacl_data_log_path = Get_Properties_from_cfg(Config_file_location, "Data_file_location");
                debug_out(loacl_data_log_path);
                meteo_link_url = Get_Properties_from_cfg(Config_file_location, "Meteo_link_IP_or_domain");
                meteo_link_url = "http://" + meteo_link_url + "/script.php?q=refresh";
                debug_out(meteo_link_url);
            }
            catch { exp_error = true; };

            // A missing or non-numeric value throws in Convert.ToInt32, and both settings then
            // fall back together to 500 ms and 100 lines.
            try
            {
                data_read_period_from_meteo_link_in_ms = Convert.ToInt32(Get_Properties_from_cfg(Config_file_location, "data_read_period_from_meteo_link_in_ms"));
                data_log_max_number_of_sentence_per_file = Convert.ToInt32(Get_Properties_from_cfg(Config_file_location, "data_log_max_number_of_sentence_per_file"));
            }
            catch 
            {
                data_read_period_from_meteo_link_in_ms = 500;
                data_log_max_number_of_sentence_per_file = 100;
            }

            
            // Reads data_tag_pos1 to data_tag_pos19 and stops at the first empty tag. If a length
            // fails to parse, the tag is still stored and reading continues. Such a tag can still
            // be used if a later tag succeeds, with length 0 and no padding commas.
            for (int i = 1; i < 20; i++)
            {
                try
                {
                    data_tag_pos[i] = Get_Properties_from_cfg(Config_file_location, "data_tag_pos" + i.ToString());
                    debug_out(data_tag_pos[i]);
                    if (data_tag_pos[i] == ""){break;}
                    data_tag_pos1_data_length[i] = Convert.ToInt32(Get_Properties_from_cfg(Config_file_location, "data_tag_pos" + i.ToString() + "_data_length")); 
                    debug_out(data_tag_pos1_data_length[i].ToString());
                    data_tag_pos_len = i;

                }
                catch (Exception err)
                {
                    debug_out("Error .." + i.ToString() + "  " + err.Message);
                }
                
            }
             
            //*********************************************************
            try 
            {
                // Only the exact value "1" enables uploads; anything else, including a missing
                // key, disables them.
                temp1 = Get_Properties_from_cfg(Config_file_location, "ftp_upload_enable");
                if (temp1 == "1") 
                  {
                      ftp_upload_enable = true;
                  }
                  else
                  {
                      ftp_upload_enable = false;
                  }
            }
            catch{}
            // Each FTP setting is read separately, so a failed read leaves the previous value of
            // that setting unchanged.
            try
            {
                ftp_url = Get_Properties_from_cfg(Config_file_location, "ftp_url");
            }
            catch { }
             try
            {
                ftp_un = Get_Properties_from_cfg(Config_file_location, "ftp_un");
            }
            catch { }
             try
            {
                ftp_pw = Get_Properties_from_cfg(Config_file_location, "ftp_pw");
            }
            catch { }
             try
            {
                ftp_port = Get_Properties_from_cfg(Config_file_location, "ftp_port");
            }
            catch { }
            //**********************************************************

        }


        /// <summary>
        /// Opens the file again on every call and returns the trimmed text between the first and
        /// second "=" of the first line whose key matches. A value that contains "=" is cut off
        /// there, and a missing key gives "".
        /// </summary>
        public string Get_Properties_from_cfg(string file_name, string propertie_name)
        {
            System.IO.StreamReader sr = new System.IO.StreamReader(file_name);
            String line = "";

            String[] temp1;
            while ((line = sr.ReadLine()) != null)
            {
                temp1 = line.Split('=');
                if (temp1[0].Trim() == propertie_name.Trim())
                {
                    sr.Close();
                    return temp1[1].Trim();
                }
            }
            sr.Close();
            return "";
        }


        public void Save_local_log_data(String dataline)  //log filw write
        {
           
            try
            {
                // A missing file, including the empty path before the first file exists, starts a
                // new file with this line as its first line instead of appending.
                if (System.IO.File.Exists(current_local_log_file) == false) { genarate_new_file_log_file(dataline); }
                else
                {
                    using (System.IO.StreamWriter sw = System.IO.File.AppendText(current_local_log_file))
                    {
                        sw.WriteLine(dataline);

                    }
                }
            }
            catch (Exception e)
            {
                debug_out(e.Message);

            }


        }

        /// <summary>
        /// Builds the path as data path + yyyyMMddHHmmss + "_" + sequence + ".txt". The configured
        /// path must end with a separator because it is joined directly.
        /// </summary>
        public String genarate_new_file_log_file(String file_header)
        {
            try
            {
                _thread_data_local_log_sequantial_file_name = _thread_data_local_log_sequantial_file_name + 1;
                // Date parts are zero padded, so different times never give the same digits. The
                // "_n" suffix tells files of the same second apart within one run.
                Save_local_log_data_temp1 = DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + "_" + _thread_data_local_log_sequantial_file_name.ToString();
                Save_local_log_data_temp1 = loacl_data_log_path + Save_local_log_data_temp1 + ".txt";
                // The path is stored before the file is created. If creation throws, the next
                // Save_local_log_data call finds the file missing and tries to create a new one.
                current_local_log_file = Save_local_log_data_temp1;
                using (System.IO.StreamWriter sw = System.IO.File.CreateText(current_local_log_file)) // log file name time attached
                {
                    sw.WriteLine(file_header);
                    sw.Close();
                }
              
                debug_out("New local file log  =  " + current_local_log_file);

                try
                {
                    if (System.IO.File.Exists(loacl_data_log_path) == true)
                    {

                        String[] logfilelinearray = new String[100000];
                        int arraycount = 0;
                        System.IO.StreamReader sr = new System.IO.StreamReader(loacl_data_log_path); // read count from file
                        String line = "";
                        while ((line = sr.ReadLine()) != null)
                        {
                            logfilelinearray[arraycount] = line;
                            arraycount++;

                        }

                        sr.Close();
                    }
                    else
                    {



                    }
                }
                catch
                {


                }
                return current_local_log_file;
            }
            catch (Exception e)
            {
                debug_out("error in creating new local file log");
                debug_out(e.Message);
               

            }
            return current_local_log_file;
           


        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion

      }
}
