// Stand-in for MailBee.NET, which no registry here serves: only the members that EvvoFen calls,
// doing the work through MailKit.
using System;
using System.Collections.Generic;
using MailBee.Mime;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;

namespace MailBee.Pop3Mail
{
    public enum Pop3InboxPreloadOptions
    {
        None = 0,
        Uidl = 1,
    }

    public class Pop3MessageDataChunkReceivedEventArgs : EventArgs
    {
        public int MessageNumber { get; internal set; }
        public int TotalBytesReceived { get; internal set; }
        public int EstimatedDataLength { get; internal set; }
    }

    public class Pop3 : MailClient
    {
        private readonly Pop3Client _client;
        private IList<string> _uids;
        private int _messageNumber;

        /// <summary>
        /// The license key is ignored in this stub, unlike MailBee.NET, which throws when the key
        /// is not valid.
        /// </summary>
        public Pop3(string licenseKey)
        {
            _client = new Pop3Client(this);
            Watch(_client);
        }

        public Pop3InboxPreloadOptions InboxPreloadOptions { get; set; }
        public int InboxMessageCount => _client.Count;

        public event EventHandler<Pop3MessageDataChunkReceivedEventArgs> MessageDataChunkReceived;

        public void Connect(string serverName, int port) => Run(() => _client.Connect(serverName, port, SecureSocketOptions.None));

        public void Login(string accountName, string password) => Run(() =>
        {
            _client.Authenticate(accountName, password);
            _uids = InboxPreloadOptions == Pop3InboxPreloadOptions.Uidl ? _client.GetMessageUids() : null;
        });

        // QUIT: the server commits the deletes.
        public void Disconnect() => Run(() => _client.Disconnect(true));

        public void DeleteMessage(int index) => Run(() => _client.DeleteMessage(index - 1));

        public void ResetDeletes() => Run(() => _client.Reset());

        // Drops the connection without QUIT, so the server commits no deletes.
        public void ResetState()
        {
            if (_client.IsConnected)
                _client.Disconnect(false);
        }

        public MailMessageCollection DownloadMessageHeaders() => Run(() =>
        {
            var inbox = new MailMessageCollection();
            foreach (var headers in _client.GetMessageHeaders(0, _client.Count))
                inbox.Add(OnServer(inbox.Count + 1, new MimeMessage(headers)));
            return inbox;
        });

        public MailMessage DownloadEntireMessage(int index) => Run(() =>
        {
            _messageNumber = index;
            return OnServer(index, _client.GetMessage(index - 1, default, this));
        });

        private MailMessage OnServer(int index, MimeMessage message) =>
            new MailMessage(message) { IndexOnServer = index, UidOnServer = _uids?[index - 1] };

        protected override void Report(long bytesTransferred, long totalSize) =>
            MessageDataChunkReceived?.Invoke(this, new Pop3MessageDataChunkReceivedEventArgs
            {
                MessageNumber = _messageNumber,
                TotalBytesReceived = (int)bytesTransferred,
                EstimatedDataLength = (int)totalSize,
            });
    }
}
