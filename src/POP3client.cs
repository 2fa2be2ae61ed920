/*
 * Speaks POP3 to a mail server over one TCP connection. connect opens the connection and swallows
 * the greeting, command and multiLineCommand send a line and read the reply, and the public
 * methods wrap single POP3 verbs. Text is coded as ISO-8859-1, which maps each byte to one char
 * and back, so message bytes pass through unchanged. Every call after connect uses that one
 * connection.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SpamBasher
{
    /// <summary>
    /// POP3 connection to a mail server on port 110.
    /// </summary>
    public class POP3client
    {
        private string CRLF = "\r\n";
        private Encoding encoding = Encoding.GetEncoding("iso-8859-1");
        private TcpClient tcpClient;
        private NetworkStream stream;
        private StreamReader reader;

        public void connect(string _server)
        {
            // A second connect closes the earlier connection first.
            if (tcpClient != null)
            {
                tcpClient.Close();
            }
            tcpClient = new TcpClient(_server, 110);
            stream = tcpClient.GetStream();
            reader = new StreamReader(stream, encoding);
            // The greeting is read and discarded so that the next ReadLine gets the first
            // command's reply.
            reader.ReadLine();
        }

        // Sends a command and returns the one-line reply.
        private string command(string _command)
        {
            byte[] bytes = encoding.GetBytes(_command + CRLF);
            stream.Write(bytes, 0, bytes.Length);
            return reader.ReadLine();
        }

        // Sends a command and returns the reply with the lines that follow a "+OK", each ending in CRLF, without the closing ".".
        private string multiLineCommand(string _command)
        {
            StringBuilder reply = new StringBuilder(command(_command) + CRLF);
            // Only a "+OK" reply has further lines; for "-ERR" just the status line is returned.
            // Lines are kept as sent, with no dot-unstuffing.
            if (reply[0] == '+')
            {
                for (string line = reader.ReadLine(); line != "."; line = reader.ReadLine())
                {
                    reply.Append(line + CRLF);
                }
            }
            return reply.ToString();
        }

        public string USER(string _username)
        {
            return command("USER " + _username);
        }

        // What the proxy answers to CAPA and AUTH: the mail client goes on with USER and PASS.
        public string USER()
        {
            return "-ERR Brug USER og PASS";
        }

        public string PASS(string _password)
        {
            return command("PASS " + _password);
        }

        public string STAT()
        {
            return command("STAT");
        }

        public string QUIT()
        {
            return command("QUIT");
        }

        public string DELE(int _messageNo)
        {
            return command("DELE " + _messageNo);
        }

        public string LIST()
        {
            return multiLineCommand("LIST");
        }

        public string UIDL()
        {
            return multiLineCommand("UIDL");
        }

        public string RETRHeader(int _messageNo)
        {
            string reply = multiLineCommand("TOP " + _messageNo + " 0");
            // Drops the status line: "+OK\r\nFrom: a\r\n" gives "From: a\r\n", and an "-ERR x\r\n"
            // reply gives "".
            return reply.Substring(reply.IndexOf(CRLF) + 2);
        }

        public void RETRProxy(int _messageNo, NetworkStream _mailClientStream)
        {
            string reply = multiLineCommand("RETR " + _messageNo);
            if (reply[0] == '+')
            {
                // multiLineCommand strips the closing "." line, so it is put back to let the mail
                // client see where the message ends; an "-ERR" reply is forwarded as its single
                // line.
                reply += "." + CRLF;
            }
            byte[] bytes = encoding.GetBytes(reply);
            _mailClientStream.Write(bytes, 0, bytes.Length);
        }
    }
}
