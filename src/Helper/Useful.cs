/*
 * Helpers shared by the service, in three groups. The first writes per-database text files under
 * Root.GetPath for logs and for data carried between runs. The second decides non-working days
 * from weekends, a fixed list of national holidays and holidays stored in the database. The third
 * formats dates for Firebird query strings. Every per-database file name uses database+1, so
 * database 0 writes log1.txt. The Read methods return a file's contents and delete it, so each
 * entry is handed out once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValnoLin.Model;

namespace ValnoLin.Helper
{
    class Useful
    {
        /// <summary>
        /// Built once, stamped with the year current at type initialization. IsNonWorkingDay
        /// compares only month and day, so the stamped year never matters.
        /// </summary>
        public static List<DateTime> holidays = new List<DateTime> { 
            new DateTime(DateTime.Now.Year, 01, 01), //Confraternization
            new DateTime(DateTime.Now.Year, 4, 21), //Tiradentes
            new DateTime(DateTime.Now.Year, 05, 01), //Worker day
            new DateTime(DateTime.Now.Year, 09, 07), //Independence day
            new DateTime(DateTime.Now.Year, 10, 12), //Our Lady of Aparecida's day
            new DateTime(DateTime.Now.Year, 11, 02), //All souls' day
            new DateTime(DateTime.Now.Year, 11, 15), //Proclamation of the Republic day

            new DateTime(DateTime.Now.Year, 12, 25), //Christmas day
        };
        public static void WriteStatusOsLog(string message, int database)
        {
            database += 1;
            string path = Root.GetPath("log-statusos" + database + ".txt");
            // Opened in append mode, which creates the file when absent and keeps earlier lines
            // otherwise.
            using (StreamWriter sw = new StreamWriter(path, true))
            {
                sw.WriteLine(DateTime.Now.ToString() + " - " + message);
                sw.Close();
            }
        }
        public static void WriteScheduleLog(string message, int database)
        {
            database += 1;
            string path = Root.GetPath("log-schedule" + database + ".txt");
            using (StreamWriter sw = new StreamWriter(path, true))
            {
                sw.WriteLine(DateTime.Now.ToString() + " - " + message);
                sw.Close();
            }
        }
        public static void WriteLog(string message, int database)
        {
            database += 1;
            string path = Root.GetPath("log" + database + ".txt");
            using (StreamWriter sw = new StreamWriter(path, true))
            {
                sw.WriteLine(DateTime.Now.ToString() + " - " + message);
                sw.Close();
            }
        }
        public static void WriteGeneralLog(string message, int database)
        {
            database += 1;
            string path = Root.GetPath("log-general" + database + ".txt");
            using (StreamWriter sw = new StreamWriter(path, true))
            {
                sw.WriteLine(DateTime.Now.ToString() + " - " + message);
                sw.Close();
            }
        }
        public static void WriteResponseError(string message, int database)
        {
            database += 1;
            string path = Root.GetPath("response-error" + database + ".txt");
            // Deleting first leaves the file holding only the most recent response error.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            using (StreamWriter sw = new StreamWriter(path, true))
            {
                sw.WriteLine(message);
                sw.Close();
            }
        }
        public static void WriteSqlError(string message, int database)
        {
            database += 1;
            string path = Root.GetPath("sqlerror" + database + ".txt");
            using (StreamWriter sw = new StreamWriter(path, true))
            {
                sw.WriteLine(message);
                sw.Close();
            }
        }

        /// <summary>
        /// Keeps a list of client codes sent today. The first line is the date, and a file carrying
        /// any other date is deleted before the new code is written.
        /// </summary>
        public static void WriteClientCodeSuccessfully(string clientCode, int database)
        {
            database += 1;
            string path = Root.GetPath("clientcode" + database + ".txt");
            if (File.Exists(path))
            {
                string oldDate = File.ReadLines(path).FirstOrDefault();

                if (oldDate != DateTime.Now.Date.ToShortDateString())
                {
                    File.Delete(path);
                }
            }

            // True when the file is new or was just deleted. In that case the date header goes in
            // before the first code.
            var append = !File.Exists(path);

            using (StreamWriter sw = new StreamWriter(path, true))
            {
                if (append)
                {
                    sw.WriteLine(DateTime.Now.Date.ToShortDateString());
                }

                sw.WriteLine(clientCode);
                sw.Close();
            }
        }

        /// <summary>
        /// Returns every line, including the date header written by WriteClientCodeSuccessfully,
        /// then deletes the file. The next call returns an empty list.
        /// </summary>
        public static List<string> ReadClientCodeSuccessfully(int database)
        {
            database += 1;
            var result = new List<string>();
            string path = Root.GetPath("clientcode" + database + ".txt");
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    result.Add(line);
                }
                File.Delete(path);
                return result;
            }
            else
            {
                return new List<string>();
            }
        }

        public static List<string> ReadSqlError(int database)
        {
            database += 1;
            var result = new List<string>();
            string path = Root.GetPath("sqlerror" + database + ".txt");
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    result.Add(line);
                }
                File.Delete(path);
                return result;
            }
            else
            {
                return new List<string>();
            }
        }
        /// <summary>
        /// Shared by all databases. Each call replaces the file's contents, and Write adds no line
        /// break.
        /// </summary>
        public static void WriteDateTicketHoliday(string message)
        {
            string path = Root.GetPath("dates.txt");
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            using (StreamWriter sw = new StreamWriter(path, true))
            {
                sw.Write(message);
                sw.Close();
            }
        }
        /// <summary>
        /// Only the last line survives the loop. The file is deleted after reading, and when it is
        /// absent the result is an empty string.
        /// </summary>
        public static string ReadDateTicketHoliday()
        {
            var result = "";
            string path = Root.GetPath("dates.txt");
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    result = line;
                }
                File.Delete(path);
                return result;
            }
            else
            {
                return "";
            }
        }

        public static bool IsNonWorkingDay(DateTime date, List<Holiday> holidaysDatabase)
        {
            // Weekends are checked first, so a Saturday is non-working whatever the holiday lists
            // contain.
            if (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday)
            {
                return true;
            }
            foreach (DateTime holiday in holidays)
            {
                if (date.Month == holiday.Month && date.Day == holiday.Day)
                {
                    return true;
                }
            }
            foreach (Holiday holiday in holidaysDatabase)
            {
                // Unlike the fixed list, database holidays must match the full date, year
                // included.
                if (date.Date == holiday.ToDatetime().Date)
                {
                    return true;
                }
            }
            return false;
        }

        public static string GetFormatDateFirebird(DateTime date)
        {
            // Month comes first; for example, 5 March becomes 03/05 followed by the year.
            return string.Format("{0:MM/dd/yyyy}", date);
        }
        public static string GetFormatDateBirthdayFirebird(DateTime date)
        {
            // The year is dropped so birthdays can match in any year; 12 March gives 03-12.
            return string.Format("{0:MM-dd}", date);
        }

        public static string ConvertDateTimeToFirebird(DateTime date)
        {
            // HH is the 24-hour clock, so 3 pm is written as 15.
            return String.Format("{0:MM/dd/yyyy HH:mm:ss}", date);
        }
    }
}
