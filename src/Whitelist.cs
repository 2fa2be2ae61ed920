using System;
using System.Data;

namespace SpamBasher
{
    /// <summary>
    /// The senders whose mail is never spam, kept in the data file.
    /// </summary>
    public class Whitelist
    {
        public bool find(string _sender)
        {
            foreach (DataRow row in DataFile.load().Tables["Whitelist"].Rows)
            {
                if (String.Compare((string)row["email"], _sender, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
