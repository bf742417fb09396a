/*
 * Uploads a local file to an FTP server with FtpWebRequest and reports the outcome through public
 * fields instead of exceptions or return values. FTP_file_upload sends to the exact URL given and
 * first reads the file as text, then re-encodes it as UTF-8. FTP_file_upload2 appends the file's
 * bare name to a directory URL and sends the raw file bytes in binary mode. Both clear ftp_error
 * on success. On any exception they set ftp_error and ftp_done and store the message in
 * ftp_error_file, which the caller reads and empties after each call.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Diagnostics;

namespace FTP_Weather
{
    class FTP_Class
    {
        /// <summary>
        /// True after the last upload call threw and false after one that completed; it starts
        /// false.
        /// </summary>
        public bool ftp_error = false;
        /// <summary>
        /// Only the catch blocks below set this, and nothing in this class sets it back to false.
        /// </summary>
        public bool ftp_done = false;
        /// <summary>
        /// Holds the message of the last exception caught by either upload method; the class never
        /// clears it, so the caller resets it after reading.
        /// </summary>
        public string ftp_error_file = "";
        public bool ftp_done_file = false;
        public void FTP_file_upload(String Full_FTP_server_URL, string un, string pw, string file_local_path)
        {
           
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(Full_FTP_server_URL);
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.Credentials = new NetworkCredential(un ,pw );
                byte[] fileContents;
                using (StreamReader sourceStream = new StreamReader(file_local_path))
                {
                    fileContents = Encoding.UTF8.GetBytes(sourceStream.ReadToEnd());
                }
                // The length of the re-encoded bytes, not the file size on disk, is announced to
                // the server before the request stream is opened.
                request.ContentLength = fileContents.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(fileContents, 0, fileContents.Length);
                }
                // GetResponse completes the transfer, so an error the server reports after the
                // data arrives is thrown here and handled by the catch below.
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse()) { }
                ftp_error = false;
            }
            catch (Exception ex)
            {
                ftp_done = true;
                ftp_error = true;
                ftp_error_file = ex.Message;
            }

            
        }


        public void  FTP_file_upload2 (string Full_FTP_server_URL, string un, string pw, string file_local_path)
        {
           
            try
            {
                // Takes the text after the last '\' or '/', so the server gets the bare file name.
                Full_FTP_server_URL = Full_FTP_server_URL + get_file_name_from_parth(file_local_path);  
                               
                 FtpWebRequest request = (FtpWebRequest)WebRequest.Create(Full_FTP_server_URL);
            
                request.Credentials = new NetworkCredential(un ,pw );
                // KeepAlive leaves the control connection open for later requests, and UseBinary
                // sends the bytes unchanged rather than as ASCII text.
                request.KeepAlive = true;
                request.UseBinary = true;
                request.Method = WebRequestMethods.Ftp.UploadFile;

                // A missing or locked file throws here, and the catch below records it as a failed
                // upload.
                using (FileStream fs = File.OpenRead(file_local_path))
                {
                    byte[] buffer = new byte[fs.Length];
                    // One Read call is assumed to fill the whole buffer. The server's response
                    // is read, so an error it reports after the data counts as a failure.
                    fs.Read(buffer, 0, buffer.Length);
                    fs.Close();
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(buffer, 0, buffer.Length);
                    }
                }
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse()) { }
                ftp_error = false;

            }
            catch (Exception ex)
            {
                ftp_done = true;
                ftp_error = true;
                ftp_error_file = ex.Message;
            }

            
        }

        /// <summary>
        /// Debug.Print produces output only in builds where DEBUG is defined.
        /// </summary>
        public void debug_out(String output_str)
        {
            Debug.Print(output_str);
        }

        /// <summary>
        /// Splits on both separator kinds and keeps the last piece, so "C:\logs/a_1.txt" gives
        /// "a_1.txt". A path that ends in a separator gives "".
        /// </summary>
        String get_file_name_from_parth(String input_path)
        {
             String[] temp1 = input_path.Split('\\', '/');
             String out1 = temp1[temp1.Length -1];

             return out1;
        }
        
        /// <summary>
        /// Sizes the buffer from the file length and requests that many bytes in a single Read
        /// call.
        /// </summary>
        public byte[] ReadAllBytes(string fileName)
        {
            byte[] buffer = null;
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                buffer = new byte[fs.Length];
                fs.Read(buffer, 0, (int)fs.Length);
            }
            return buffer;
        }
    }



}
