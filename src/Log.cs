using System;

namespace SpamBasher
{
    /// <summary>
    /// A deleted spam mail, logged in the data file.
    /// </summary>
    public class Log
    {
        public DateTime LogDate;
        public string LogSender = "";
        public string LogSubject = "";

        public void insert()
        {
            if (LogDate == DateTime.MinValue)
            {
                LogDate = DateTime.Now;
            }
            DataFile.insert("Log", LogDate, LogSender, LogSubject);
        }
    }
}
