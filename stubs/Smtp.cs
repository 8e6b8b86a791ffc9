// Stand-in for MailBee.NET, which no registry here serves: only the members that EvvoFen calls,
// doing the work through MailKit.
using System;
using System.Collections.Generic;
using MailBee.Mime;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace MailBee.SmtpMail
{
    public class SmtpMessageDataChunkSentEventArgs : EventArgs
    {
        public int TotalBytesSent { get; internal set; }
        public int DataTotalLength { get; internal set; }
    }

    public class SmtpServer
    {
        public SmtpServer(string name)
        {
            Name = name;
        }

        public SmtpServer(string name, string accountName, string password) : this(name)
        {
            AccountName = accountName;
            Password = password;
        }

        public string Name { get; }
        public string AccountName { get; }
        public string Password { get; }
        public int Port { get; set; } = 25;
    }

    public class Smtp : MailClient
    {
        private readonly SmtpClient _client;

        /// <summary>
        /// The license key is ignored in this stub, unlike MailBee.NET, which throws when the key
        /// is not valid.
        /// </summary>
        public Smtp(string licenseKey)
        {
            _client = new SmtpClient(this);
            Watch(_client);
        }

        public List<SmtpServer> SmtpServers { get; } = new List<SmtpServer>();
        public MailMessage Message { get; } = new MailMessage();

        public event EventHandler<SmtpMessageDataChunkSentEventArgs> MessageDataChunkSent;

        // Logs in to the POP3 server and out again, so that the SMTP server lets this host send.
        public void AuthPopBeforeSmtp(string serverName, int port, string accountName, string password) => Run(() =>
        {
            using (var pop = new Pop3Client(this))
            {
                pop.Connect(serverName, port, SecureSocketOptions.None);
                pop.Authenticate(accountName, password);
                pop.Disconnect(true);
            }
        });

        public void Connect() => Run(() =>
        {
            var server = SmtpServers[0];
            _client.Connect(server.Name, server.Port, SecureSocketOptions.None);
            if (!string.IsNullOrEmpty(server.AccountName))
                _client.Authenticate(server.AccountName, server.Password);
        });

        public void Disconnect() => Run(() => _client.Disconnect(true));

        public void Send() => Run(() => _client.Send(Message.Message, default, this));

        protected override void Report(long bytesTransferred, long totalSize) =>
            MessageDataChunkSent?.Invoke(this, new SmtpMessageDataChunkSentEventArgs
            {
                TotalBytesSent = (int)bytesTransferred,
                DataTotalLength = (int)totalSize,
            });
    }
}
