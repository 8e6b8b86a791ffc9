/*
 * Wraps a MailBee POP3 client as a COM-visible serviced component. Callers connect and log in,
 * load headers into Inbox, then address messages by their position in Inbox, which is turned into
 * the server's message number before each download or delete. The client is created on first use
 * of BeePop3 from the LicenseKey and DebugMode values at that moment. Its events are passed on to
 * this class's Connected, Disconnected, Debug and Progress events, which IBeePopXEvents exposes to
 * COM. Its error events copy the reason into LastError and LastErrorString.
 */
using MailBee.Pop3Mail;
using System;
using System.EnterpriseServices;
using System.Runtime.InteropServices;

namespace EvvoFen
{
    [Guid("C69954AF-648B-446E-919E-D58F7D7036A6")]
    [ComSourceInterfaces(typeof(IBeePopXEvents))]
    public class BeePopXClass : ServicedComponent
    {
        public delegate void ConnectedDelegate();
        public delegate void DebugDelegate(string debugMsg);
        public delegate void DisconnectedDelegate();
        public delegate void ProgressDelegate(int messageNo, int messageCount, int totalBytesReceived, int totalBytesEstimated);

        /// <summary>
        /// Null until BeePop3 is first read, then kept for the life of the component.
        /// </summary>
        private Pop3 _beePop3;

        public bool Blocking { get; set; }
        public BlockingModes BlockingMode { get; set; }
        public short DebugMode { get; set; }
        public string FirewallHost { get; set; }
        public string FirewallLogonName { get; set; }
        public string FirewallPassword { get; set; }
        public int FirewallPort { get; set; }
        public FirewallTypes FirewallType { get; set; }
        public string Host { get; set; }
        public MailBee.Mime.MailMessageCollection Inbox { get; set; }
        public int LastError { get; private set; }
        public string LastErrorString { get; private set; }
        public string LibraryName { get; set; }
        public string LicenseKey { get; set; }
        public string LogonName { get; set; }
        public string LogonPassword { get; set; }
        public int Port { get; set; }
        public States State { get; private set; }
        public string StateString { get; private set; }
        public short Timeout { get; set; }
        public bool UIDLSupported { get; private set; }
        public string Version { get; set; }

        public event ConnectedDelegate Connected;
        public event DebugDelegate Debug;
        public event DisconnectedDelegate Disconnected;
        public event ProgressDelegate Progress;


        /// <summary>
        /// Creates and wires the client once. LicenseKey and DebugMode are read only here, so
        /// changing them after the first call has no effect.
        /// </summary>
        protected Pop3 BeePop3
        {
            get
            {
                if (_beePop3 == null)
                {
                    _beePop3 = new Pop3(LicenseKey);
                    // Only the exact value 1 turns on logging; 0 or any other value leaves it off,
                    // and then no Debug events are raised.
                    if (DebugMode == 1)
                    {
                        _beePop3.Log.Enabled = true;
                        _beePop3.Log.MemoryLog = true;
                        _beePop3.Log.MaxSize = 4096;
                    }

                    // Inbox starts out empty, so any index-based call fails until RetrieveHeaders
                    // has filled it.
                    Inbox = new MailBee.Mime.MailMessageCollection();

                    // Preload message UIDs on login.
                    _beePop3.InboxPreloadOptions = Pop3InboxPreloadOptions.Uidl;

                    // Handlers are attached inside the null check, so each fires once per library
                    // event rather than once per BeePop3 read.
                    _beePop3.Connected += _beePop3_Connected;
                    _beePop3.Disconnected += _beePop3_Disconnected;
                    _beePop3.MessageDataChunkReceived += _beePop3_MessageDataChunkReceived;
                    _beePop3.LogNewEntry += _beePop3_LogNewEntry;
                    _beePop3.ErrorOccurred += _beePop3_ErrorOccurred;
                }
                return _beePop3;
            }
        }

