/*
 * Runs a POP3 proxy on loopback port 110, which a mail client uses in place of its server. The
 * client sends USER as name/server, and the proxy opens its own POP3client to that server and
 * relays each command line through handlePOP3Commands. LIST and UIDL replies pass through
 * checkMails, which deletes spam on the server and forwards only the other lines. The client
 * therefore never sees spam. One client is served at a time on runServer's thread, and status text
 * goes to the main window's status bar.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Threading;
using System.IO;

namespace SpamBasher
{
    public class MailProxyServer
    {
        private string CRLF = "\r\n";
        Socket connection;
        Thread readThread;
        TcpListener tcpListener;
        /// <summary>
        /// One server connection is shared by every client session for the proxy's lifetime.
        /// </summary>
        private POP3client pop3ClientToMailServer = new POP3client();
        /// <summary>
        /// Replaced for each accepted connection. sendDataToMailClient, RETRProxy and checkMails
        /// all write to it.
        /// </summary>
        NetworkStream socketStream;
        StreamReader readStream;
        private MailAccount mailAccount;
        private string pop3server = "";
        private string username = "";
        private string password = "";
        private StatusBar statusBar;
        /// <summary>
        /// Set just before the thread starts. It is cleared when runServer leaves through an
        /// exception, which also happens when the listener is stopped.
        /// </summary>
        private bool serverStarted;
        private MainForm mainForm;

        public MailProxyServer(StatusBar _statusBar, MainForm _mainForm)
        {
            this.statusBar = _statusBar;
            this.mainForm = _mainForm;
        }

        /// <summary>
        /// Any exception during setup is swallowed, so a failure shows up only through
        /// isServerStarted.
        /// </summary>
        public void startProxyServerThread()
        {
            try
            {
                readThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.runServer));
                // Listens on loopback only, on the standard POP3 port.
                tcpListener = new TcpListener(IPAddress.Loopback, 110);
                this.serverStarted = true;
                readThread.Start();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Stopping the listener makes a pending AcceptSocket throw. The thread is then aborted and
        /// joined, so it has ended when this returns.
        /// </summary>
        public void stopProxyServerThread()
        {
            if (this.serverStarted)
            {
                tcpListener.Stop();
                readThread.Abort();
                readThread.Join();
            }
        }
        public bool isServerStarted()
        {
            return this.serverStarted;
        }
        private void runServer()
        {
            string dataFromMailClient = "";
            try
            {
                tcpListener.Start();
                while (true)
                {
                    setStatusBarText("Mail proxy server er aktiveret. Venter på forbindelse.");
                    connection = tcpListener.AcceptSocket();
                    socketStream = new NetworkStream(connection);
                    readStream = new StreamReader(socketStream);
                    setStatusBarText("Forbindelse modtaget.");
                    // The proxy greets the client itself, because the real server is unknown until
                    // USER arrives.
                    sendDataToMailClient("+OK POP3 server ready" + CRLF);
                    do
                    {
                        try
                        {
                            // ReadLine returns null when the client disconnects. The Substring in
                            // handlePOP3Commands then throws, and the catch ends the session.
                            dataFromMailClient = readStream.ReadLine();
                            handlePOP3Commands(dataFromMailClient);
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }
                    while ((dataFromMailClient != "terminate") && (connection.Connected));
                    socketStream.Close();
                    readStream.Close();
                    connection.Close();
                }
            }
            catch (Exception)
            {
                // Any exception outside a session ends the server, including the one from stopping
                // the listener or aborting the thread.
                tcpListener.Stop();
                this.serverStarted = false;
                setStatusBarText("Mail proxy server er ikke aktiveret.");
            }
        }
        /// <summary>
        /// Finds each command with IndexOf anywhere in the line. The tests are separate ifs, so
        /// every block whose keyword occurs runs, in the order written.
        /// </summary>
        private void handlePOP3Commands(string _dataFromMailClient)
        {
            string dataFromMailServer = "";
            string messageNo = "";
            setStatusBarText("Modtaget kommando: " + _dataFromMailClient.Substring(0, 4));

            if (_dataFromMailClient.IndexOf("USER") > -1)
            {
                // For "USER ann/pop.host", "/" is at index 8, so the server is "pop.host" and the
                // username is Substring(5, 3), "ann".
                pop3server = _dataFromMailClient.Substring(_dataFromMailClient.IndexOf("/") + 1, _dataFromMailClient.Length - _dataFromMailClient.IndexOf("/") - 1);
                username = _dataFromMailClient.Substring(5, _dataFromMailClient.IndexOf("/") - 5);
                pop3ClientToMailServer.connect(pop3server);
                sendDataToMailClient(pop3ClientToMailServer.USER(username) + CRLF);
            }
            if (_dataFromMailClient.IndexOf("AUTH") > -1)
            {
                // AUTH and CAPA both get the reply of the no-argument USER call on the server
                // connection.
                sendDataToMailClient(pop3ClientToMailServer.USER() + CRLF);
            }
            if (_dataFromMailClient.IndexOf("CAPA") > -1)
            {
                sendDataToMailClient(pop3ClientToMailServer.USER() + CRLF);
            }
            if (_dataFromMailClient.IndexOf("PASS") > -1)
            {
                password = _dataFromMailClient.Substring(5, _dataFromMailClient.Length - 5);
                this.mailAccount = new MailAccount();
                // Looks up the account by server. If none matches and auto-create is on, a new
                // account with these credentials is stored. checkMails reads its spam flags from
                // this field.
                this.mailAccount = this.mailAccount.findFromPOP3(this.pop3server);
                ProgramSettings programSettings = new ProgramSettings();
                programSettings.loadSettings();
                // Create new mail account
                if ((this.mailAccount.server == "") && programSettings.useAccountAutoCreate)
                {
                    this.mailAccount.server = this.pop3server;
                    this.mailAccount.username = username;
                    this.mailAccount.password = password;
                    this.mailAccount.insert();
                }
                sendDataToMailClient(pop3ClientToMailServer.PASS(password) + CRLF);
            }
            if (_dataFromMailClient.IndexOf("STAT") > -1)
            {
                sendDataToMailClient(pop3ClientToMailServer.STAT() + CRLF);
            }
            if (_dataFromMailClient.IndexOf("QUIT") > -1)
            {
                sendDataToMailClient(pop3ClientToMailServer.QUIT() + CRLF);
            }
            if (_dataFromMailClient.IndexOf("RETR") > -1)
            {
                messageNo = _dataFromMailClient.Substring(5, _dataFromMailClient.Length - 5);
                // RETRProxy streams the message straight to the client's stream, so nothing is
                // sent from here.
                pop3ClientToMailServer.RETRProxy(System.Convert.ToInt32(messageNo), socketStream);
            }
            if (_dataFromMailClient.IndexOf("DELE") > -1)
            {
                messageNo = _dataFromMailClient.Substring(5, _dataFromMailClient.Length - 5);
                sendDataToMailClient(pop3ClientToMailServer.DELE(System.Convert.ToInt32(messageNo)) + "." + CRLF);
            }
            if ((_dataFromMailClient.IndexOf("LIST") > -1) || (_dataFromMailClient.IndexOf("UIDL") > -1))
            {
                // The added "." line terminates the reply. checkMails forwards it like any other
                // non-message line.
                dataFromMailServer = ((_dataFromMailClient.IndexOf("UIDL") > -1) ? pop3ClientToMailServer.UIDL() : pop3ClientToMailServer.LIST()) + "." + CRLF;
                checkMails(dataFromMailServer, pop3ClientToMailServer, mailAccount, socketStream);
            }
        }
        /// <summary>
        /// Splits the reply into lines the same way listMessages does. For each message line it
        /// fetches the header and runs the checks using the flags of the mailAccount field. Spam is
        /// deleted and its line withheld, while every other line goes to the client unchanged.
        /// </summary>
        private void checkMails(string theReply, POP3client _pop3Client, MailAccount _mailAccount, NetworkStream _socketStream)
        {
            string theReplyLine;
            int i, j, k, l;
            MailMessage mailMessage;
            byte[] bytes;
            bool containsSpam = false;
            i = 0; j = 0; k = theReply.Length;
            // One MailMessage is reused; setMailMessageString resets from and subject for each
            // header.
            mailMessage = new MailMessage();
             while (i < k)
             {
                 // Divide the reply into single messages, and list them one by one.
                 l = theReply.IndexOf("\n", i);
                 theReplyLine = theReply.Substring(i, l+1-i);
                 i = l+1;
                 containsSpam = false;
                 if (theReplyLine.Substring(0, 1) != "+" && theReplyLine.Substring(0, 1) != "." && theReplyLine.Substring(0, 1) != "\r")
                 {
                     j = System.Convert.ToInt32(theReplyLine.Substring(0, theReplyLine.IndexOf(" ")));
                     mailMessage.setMailMessageString(_pop3Client.RETRHeader(j));

                     if ((!containsSpam) && (mailAccount.UseWhiteList))
                     {
                         Whitelist whitelist = new Whitelist();
                         if (!whitelist.find(mailMessage.from.Trim()))
                         {
                             containsSpam = true;
                         }
                     }
                     if ((!containsSpam) && (mailAccount.UseEmptySubjectBlock))
                     {
                         if (mailMessage.subject.Trim() == "")
                         { containsSpam = true; }
                     }
                     if ((!containsSpam) && (mailAccount.UseBaysianFilter))
                     {
                         BaysianFilter filter = new BaysianFilter(mailMessage.subject);
                         if (filter.isSpam()) { containsSpam = true; }
                     }
                     if ((!containsSpam) && (mailAccount.UseExternalFilter))
                     {
                         if (mailMessage.spamCheck())
                         { containsSpam = true; }
                     }
                     
                     if (containsSpam)
                     {
                         ProgramSettings programSettings = new ProgramSettings();
                         programSettings.loadSettings();
                         if (programSettings.useLogDeletedEmails)
                         {
                             Log log = new Log();
                             log.LogSender = mailMessage.from;
                             log.LogSubject = mailMessage.subject;
                             log.insert();
                         }
                         // The DELE reply is discarded. The deletion takes effect when the
                         // client's QUIT ends the session.
                         _pop3Client.DELE(j);
                     }
                     else
                     {
                         bytes = System.Text.Encoding.ASCII.GetBytes(theReplyLine.ToCharArray());
                         _socketStream.Write(bytes, 0, bytes.Length);
                     }
                 }
                 else
                 {
                     bytes = System.Text.Encoding.ASCII.GetBytes(theReplyLine.ToCharArray());
                     _socketStream.Write(bytes, 0, bytes.Length);
                 }
             }
        }

        // The status bar belongs to the main window's thread: a change from the proxy's thread is sent there.
        private void setStatusBarText(string _text)
        {
            // BeginInvoke does not wait, so the proxy thread carries on at once.
            if (statusBar.InvokeRequired)
            {
                statusBar.BeginInvoke(new MethodInvoker(delegate { statusBar.Text = _text; }));
            }
            else
            {
                statusBar.Text = _text;
            }
        }

        private void sendDataToMailClient(string _data)
        {
            // Encoding.ASCII turns any non-ASCII character into "?".
            byte[] strData = System.Text.Encoding.ASCII.GetBytes(_data.ToCharArray());
            socketStream.Write(strData, 0, strData.Length);
        }
    }
}
