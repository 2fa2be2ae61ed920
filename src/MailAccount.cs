/*
 * Maps rows of the Accounts table to MailAccount objects and back. findFromPOP3 scans the rows and
 * copies the columns of a row whose server matches. insert appends a row through DataFile.insert
 * and reads the id back from it.
 */
using System;
using System.Data;

namespace SpamBasher
{
    /// <summary>
    /// A POP3 mail account and the spam filters that are switched on for it, kept in the data file.
    /// </summary>
    public class MailAccount
    {
        public long accountId;
        public string server = "";
        public string username = "";
        public string password = "";
        public bool UseWhiteList;
        public bool UseEmptySubjectBlock;
        public bool UseBaysianFilter;
        public bool UseExternalFilter;
        public bool UseListWithSpamIndication;

        /// <summary>
        /// Comparison is exact and case-sensitive. With no match the returned account keeps server
        /// "" and accountId 0, which callers test for. With several matches the fields come from
        /// the last one.
        /// </summary>
        public MailAccount findFromPOP3(string _server)
        {
            MailAccount mailAccount = new MailAccount();
            foreach (DataRow row in DataFile.load().Tables["Accounts"].Rows)
            {
                if ((string)row["server"] == _server)
                {
                    mailAccount.accountId = (long)row["accountId"];
                    mailAccount.server = (string)row["server"];
                    mailAccount.username = (string)row["username"];
                    mailAccount.password = (string)row["password"];
                    mailAccount.UseWhiteList = (bool)row["UseWhiteList"];
                    mailAccount.UseEmptySubjectBlock = (bool)row["UseEmptySubjectBlock"];
                    mailAccount.UseBaysianFilter = (bool)row["UseBaysianFilter"];
                    mailAccount.UseExternalFilter = (bool)row["UseExternalFilter"];
                    mailAccount.UseListWithSpamIndication = (bool)row["UseListWithSpamIndication"];
                }
            }
            return mailAccount;
        }

        public void insert()
        {
            // Values follow the table's column order, with null in the accountId slot; the id is
            // then read from the added row, so it holds whatever the table put in that column.
            DataRow row = DataFile.insert("Accounts", null, server, username, password, UseWhiteList, UseEmptySubjectBlock, UseBaysianFilter, UseExternalFilter, UseListWithSpamIndication);
            this.accountId = (long)row["accountId"];
        }
    }
}
