/*
 * Tests the filters, the data file, account and log storage, mail listing and the POP3 proxy end
 * to end. They run against the real data file and a maildir mailbox served by a local POP3 server
 * at 127.0.0.2. Reset rewrites the data tables and the mailbox at the start of each test, and
 * Mailbox reads back what is left on disk. MailClient speaks POP3 as a mail client would, either
 * to the proxy or straight to the server.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share one mailbox and one data file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpamBasher.Tests
{
    // Needs the local mail server and the spam-filter stand-in (mail/start), and http_proxy pointing at the stand-in.
    public class SpamBasherTests
    {
        const string Server = "127.0.0.2";
        const string Maildir = "/tmp/spambasher/mail/test/";
        /// <summary>
        /// Bob is whitelisted by Reset and "hello" leans clean in its Words rows; "viagra" in
        /// Spam's subject leans spam.
        /// </summary>
        const string Clean = "From: Bob <bob@example.org>\r\nSubject: Hello there\r\n\r\nclean body\r\n";
        const string Spam = "From: spammer@example.com\r\nSubject: Cheap viagra\r\n\r\nspam body\r\n";

        // Empties the data file but for its settings, adds the test data and puts the messages in the mailbox.
        static void Reset(bool _withAccount, params string[] _messages)
        {
            // Settings is not cleared, so its flags stay as the file holds them; the proxy test
            // needs accounts to be created automatically and the delete test needs deletions
            // logged.
            DataSet data = DataFile.load();
            foreach (string table in new[] { "Accounts", "Whitelist", "Words", "Log" })
            {
                data.Tables[table].Clear();
            }
            if (_withAccount)
            {
                // Columns follow MailAccount.insert: null accountId, server, user and password,
                // then UseWhiteList on, UseEmptySubjectBlock, UseBaysianFilter and
                // UseExternalFilter off, and UseListWithSpamIndication on.
                data.Tables["Accounts"].Rows.Add(null, Server, "test", "secret", true, false, false, false, true);
            }
            data.Tables["Whitelist"].Rows.Add("bob@example.org");
            // Rows are word, spamCount and cleanCount, so BaysianFilter rates viagra
            // (20+1)/(20+0+2) ≈ 0.955 and hello 1/22 ≈ 0.045.
            data.Tables["Words"].Rows.Add("viagra", 20, 0);
            data.Tables["Words"].Rows.Add("hello", 0, 20);
            DataFile.save(data);
            // Clears both new and cur, since a maildir server moves messages it has seen into cur,
            // so the mailbox holds only this test's messages.
            foreach (string file in Directory.GetFiles(Maildir + "new").Concat(Directory.GetFiles(Maildir + "cur")))
            {
                File.Delete(file);
            }
            for (int i = 0; i < _messages.Length; i++)
            {
                File.WriteAllText(Maildir + "new/" + i + ".test", _messages[i]);
            }
        }

        static string[] Mailbox()
        {
            // Order follows the directory listing, so callers compare only mailboxes holding one
            // message.
            return Directory.GetFiles(Maildir + "new").Concat(Directory.GetFiles(Maildir + "cur")).Select(File.ReadAllText).ToArray();
        }

        [Fact]
        public void ListMessagesShowsEachMessageAndChecksTheSpam()
        {
            Reset(true, Clean, Spam);
            ListView listView = new ListView();
            // As from the main window: the dialog lists on its own thread, which may touch no control directly.
            Control.CheckForIllegalCrossThreadCalls = true;
            // ShowDialog returns only once the dialog closes, and the list view is read after
            // that.
            new MailActionProgress(listView, new MailAccount().findFromPOP3(Server), false, true).ShowDialog();
            // Each row becomes "sender|subject|checked", sorted so that the server's message order
            // doesn't matter; a checked row marks spam.
            string[] items = listView.Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text + "|" + item.SubItems[2].Text + "|" + item.Checked).OrderBy(s => s).ToArray();
            Assert.Equal(new[] { "bob@example.org|Hello there|False", "spammer@example.com|Cheap viagra|True" }, items);
        }

        [Fact]
        public void DeleteSpamRemovesOnlyTheSpamFromTheServerAndLogsIt()
        {
            Reset(true, Clean, Spam);
            // Calls listMessages on the test thread with deleteSpam on, without showing the
            // dialog.
            new MailActionProgress(new ListView(), new MailAccount().findFromPOP3(Server), true, false).listMessages();
            Assert.Equal(new[] { Clean }, Mailbox());
            DataRow log = DataFile.load().Tables["Log"].Rows.Cast<DataRow>().Single();
            Assert.Equal("spammer@example.com", log["LogSender"]);
        }

        [Fact]
        public void ProxyCreatesTheAccountAndHidesAndDeletesTheSpam()
        {
            // No account is stored, so the first login must create it from the "user/server" given
            // in USER.
            Reset(false, Clean, Spam);
            MainForm mainForm = new MainForm();
            MailProxyServer proxy = StartProxy(mainForm);
            try
            {
                MailClient client = new MailClient();
                Assert.StartsWith("+OK", client.command("USER test/" + Server));
                Assert.StartsWith("+OK", client.command("PASS secret"));
                client.quit();
                DataSet data = DataFile.load();
                Assert.Equal(Server, data.Tables["Accounts"].Rows[0]["server"]);
                // Turns on UseWhiteList for the created row before the second session reads it.
                data.Tables["Accounts"].Rows[0]["UseWhiteList"] = true;
                DataFile.save(data);

                client = new MailClient();
                client.command("USER test/" + Server);
                client.command("PASS secret");
                string[] list = client.multiLineCommand("LIST");
                // Only the clean message is listed; the spam stays hidden from the mail client.
                Assert.Single(list);
                string[] message = client.multiLineCommand("RETR " + list[0].Split(' ')[0]);
                // RETR lines joined with CRLF, plus a final CRLF, rebuild the message file
                // exactly.
                Assert.Equal(Clean, string.Join("\r\n", message) + "\r\n");
                string[] uidl = client.multiLineCommand("UIDL");
                client.quit();
                // After QUIT the spam is also gone from the server's mailbox.
                Assert.Equal(new[] { Clean }, Mailbox());
                // Connects straight to the server, past the proxy: the unique id in field 1 of a
                // "n id" UIDL line must match what the proxy reported.
                client = new MailClient(Server);
                client.command("USER test");
                client.command("PASS secret");
                Assert.Equal(uidl[0].Split(' ')[1], client.multiLineCommand("UIDL")[0].Split(' ')[1]);
                client.quit();
            }
            finally
            {
                proxy.stopProxyServerThread();
                mainForm.Dispose();
            }
        }

        [Fact]
        public void ProxyStartsAgainAfterStopAndStopsWhenThePortIsTaken()
        {
            Reset(false);
            MainForm mainForm = new MainForm();
            MailProxyServer proxy = StartProxy(mainForm);
            // Each connect proves the proxy is listening; MailClient retries for about five
            // seconds while it comes up.
            new MailClient().quit();
            proxy.stopProxyServerThread();
            proxy.startProxyServerThread();
            new MailClient().quit();
            proxy.stopProxyServerThread();
            // Holds loopback port 110, so the next start cannot bind to it.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 110);
            taken.Start();
            try
            {
                proxy.startProxyServerThread();
                // Polls up to 50 times at 100 ms, about five seconds, for the proxy to report that
                // it has stopped.
                for (int i = 0; i < 50 && proxy.isServerStarted(); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.False(proxy.isServerStarted());
            }
            finally
            {
                taken.Stop();
                mainForm.Dispose();
            }
        }

        // A proxy as the main window has it, whose status bar belongs to the test's thread.
        static MailProxyServer StartProxy(MainForm _mainForm)
        {
            // Makes any control access from a thread other than the one that created the control
            // throw.
            Control.CheckForIllegalCrossThreadCalls = true;
            _mainForm.Show();
            // Finds the status bar by the Name set in InitializeComponent; this proxy is separate
            // from the one MainForm built for itself.
            MailProxyServer proxy = new MailProxyServer((StatusBar)_mainForm.Controls["statusBar"], _mainForm);
            proxy.startProxyServerThread();
            return proxy;
        }

        [Fact]
        public void WhitelistFindsOnlyListedSenders()
        {
            Reset(false);
            Assert.True(new Whitelist().find("bob@example.org"));
            Assert.False(new Whitelist().find("spammer@example.com"));
        }

        [Fact]
        public void BaysianFilterRatesSpamCleanAndUnknownWords()
        {
            Reset(false);
            // viagra gives 0.955 and the unknown "cheap" is skipped, so the rating is
            // 0.955/(0.955+0.045) ≈ 0.955, above the 0.9 threshold.
            Assert.True(new BaysianFilter("Cheap viagra").spamRating() > 0.9);
            Assert.True(new BaysianFilter("Cheap viagra").isSpam());
            Assert.True(new BaysianFilter("Hello there").spamRating() < 0.1);
            Assert.False(new BaysianFilter("Hello there").isSpam());
            // No word is in the table, so both products stay 1 and the rating is 1/(1+1) = 0.5.
            Assert.Equal(0.5, new BaysianFilter("unknown words").spamRating());
            Assert.False(new BaysianFilter("unknown words").isSpam());
        }

        [Fact]
        public void AccountIsFoundOnlyAfterInsert()
        {
            Reset(true);
            Assert.Equal("test", new MailAccount().findFromPOP3(Server).username);
            Assert.Equal("", new MailAccount().findFromPOP3("pop.example.org").server);
            MailAccount mailAccount = new MailAccount();
            mailAccount.server = "pop.example.org";
            mailAccount.username = "anna";
            mailAccount.UseBaysianFilter = true;
            mailAccount.insert();
            MailAccount found = new MailAccount().findFromPOP3("pop.example.org");
            Assert.Equal(mailAccount.accountId, found.accountId);
            // The inserted row gets an id different from that of the account Reset added.
            Assert.NotEqual(new MailAccount().findFromPOP3(Server).accountId, found.accountId);
            Assert.Equal("anna", found.username);
            Assert.True(found.UseBaysianFilter);
        }

        [Fact]
        public void LogRowKeepsItsDateOrGetsTheTimeOfInsert()
        {
            Reset(false);
            Log log = new Log();
            // A preset date is kept; the second log has none, so insert stamps DateTime.Now.
            log.LogDate = new DateTime(2026, 1, 2);
            log.insert();
            log = new Log();
            log.LogSender = "spammer@example.com";
            log.insert();
            DataRowCollection rows = DataFile.load().Tables["Log"].Rows;
            Assert.Equal(new DateTime(2026, 1, 2), rows[0]["LogDate"]);
            Assert.InRange((DateTime)rows[1]["LogDate"], DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal("spammer@example.com", rows[1]["LogSender"]);
        }

        [Fact]
        public void SpamCheckAsksTheSpamFilterService()
        {
            MailMessage mailMessage = new MailMessage();
            // setMailMessageString replaces the message, so one MailMessage is checked three
            // times; each verdict comes from the filter service reached through http_proxy.
            mailMessage.setMailMessageString("From: spammer@example.com\r\nSubject: Cheap viagra\r\n");
            Assert.True(mailMessage.spamCheck());
            mailMessage.setMailMessageString("From: bob@example.org\r\nSubject: Hello there\r\n");
            Assert.False(mailMessage.spamCheck());
            mailMessage.setMailMessageString("From: news+offers@example.com\r\nSubject: Weekly news\r\n");
            Assert.True(mailMessage.spamCheck());
        }
    }

    // A mail client's side of a POP3 session with the proxy on 127.0.0.1:110, or with a server.
    class MailClient
    {
        TcpClient tcpClient;
        StreamReader reader;
        StreamWriter writer;

        public MailClient(string _server = "127.0.0.1")
        {
            // The exception filter catches 50 failed connects, each followed by a 100 ms pause;
            // the 51st failure is thrown.
            for (int i = 0; tcpClient == null; i++)
            {
                try { tcpClient = new TcpClient(_server, 110); }
                catch (SocketException) when (i < 50) { Thread.Sleep(100); }
            }
            reader = new StreamReader(tcpClient.GetStream());
            // POP3 lines end in CRLF, and AutoFlush sends each command at once instead of leaving
            // it in the buffer.
            writer = new StreamWriter(tcpClient.GetStream()) { NewLine = "\r\n", AutoFlush = true };
            // Swallows the greeting so that command reads its own reply.
            reader.ReadLine();
        }

        public string command(string _command)
        {
            writer.WriteLine(_command);
            return reader.ReadLine();
        }

        public void quit()
        {
            command("QUIT");
            tcpClient.Close();
        }

        // The lines after the "+OK" line, without the closing ".".
        public string[] multiLineCommand(string _command)
        {
            Assert.StartsWith("+OK", command(_command));
            // Repeat over int.MaxValue is only an endless lazy source of ReadLine calls; TakeWhile
            // stops at the "." line, which is read but not returned.
            return Enumerable.Repeat(0, int.MaxValue).Select(i => reader.ReadLine()).TakeWhile(line => line != ".").ToArray();
        }
    }
}
