/*
 * Reads one POP3 account in a dialog and marks or deletes spam. The reading runs on a worker
 * thread so the form stays responsive. MailActionProgress_Load starts listMessages on readThread.
 * That method logs in, takes the message count from STAT, walks the LIST reply, fetches each
 * header and runs the account's enabled checks. Every change to a control or to the caller's list
 * goes through invokeOnUIThread. With deleteSpam set, spam is deleted on the server and no rows
 * are shown; otherwise each message becomes a list row, with spam rows checked. Cancel or closing
 * the form aborts the worker while actionActive is set.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;

namespace SpamBasher
{
	/// <summary>
	/// Progress dialog for reading and filtering the messages of a mail account.
	/// </summary>
	public class MailActionProgress : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// InitializeComponent never creates this list. Only the four-argument constructor sets it,
		/// to a list owned by the caller, which then receives the message rows.
		/// </summary>
		private System.Windows.Forms.ListView listViewMessages;
		private System.Windows.Forms.ProgressBar progressBarMailAction;
		/// <summary>
		/// The account being read. It supplies the login, the server name shown on load and the
		/// flags that choose which spam checks run.
		/// </summary>
		private MailAccount mailAccount;
		private System.Threading.Thread readThread;
		private System.Windows.Forms.Label labelEmailsCount;
		private System.Windows.Forms.Label labelEmailsProgress;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label labelSpamCount;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		/// <summary>
		/// Set for the whole of listMessages up to just after QUIT. stopMessageThread aborts the
		/// worker only while it is true.
		/// </summary>
		private bool actionActive;
		private System.Windows.Forms.Label labelServer;
        /// <summary>
        /// When true, spam is deleted on the server and no rows are added. The checks also run even
        /// if the account does not ask for spam indication.
        /// </summary>
        private bool deleteSpam = false;
        /// <summary>
        /// Closes the dialog when reading ends, whatever the program settings say.
        /// </summary>
        private bool autoClose = false;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

        /// <summary>
        /// Sets neither the account nor the list, and MailActionProgress_Load and listMessages both
        /// need them.
        /// </summary>
        public MailActionProgress()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

        /// <summary>
        /// Only stores what listMessages needs; no work starts until the form loads.
        /// </summary>
        public MailActionProgress(System.Windows.Forms.ListView _listView, MailAccount _mailAccount, bool _deleteSpam, bool _autoClose)
        {
            InitializeComponent();
            this.listViewMessages = _listView;
            this.mailAccount = _mailAccount;
            this.deleteSpam = _deleteSpam;
            this.autoClose = _autoClose;
        }


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MailActionProgress));
            this.progressBarMailAction = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.labelEmailsCount = new System.Windows.Forms.Label();
            this.labelEmailsProgress = new System.Windows.Forms.Label();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.labelSpamCount = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.buttonOK = new System.Windows.Forms.Button();
            this.labelServer = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBarMailAction
            // 
            this.progressBarMailAction.Location = new System.Drawing.Point(8, 32);
            this.progressBarMailAction.Name = "progressBarMailAction";
            this.progressBarMailAction.Size = new System.Drawing.Size(416, 23);
            this.progressBarMailAction.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(8, 64);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 16);
            this.label1.TabIndex = 1;
            this.label1.Text = "Antal e-mails:";
            // 
            // labelEmailsCount
            // 
            this.labelEmailsCount.Location = new System.Drawing.Point(112, 64);
            this.labelEmailsCount.Name = "labelEmailsCount";
            this.labelEmailsCount.Size = new System.Drawing.Size(100, 16);
            this.labelEmailsCount.TabIndex = 2;
            this.labelEmailsCount.Text = "0";
            this.labelEmailsCount.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelEmailsProgress
            // 
            this.labelEmailsProgress.Location = new System.Drawing.Point(224, 16);
            this.labelEmailsProgress.Name = "labelEmailsProgress";
            this.labelEmailsProgress.Size = new System.Drawing.Size(200, 16);
            this.labelEmailsProgress.TabIndex = 3;
            this.labelEmailsProgress.Text = "0/0";
            this.labelEmailsProgress.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(352, 104);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.TabIndex = 4;
            this.buttonCancel.Text = "Afbryd";
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // labelSpamCount
            // 
            this.labelSpamCount.Location = new System.Drawing.Point(112, 80);
            this.labelSpamCount.Name = "labelSpamCount";
            this.labelSpamCount.Size = new System.Drawing.Size(100, 16);
            this.labelSpamCount.TabIndex = 6;
            this.labelSpamCount.Text = "0";
            this.labelSpamCount.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(8, 80);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(104, 16);
            this.label3.TabIndex = 5;
            this.label3.Text = "Antal spam e-mails:";
            // 
            // buttonOK
            // 
            this.buttonOK.Enabled = false;
            this.buttonOK.Location = new System.Drawing.Point(264, 104);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.TabIndex = 7;
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // labelServer
            // 
            this.labelServer.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelServer.Location = new System.Drawing.Point(8, 8);
            this.labelServer.Name = "labelServer";
            this.labelServer.Size = new System.Drawing.Size(208, 16);
            this.labelServer.TabIndex = 8;
            this.labelServer.Text = "label2";
            // 
            // MailActionProgress
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(440, 136);
            this.Controls.Add(this.labelServer);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.labelSpamCount);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.labelEmailsProgress);
            this.Controls.Add(this.labelEmailsCount);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.progressBarMailAction);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MailActionProgress";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "SpamBasher";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.MailActionProgress_Closing);
            this.Load += new System.EventHandler(this.MailActionProgress_Load);
            this.VisibleChanged += new System.EventHandler(this.MailActionProgress_VisibleChanged);
            this.Activated += new System.EventHandler(this.MailActionProgress_Activated);
            this.ResumeLayout(false);

        }
		#endregion

        private void MailActionProgress_Activated(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Runs on readThread. For each LIST line in order it fetches the header and builds a
        /// MailMessage. It then applies the whitelist, empty subject, Bayesian and external checks,
        /// each only if the account enables it and no earlier check has already found spam. Counts
        /// and progress go to the UI after every message; at the end it sends QUIT and enables OK.
        /// </summary>
        public void listMessages() 
		{
            string theReply; string theReplyLine; int i, j, k, l, spamcount, idx;
            string emailscount;
            bool isSpam;
            BaysianFilter filterSpam;
            ProgramSettings programsettings = new ProgramSettings();
            programsettings.loadSettings();

            actionActive = true;
            l = 0;
            spamcount = 0;
            MailMessage mailMessage = new MailMessage();
            filterSpam = new BaysianFilter("");
            // Removes rows from an earlier run before new rows arrive.
            invokeOnUIThread(delegate { listViewMessages.Items.Clear(); });
			// Connect to the mailserver and check if there are any new emails.
			POP3client pop3Client = new POP3client();
            pop3Client.connect(mailAccount.server);
			pop3Client.USER(mailAccount.username);
			pop3Client.PASS(mailAccount.password);
			// Get e-mail count.
			theReply = pop3Client.STAT();
			if (theReply != null)
			{
				// For a reply "+OK 3 1200" this keeps the text after the first space, "3 1200".
				// The next line cuts it at the next space, leaving "3".
				emailscount = theReply.Substring((theReply.IndexOf(" ")+1), (theReply.Length - theReply.IndexOf(" ")-1));
				emailscount = emailscount.Substring(0, emailscount.IndexOf(" "));
				invokeOnUIThread(delegate
				{
					labelEmailsCount.Text = emailscount;
					// The maximum equals the message count, so one PerformStep per message fills
					// the bar.
					progressBarMailAction.Maximum = System.Convert.ToInt32(emailscount);
					progressBarMailAction.Minimum = 0;
					progressBarMailAction.Step = 1;
				});

				// Read the headers of all mails.
				theReply = pop3Client.LIST();
				// The LIST reply is cut at each "\n", and every piece keeps its terminator. j is
				// the start of the next piece.
				j = 0; k = theReply.Length;
                while (j < k)
                {
                    i = theReply.IndexOf("\n", j);
                    theReplyLine = theReply.Substring(j, i + 1 - j);
                    j = i + 1;
                    // Skips the "+OK" status line, the "." terminator and blank lines. The rest
                    // look like "2 512\r\n", which gives message number 2.
                    if (theReplyLine.Substring(0, 1) != "+" && theReplyLine.Substring(0, 1) != "." && theReplyLine.Substring(0, 1) != "\r")
                    {
                        l++;
                        // Invoke waits for the delegate, so l is read while it still holds this
                        // message's count.
                        invokeOnUIThread(delegate { labelEmailsProgress.Text = l.ToString() + "/" + emailscount; });
                        idx = System.Convert.ToInt32(theReplyLine.Substring(0, theReplyLine.IndexOf(" ")));
                        mailMessage = new MailMessage();
                        mailMessage.setMailMessageString(pop3Client.RETRHeader(idx));
                        mailMessage.msgNo = idx;
                        mailMessage.accountId = this.mailAccount.accountId;

                        System.Windows.Forms.ListViewItem item = new System.Windows.Forms.ListViewItem();
                        item.Text = "";
                        item.Tag = mailMessage;
                        // Starts as a non-spam row; the spam branch switches it to image 0 and
                        // checks it.
                        item.ImageIndex = 2;

                        isSpam = false;
                        // With neither spam indication nor deletion requested, no check runs and
                        // every message stays unmarked.
                        if (mailAccount.UseListWithSpamIndication || deleteSpam)
                        {
                            if ((!isSpam) && mailAccount.UseWhiteList)
                            {
                                Whitelist whitelist = new Whitelist();
                                // With the whitelist on, any sender not found in it counts as
                                // spam.
                                if (!whitelist.find(mailMessage.from.Trim()))
                                {
                                    isSpam = true;
                                }
                            }
                            if ((!isSpam) && mailAccount.UseEmptySubjectBlock)
                            {
                                if (mailMessage.subject.Trim() == "")
                                { isSpam = true; }
                            }
                            if ((!isSpam) && mailAccount.UseBaysianFilter)
                            {
                                filterSpam = new BaysianFilter(mailMessage.subject);
                                if (filterSpam.isSpam())
                                {
                                    isSpam = true;
                                }
                            }
                            // The external check makes one web request per message, and it is
                            // reached only if the earlier checks passed.
                            if ((!isSpam) && mailAccount.UseExternalFilter)
                            {
                                if (mailMessage.spamCheck())
                                {
                                    isSpam = true;
                                }
                            }

                            if (isSpam)
                            {
                                item.ImageIndex = 0;
                                item.Checked = true;
                                spamcount++;
                            }

                            // The log entry is written before DELE. Under POP3 the deletion takes
                            // effect when the session ends with QUIT.
                            if (isSpam && deleteSpam)
                            {
                                if (programsettings.useLogDeletedEmails)
                                {
                                    Log log = new Log();
                                    log.LogDate = System.DateTime.Now;
                                    log.LogSender = mailMessage.from;
                                    log.LogSubject = mailMessage.subject;
                                    log.insert();
                                }
                                pop3Client.DELE(idx);
                            }
                        }
                        // Invoke blocks until this runs, so item and mailMessage still belong to
                        // this message.
                        invokeOnUIThread(delegate
                        {
                            if (!deleteSpam)
                            {
                           	    // Add returns the item, so the columns follow in order: empty
                           	    // text, sender, subject, a blank, then the rating or a blank.
                           	    listViewMessages.Items.Add(item).SubItems.Add(mailMessage.from);
		                        item.SubItems.Add(mailMessage.subject);
                            	item.SubItems.Add("");
                            	if (mailAccount.UseBaysianFilter)
                            	{
                            		item.SubItems.Add(new BaysianFilter(mailMessage.subject).spamRating().ToString());
                            	}
                            	else
                            	{
                            		item.SubItems.Add("");
								}
							}
                            progressBarMailAction.PerformStep();
                            labelSpamCount.Text = spamcount.ToString();
                        });
                    }
                }

			}
			pop3Client.QUIT();
            // Cleared before the last UI update. Close raises Closing, and stopMessageThread then
            // finds no active action and does not abort this thread.
            actionActive = false;
            invokeOnUIThread(delegate
            {
                if (!deleteSpam && programsettings.useAutoCloseMailProgress)
                {
                    this.Close();
                }
                if (deleteSpam && programsettings.useAutoCloseSpamMailProgress)
                {
                    this.Close();
                }
                if (autoClose)
                {
                    this.Close();
                }
                buttonOK.Enabled = true;
                buttonCancel.Enabled = false;
            });
        }

        // The dialog's controls and the list belong to the window's thread: listMessages runs on its own thread and changes them there.
        private void invokeOnUIThread(MethodInvoker _action)
        {
            // Invoke blocks the worker until the UI thread has run the action. Calls already on
            // the UI thread run directly.
            if (this.InvokeRequired)
            {
                this.Invoke(_action);
            }
            else
            {
                _action();
            }
        }

        private void MailActionProgress_VisibleChanged(object sender, System.EventArgs e)
        {

        }

        /// <summary>
        /// The worker starts only once the form loads, so the dialog must be shown for any reading
        /// to happen.
        /// </summary>
        private void MailActionProgress_Load(object sender, System.EventArgs e)
        {
            labelServer.Text = mailAccount.server;
			readThread = new System.Threading.Thread(new System.Threading.ThreadStart(listMessages));
			readThread.Start();
        }

        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
            stopMessageThread();
            // Close also raises Closing, which calls stopMessageThread again.
            this.Close();
        }

        private void MailActionProgress_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            stopMessageThread();
        }

        private void stopMessageThread()
        {
            // Only while listMessages is running. The list is cleared so that partly read results
            // are not left behind.
            if (actionActive)
            {
                readThread.Abort();
                listViewMessages.Items.Clear();
            }
        }

        private void buttonOK_Click(object sender, System.EventArgs e)
        {
            // OK is enabled only after reading has finished.
            this.Close();
        }
    }
}
