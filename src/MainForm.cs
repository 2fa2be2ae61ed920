/*
 * Windows Forms main window that turns a server name typed by the user into a stored account and
 * hands it to a MailActionProgress dialog, either to list messages or to delete spam. It owns one
 * MailProxyServer, built with its status bar, started from a button and stopped when the window
 * closes.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace SpamBasher
{
	/// <summary>
	/// Main window: lists the messages of a mail account, deletes its spam and starts the POP3 proxy.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label labelServer;
		private System.Windows.Forms.TextBox textBoxServer;
		private System.Windows.Forms.Button buttonListMessages;
		private System.Windows.Forms.Button buttonDeleteSpam;
		private System.Windows.Forms.Button buttonStartProxy;
		private System.Windows.Forms.ListView listViewMessages;
		private System.Windows.Forms.ColumnHeader columnHeaderSpam;
		private System.Windows.Forms.ColumnHeader columnHeaderFrom;
		private System.Windows.Forms.ColumnHeader columnHeaderSubject;
		private System.Windows.Forms.ColumnHeader columnHeaderEmpty;
		private System.Windows.Forms.ColumnHeader columnHeaderRating;
		private System.Windows.Forms.StatusBar statusBar;
		private MailProxyServer mailProxyServer;

		public MainForm()
		{
			InitializeComponent();
			mailProxyServer = new MailProxyServer(statusBar, this);
		}

		/// <summary>
		/// Windows Forms needs its UI thread in a single-threaded COM apartment, which STAThread
		/// sets for Main.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.labelServer = new System.Windows.Forms.Label();
			this.textBoxServer = new System.Windows.Forms.TextBox();
			this.buttonListMessages = new System.Windows.Forms.Button();
			this.buttonDeleteSpam = new System.Windows.Forms.Button();
			this.buttonStartProxy = new System.Windows.Forms.Button();
			this.listViewMessages = new System.Windows.Forms.ListView();
			this.columnHeaderSpam = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderFrom = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderSubject = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderEmpty = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderRating = new System.Windows.Forms.ColumnHeader();
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.SuspendLayout();
			// 
			// labelServer
			// 
			this.labelServer.Location = new System.Drawing.Point(8, 12);
			this.labelServer.Name = "labelServer";
			this.labelServer.Size = new System.Drawing.Size(80, 16);
			this.labelServer.TabIndex = 0;
			this.labelServer.Text = "POP3 server:";
			// 
			// textBoxServer
			// 
			this.textBoxServer.Location = new System.Drawing.Point(88, 8);
			this.textBoxServer.Name = "textBoxServer";
			this.textBoxServer.Size = new System.Drawing.Size(160, 20);
			this.textBoxServer.TabIndex = 1;
			this.textBoxServer.Text = "";
			// 
			// buttonListMessages
			// 
			this.buttonListMessages.Location = new System.Drawing.Point(256, 8);
			this.buttonListMessages.Name = "buttonListMessages";
			this.buttonListMessages.Size = new System.Drawing.Size(88, 23);
			this.buttonListMessages.TabIndex = 2;
			this.buttonListMessages.Text = "Vis e-mails";
			this.buttonListMessages.Click += new System.EventHandler(this.buttonListMessages_Click);
			// 
			// buttonDeleteSpam
			// 
			this.buttonDeleteSpam.Location = new System.Drawing.Point(352, 8);
			this.buttonDeleteSpam.Name = "buttonDeleteSpam";
			this.buttonDeleteSpam.Size = new System.Drawing.Size(88, 23);
			this.buttonDeleteSpam.TabIndex = 3;
			this.buttonDeleteSpam.Text = "Slet spam";
			this.buttonDeleteSpam.Click += new System.EventHandler(this.buttonDeleteSpam_Click);
			// 
			// buttonStartProxy
			// 
			this.buttonStartProxy.Location = new System.Drawing.Point(448, 8);
			this.buttonStartProxy.Name = "buttonStartProxy";
			this.buttonStartProxy.Size = new System.Drawing.Size(88, 23);
			this.buttonStartProxy.TabIndex = 4;
			this.buttonStartProxy.Text = "Start proxy";
			this.buttonStartProxy.Click += new System.EventHandler(this.buttonStartProxy_Click);
			// 
			// listViewMessages
			// 
			this.listViewMessages.CheckBoxes = true;
			this.listViewMessages.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this.columnHeaderSpam,
				this.columnHeaderFrom,
				this.columnHeaderSubject,
				this.columnHeaderEmpty,
				this.columnHeaderRating});
			this.listViewMessages.Location = new System.Drawing.Point(8, 40);
			this.listViewMessages.Name = "listViewMessages";
			this.listViewMessages.Size = new System.Drawing.Size(528, 256);
			this.listViewMessages.TabIndex = 5;
			this.listViewMessages.View = System.Windows.Forms.View.Details;
			// 
			// columnHeaderSpam
			// 
			this.columnHeaderSpam.Text = "Spam";
			this.columnHeaderSpam.Width = 48;
			// 
			// columnHeaderFrom
			// 
			this.columnHeaderFrom.Text = "Afsender";
			this.columnHeaderFrom.Width = 160;
			// 
			// columnHeaderSubject
			// 
			this.columnHeaderSubject.Text = "Emne";
			this.columnHeaderSubject.Width = 200;
			// 
			// columnHeaderEmpty
			// 
			this.columnHeaderEmpty.Text = "";
			this.columnHeaderEmpty.Width = 20;
			// 
			// columnHeaderRating
			// 
			this.columnHeaderRating.Text = "Spamværdi";
			this.columnHeaderRating.Width = 80;
			// 
			// statusBar
			// 
			this.statusBar.Location = new System.Drawing.Point(0, 304);
			this.statusBar.Name = "statusBar";
			this.statusBar.Size = new System.Drawing.Size(544, 22);
			this.statusBar.TabIndex = 6;
			this.statusBar.Text = "Mail proxy server er ikke aktiveret.";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(544, 326);
			this.Controls.Add(this.statusBar);
			this.Controls.Add(this.listViewMessages);
			this.Controls.Add(this.buttonStartProxy);
			this.Controls.Add(this.buttonDeleteSpam);
			this.Controls.Add(this.buttonListMessages);
			this.Controls.Add(this.textBoxServer);
			this.Controls.Add(this.labelServer);
			this.Name = "MainForm";
			this.Text = "SpamBasher";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
			this.ResumeLayout(false);

		}
		#endregion

		private void showMailActionProgress(bool _deleteSpam)
		{
			MailAccount mailAccount = new MailAccount().findFromPOP3(textBoxServer.Text);
			// findFromPOP3 signals a missing account by leaving server empty, so the dialog is
			// only shown for a stored account.
			if (mailAccount.server == "")
			{
				MessageBox.Show("Der er ingen konto for POP3 serveren \"" + textBoxServer.Text + "\".", "SpamBasher");
				return;
			}
			MailActionProgress mailActionProgress = new MailActionProgress(listViewMessages, mailAccount, _deleteSpam, false);
			mailActionProgress.ShowDialog(this);
		}

		private void buttonListMessages_Click(object sender, System.EventArgs e)
		{
			showMailActionProgress(false);
		}

		private void buttonDeleteSpam_Click(object sender, System.EventArgs e)
		{
			showMailActionProgress(true);
		}

		private void buttonStartProxy_Click(object sender, System.EventArgs e)
		{
			mailProxyServer.startProxyServerThread();
			// The button is disabled only if isServerStarted already reports true right after the
			// start call; otherwise it stays clickable.
			buttonStartProxy.Enabled = !mailProxyServer.isServerStarted();
		}

		private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Stops the proxy thread before the window goes away.
			mailProxyServer.stopProxyServerThread();
		}
	}
}
