/*
 * Appends timestamped lines to one fixed log file under the common application data folder. Write
 * calls New before every append, so the folder and an empty file are created on demand and need no
 * setup. Each call opens and closes the file again.
 */
using System;
using System.IO;

namespace ZenvaDor.Library
{
    public static class Log
    {
        internal static string _logFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyvoTro ADConnector\\logs\\install_log.txt";

        public static void New()
        {
            if (!File.Exists(_logFile))
            {
                FileInfo fi = new FileInfo(_logFile);

                //Is directory Exist?
                if (!Directory.Exists(fi.DirectoryName))
                {
                    //create it
                    Directory.CreateDirectory(fi.DirectoryName);
                }

                using (File.Create(_logFile)) { }
            }
        }

        public static void Write(string message)
        {
            New();
            // Each line is the local time, a colon and the message.
            string wholeLog = GenerateDateTimeString(DateTime.Now, false) + ": " + message;

            using (StreamWriter wr = File.AppendText(_logFile))
            {
                wr.WriteLine(wholeLog);
            }
        }

        /// <summary>
        /// With log set to true, gives a compact form suited to names, year-month-day_hhmmss. With
        /// false, the only form Write uses, gives year/month/day hh:mm:ss, with every part after
        /// the year padded to two digits.
        /// </summary>
        private static string GenerateDateTimeString(DateTime dt, bool log)
        {
            string result = string.Empty;
            try
            {
                int yr = dt.Year;
                string mth = FormatDateTime(dt.Month);
                string day = FormatDateTime(dt.Day);
                string hr = FormatDateTime(dt.Hour);
                string min = FormatDateTime(dt.Minute);
                string sec = FormatDateTime(dt.Second);

                if (log)
                {
                    result = $"{yr}-{mth}-{day}_{hr}{min}{sec}";
                }
                else
                {
                    result = $"{yr}/{mth}/{day} {hr}:{min}:{sec}";
                }
            }
            catch (Exception ex)
            {
                Write(ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// Appends 0 if item is only one number.
        /// </summary>
        /// <param name="item">DateTime values like year, month, day, hour, minute, second which can only be 1 number.</param>
        /// <returns>If item is 1 number, return with appended 0.</returns>
        private static string FormatDateTime(int item)
        {
            // Only single digits are padded: 7 becomes 07, while 12 stays 12.
            string result = item.ToString();
            try
            {
                if (result.Length == 1)
                {
                    result = "0" + result;
                }
            }
            catch (Exception ex)
            {
                Write(ex.ToString());
            }
            return result;
        }
    }
}
