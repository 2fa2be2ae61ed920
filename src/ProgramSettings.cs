/*
 * Loads four boolean flags from the first row of the data file's Settings table into public
 * fields. Until loadSettings runs, the fields stay false, and it needs that row to exist.
 */
using System;
using System.Data;

namespace SpamBasher
{
    /// <summary>
    /// The program's settings, read from the data file.
    /// </summary>
    public class ProgramSettings
    {
        public bool useAccountAutoCreate;
        public bool useLogDeletedEmails;
        public bool useAutoCloseMailProgress;
        public bool useAutoCloseSpamMailProgress;

        public void loadSettings()
        {
            DataRow row = DataFile.load().Tables["Settings"].Rows[0];
            useAccountAutoCreate = (bool)row["useAccountAutoCreate"];
            useLogDeletedEmails = (bool)row["useLogDeletedEmails"];
            useAutoCloseMailProgress = (bool)row["useAutoCloseMailProgress"];
            useAutoCloseSpamMailProgress = (bool)row["useAutoCloseSpamMailProgress"];
        }
    }
}
