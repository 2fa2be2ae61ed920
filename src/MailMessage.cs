/*
 * Holds one message's header text along with the sender and subject taken from it. It can also ask
 * a remote web service whether the sender is a spammer. setMailMessageString resets both fields
 * and fills them from the first From and Subject lines. spamCheck builds its query from those
 * fields, so it must come after the header is set.
 */
using System;
using System.Net;
using System.IO;

namespace SpamBasher
{
	public class MailMessage
	{
		/// <summary>
		/// The message number on the POP3 server, as given by LIST.
		/// </summary>
		public int msgNo;
		public long accountId;
		public string mailMessageString;
        public string from;
        public string subject;
		public MailMessage()
		{
		}
        /// <summary>
        /// For "From: Ann &lt;a@h&gt;\r\n", from first holds "From: Ann &lt;a@h&gt;". The last
        /// "&lt;" is at index 10, so Substring(11, 15-10-2) gives "a@h". Without angle brackets,
        /// "From: a@h" has more than 7 characters and drops the six-character prefix. A line of 7
        /// or fewer characters keeps it.
        /// </summary>
        public void setMailMessageString(string _msg)
        {
            this.mailMessageString = _msg; this.from = ""; this.subject = "";
            int idxstart = mailMessageString.IndexOf("From: ");
            if (idxstart == -1)
            {
                idxstart = mailMessageString.IndexOf("From:\t");
            }
            if (idxstart != -1)
            {
                int idxend = mailMessageString.IndexOf("\r\n", idxstart);
                this.from = mailMessageString.Substring(idxstart, idxend-idxstart);
                int nameidx = from.LastIndexOf("<");
                if (nameidx == -1)
                {
                    if (from.Length > 7)
                    {
                        from = from.Substring(6, from.Length - 6);
                    }
                }
                else
                {
                    from = from.Substring((nameidx+1), from.Length - nameidx - 2);
                }
            }
            // Both spellings are 9 characters long, so skipping 9 works for either. "Subject:
            // Hi\r\n" gives "Hi".
            idxstart = mailMessageString.IndexOf("Subject: ");
            if (idxstart == -1)
            {
                idxstart = mailMessageString.IndexOf("subject: ");
            }

            if (idxstart > -1)
            {
                int idxend = mailMessageString.IndexOf("\r\n", idxstart);
                this.subject = mailMessageString.Substring(idxstart + 9, idxend - idxstart - 9);
            }
        }

        public String mailFrom()
        {
            return from;
        }

        /// <summary>
        /// Returns true only when the whole response body is exactly "SPAMMER". A WebException
        /// shows a message box and yields false. The request times out after 25 seconds.
        /// </summary>
        public bool spamCheck()
        {
            int timeout = 25;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://spamfilter.example/spambasher/spamfilter.asp?act=chkspammer&spammer=" + Uri.EscapeDataString(from) + "&subject=" + this.stripInvalidChars(this.subject));
            req.AllowAutoRedirect = true;
            req.MaximumAutomaticRedirections = 3;
            req.UserAgent = "Norbury SpamBasher";
            req.KeepAlive = true;
            req.Timeout = timeout * 1000;
            HttpWebResponse res = null;
            string reply = "";
            try
            {
                res = (HttpWebResponse)req.GetResponse();
                // Read all answers.
                StreamReader reader = new StreamReader(res.GetResponseStream());
                reply = reader.ReadToEnd();
                reader.Close();
            }
            catch (WebException e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
            }
            if (reply == "SPAMMER")
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Removes quotes, angle brackets, question marks and ampersands, and turns spaces into
        /// %20. The entities go before "&amp;" so no "lt;" is left behind. "a &amp; b?" becomes
        /// "a%20%20b".
        /// </summary>
        private string stripInvalidChars(string _in)
        {
            _in = _in.Replace("\"", "");
            _in = _in.Replace(">", "");
            _in = _in.Replace("<", "");
            _in = _in.Replace("&lt;", "");
            _in = _in.Replace("&gt;", "");
            _in = _in.Replace(" ", "%20");
            _in = _in.Replace("?", "");
            _in = _in.Replace("&", "");
            return _in;
        }

	}
}
