/*
 * Builds crash or info reports and posts them over HTTPS as a form-encoded body. doSendReport can
 * queue Send on the thread pool. Send appends log lines from Log.LineMarker onward, trimmed to 64
 * KB by TrimText, fills in a subject and a device id, percent-escapes the body and posts it.
 * Network failures are logged instead of thrown. logAppendFile reads a file from a given offset
 * into a report body, using the same trimming.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using amazon.lib;

namespace ralveto
{
    public class ExceptionSubmit
    {
        #region reserved chars for url
        //  % -> %25
        //  & -> %26
        //  ? -> %3F
        //  + -> %2B
        private static readonly char[] reserverChars = { '%', '&', '?', '+' };
        /// <summary>
        /// Matched to reserverChars by index. GetMaskedString picks the replacement at the same
        /// index as the character found.
        /// </summary>
        private static readonly string[] reserverStr = { "%25", "%26", "%3F", "%2B" };

        // Helper function to trim error log
        public static void TrimText(StringBuilder fullLog, StringBuilder body, int maxLogSize, int header_size = 1024)
        {
            // An over-long log keeps its first header_size characters, a marker line, a blank line
            // and its last maxLogSize - header_size characters. With 100000 characters, a maximum
            // of 65536 and a header of 1024, the tail starts at 35488. The result is slightly
            // longer than maxLogSize because of the marker.
            if (fullLog.Length > maxLogSize)
            {
                // Few lines from the begining:
                body.Append(fullLog.ToString(0, header_size));
                body.AppendLine(".........");
                body.AppendLine();
                // and several lines from the end
                int startPos = fullLog.Length - (maxLogSize - header_size);
                body.Append(fullLog.ToString(startPos, fullLog.Length - startPos));
            }
            else
            {
                body.Append(fullLog);
            }
        }

        /// <summary>
        /// Opens the file with ReadWrite sharing so it can be read while another writer has it
        /// open. It returns startPos plus the length of the text read, so the caller can pass that
        /// back on the next call. On any failure it logs a warning and returns 0.
        /// </summary>
        public static int logAppendFile(string path, int startPos, StringBuilder body, int maxLogSize)
        {
            try
            {
                // Open the stream and read it back.
                using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    StreamReader sr = new StreamReader(fs);

                    body.AppendLine("\nEditor log:\n");
                    if (startPos > 0)
                        body.AppendLine("......");

                    // The position is set before the reader has read anything, so ReadToEnd starts
                    // at startPos.
                    fs.Position = startPos;

                    StringBuilder full = new StringBuilder(sr.ReadToEnd());

                    TrimText(full, body, maxLogSize);

                    return startPos + full.Length;
                }
            }
            catch (Exception e)
            {
                Log.Write("WARN : logAppendFile : [{0}]", e.Message);
            }
            return 0;
        }
        #endregion

        #region methods - submit

        #region helper methods
        /// <summary>
        /// Replaces only the four characters listed above. For example, "a+b%" becomes "a%2Bb%25".
        /// The index moves past each inserted escape, so the '%' of "%25" is not escaped again.
        /// </summary>
        private static string GetMaskedString(string str)
        {
            int index = 0;

            if (String.IsNullOrEmpty(str))
                return str;

            while (-1 != (index = str.IndexOfAny(reserverChars, index)))
            {
                char chr = str[index];
                int i = Array.IndexOf(reserverChars, chr);
                str = str.Remove(index, 1);
                str = str.Insert(index, reserverStr[i]);
                index += reserverStr[i].Length;
            }

            return str;
        }

        /// <summary>
        /// Has the shape of a certificate-validation callback. It accepts a certificate only when
        /// there are no SSL policy errors.
        /// </summary>
        public static bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        #endregion

        #region Static exception submit

        public static void doSendReport(string productName, StringBuilder error_sb, bool isInfo, bool async = true)
        {
            // A subject is built here only when isInfo is true. Otherwise it stays null, and Send
            // makes its default subject.
            var report_subject = isInfo ? MakeSubjectString(productName, isInfo) : null;
            WaitCallback work = (object _state) => {
                // The builder is read when the work runs, not when it is queued, so with async on,
                // later changes to error_sb are included. Logs are always attached.
                ExceptionSubmit.Send(report_subject, error_sb.ToString(), productName, null, null, true);
            };

            if (async)
                ThreadPool.QueueUserWorkItem(work);
            else
                work(null);
        }

        public static string MakeSubjectString(string product, bool isInfo = false)
        {
            // Product "X" with isInfo true gives "v4 X error report from " plus the user name. If
            // reading the user name fails, the subject ends at "from ".
            string subject = string.Format("v4 {0} {1} report from ", product, isInfo ? "error" : "bug");
            try { subject += Environment.UserName; } catch (Exception) { }
            return subject;
        }

        public static void Send(string subject, string body, string product = null, string version = null, string deviceId = null, bool attachLogs = false)
        {
            string prefix = "auto.";
            string apiVer = "v4";

            if (attachLogs)
            {
                StringBuilder log = new StringBuilder();
                int maxLogSize = 1024 * 64;
                StringBuilder full_log = new StringBuilder();
                // Only log lines from the marker onward are attached.
                amazon.lib.Log.FullLog(full_log, amazon.lib.Log.LineMarker);
                log.Append("\nLog : \n");
                TrimText(full_log, log, maxLogSize);
                body += log.ToString();
            }
            if (String.IsNullOrEmpty(subject))
            {
                subject = MakeSubjectString(product);
            }
            // A device id that is null or shorter than 4 characters is replaced by the one in the
            // global config, or by "unknown" if reading the config throws.
            if (deviceId == null || deviceId.Length < 4)
            {
                try
                {
                    deviceId = Utils.GlobalConfig.DeviceId; // get only existing for purposes of just crash submitting
                }
                catch 
                {
                    deviceId = "unknown";
                }
            }
            
            Action bugReportSend = () =>
            {
                var s = string.Format("https://api.{0}evvirel.com/{1}/stats/session/crash",
                    prefix,
                    apiVer);
                // Only the body goes through GetMaskedString. The subject and the device id are
                // inserted as they are.
                var data = string.Format(
                    "subject={0}&dump={1}&device_id={2}",
                    subject, GetMaskedString(body), deviceId);

                try
                {
                    WebRequest request = WebRequest.Create(s);
                    request.Method = "POST";
                    // The timeout is in milliseconds, so this gives 10 seconds.
                    request.Timeout = 10000; // 10 sec
                    request.ContentType = "application/x-www-form-urlencoded";
                    Byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(data);
                    request.ContentLength = byteArray.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(byteArray, 0, byteArray.Length);
                    }

                    // Reads the whole response body, 256 characters at a time, before the response
                    // is disposed.
                    using (WebResponse response = request.GetResponse())
                    {

                        Stream stream = response.GetResponseStream();
                        StreamReader readStream = new StreamReader(stream, System.Text.Encoding.UTF8);
                        Char[] read = new Char[256];
                        int count = readStream.Read(read, 0, 256);
                        string result = string.Empty;
                        while (count > 0)
                        {
                            string add_str = new string(read, 0, count);
                            result += add_str;
                            count = readStream.Read(read, 0, 256);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, so a failed request never throws out
                    // of Send.
                    amazon.lib.Log.Write(ex.Message);
                }
            };

            // With async fixed at false, the post runs on the calling thread. Moving it off that
            // thread is left to doSendReport.
            bool async = false;
            if (async)
            {
                Thread crash_send_thread = new Thread(new ThreadStart(() =>
                {
                    bugReportSend();
                }));
                crash_send_thread.IsBackground = true;
                crash_send_thread.Start();
            }
            else
                bugReportSend();
        }

        #endregion

        #endregion
    }
}