        private void _beePop3_LogNewEntry(object sender, MailBee.LogNewEntryEventArgs e)
        {
            if (this.Debug!=null)
            {
                // CRLF is appended so that consecutive entries, when concatenated by the listener,
                // land on separate lines.
                Debug(e.NewEntry + "\r\n");
            }
        }
        /// <summary>
        /// Only the most recent error is kept; each new one overwrites both fields.
        /// </summary>
        private void _beePop3_ErrorOccurred(object sender, MailBee.ErrorEventArgs e)
        {
            LastErrorString = e.Reason.Message;
            LastError = e.Reason.ErrorCode;
        }
        private void _beePop3_MessageDataChunkReceived(object sender, Pop3MessageDataChunkReceivedEventArgs e)
        {
            if (this.Progress!=null)
            {
                // A -1 estimate is replaced by the bytes received so far. Then the total is raised
                // to at least the received count. For example, received 5000 with estimate -1
                // reports 5000/5000, and received 6000 with estimate 5500 reports 6000/6000.
                int totalBytesEstimate = (e.EstimatedDataLength == -1) ? e.TotalBytesReceived : e.EstimatedDataLength;
                if (e.TotalBytesReceived > totalBytesEstimate)
                    totalBytesEstimate = e.TotalBytesReceived;
                // The message count comes from the field, which is set whenever this handler is
                // attached.
                Progress(e.MessageNumber, _beePop3.InboxMessageCount, e.TotalBytesReceived, totalBytesEstimate);
            }
        }
        /// <summary>
        /// The Inbox position is mapped to the message's server number. Under POP3 the deletion
        /// stays pending until the session ends and can be undone with CancelDeletes.
        /// </summary>
        public void Delete(int index)
        {
            int serverIndex = Inbox[index].IndexOnServer;
            BeePop3.DeleteMessage(serverIndex);
        }
        private void _beePop3_Connected(object sender, MailBee.ConnectedEventArgs e)
        {
            if (this.Connected != null)
            {
                Connected();
            }
        }
        private void _beePop3_Disconnected(object sender, MailBee.DisconnectedEventArgs e)
        {
            if (this.Disconnected != null)
            {
                Disconnected();
            }
        }
        /// <summary>
        /// Uses its arguments, not the Host, Port, LogonName and LogonPassword properties. Login
        /// must follow Connect on the same client.
        /// </summary>
        public void Connect(string host, int port, string logonName, string logonPassword)
        {
            BeePop3.Connect(host, port);
            BeePop3.Login(logonName, logonPassword);
        }
        public void Disconnect()
        {
            BeePop3.Disconnect();
        }
        /// <summary>
        /// Clears every deletion marked with Delete during the current session.
        /// </summary>
        public void CancelDeletes()
        {
            BeePop3.ResetDeletes();
        }
        public void Reset()
        {
            BeePop3.ResetState();
        }
        public void RetrieveHeaders()
        {
            // Replaces the whole Inbox with header-only messages, so earlier positions and any
            // full messages fetched before are dropped.
            Inbox = BeePop3.DownloadMessageHeaders();
        }
        public void RetrieveMessage(int index)
        {
            int serverIndex = Inbox[index].IndexOnServer;
            // The full message takes the header's place at the same position, so later Get and
            // Save calls on that index read the complete message.
            Inbox[index] = BeePop3.DownloadEntireMessage(serverIndex);
        }
        public string GetUidl(int index)
        {
            return (string)Inbox[index].UidOnServer;
        }
        public string GetFrom(int index)
        {
            return Inbox[index].From.Email;
        }
        public string GetSubject(int index)
        {
            return Inbox[index].Subject;
        }
        /// <summary>
        /// The exception is recorded in LastError and LastErrorString and then rethrown unchanged,
        /// so the caller still sees it.
        /// </summary>
        public void SaveMessage(int index, string fileName)
        {
            try
            {
                Inbox[index].SaveMessage(fileName);
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                LastError = ex.HResult;
                throw;
            }

        }
    }

    /// <summary>
    /// A late-bound event source. Its method names and signatures match this class's events, so COM
    /// sinks receive them.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IBeePopXEvents
    {
        void Connected();
        void Disconnected();
        void Debug(string debugMsg);
        void Progress(int messageNo, int messageCount, int totalBytesReceived, int totalBytesEstimated);
    }

    public enum Methods
    {
        CancelDeletesMethod = 0,
        ConnectMethod = 1,
        DeleteMessageMethod = 2,
        DisconnectMethod = 3,
        ReadHeaderMethod = 4,
        ReadMessageMethod = 5,
        ReadMessagesMethod = 6,
        RetrieveHeadersMethod = 7,
        RetrieveMessagesMethod = 8,
        SendMailMethod = 9,
        SendMessageMethod = 10,
        SendMessagesMethod = 11,
    }

    /// <summary>
    /// The values are explicit, so reordering members keeps the numbers that callers pass as
    /// integers.
    /// </summary>
    public enum BlockingModes
    {
        PseudoBlocking = 0,
        TrueBlocking = 1,
    }

    public enum FirewallTypes
    {
        FirewallTypeNone = 0,
        FirewallTypePipe = 1,
        FirewallTypeProxy = 2,
        FirewallTypeSocks4 = 3,
        FirewallTypeSocks5 = 4,
    }

    public enum States
    {
        Reading = 0,
        StateCancelingDeletes = 1,
        StateConnected = 2,
        StateConnecting = 3,
        StateDataSent = 4,
        StateDeletingMessage = 5,
        StateDisconnected = 6,
        StateDisconnecting = 7,
        StateGetInboxContents = 8,
        StateGettingList = 9,
        StateGettingUIDLList = 10,
        StateListSent = 11,
        StatePassSent = 12,
        StateReading = 13,
        StateRetrievingHeaders = 14,
        StateRetrievingMessage = 15,
        StateRETRSent = 16,
        StateSayingEhlo = 17,
        StateSayingHelo = 18,
        StateSendBCC = 19,
        StateSendBody = 20,
        StateSendCC = 21,
        StateSendData = 22,
        StateSendEhlo = 23,
        StateSendHelo = 24,
        StateSendLoginName = 25,
        StateSendLoginPassword = 26,
        StateSendRcptTo = 27,
        StateSendTo = 28,
        StateTOPSent = 29,
        StateUIDLSent = 30,
        StateUnusable = 31,
    }

}
