/*
 * Wraps a MailBee SMTP client as a COM-visible serviced component. Connect sets up a single
 * server, optionally authenticates with POP-before-SMTP, and opens the connection. SendMessage
 * loads a message file and sends it. The client is created on first use of Mailer from LicenseKey
 * and DebugMode. Its events are passed on to Connected, Disconnected, Debug and Progress, which
 * IBeeSmtpXEvents exposes to COM. Its error events copy the reason into LastError and
 * LastErrorString.
 */
using MailBee.SmtpMail;
using System;
using System.EnterpriseServices;
using System.IO;
using System.Runtime.InteropServices;

namespace EvvoFen
{
    [Guid("D1D938DE-B5D8-4682-B5F2-6F8798E14115")]
    [ComSourceInterfaces(typeof(IBeeSmtpXEvents))]
    public class BeeSmtpXClass : ServicedComponent
    {
        public delegate void ConnectedDelegate();
        public delegate void DebugDelegate(string debugMsg);
        public delegate void DisconnectedDelegate();
        public delegate void ProgressDelegate(int messageNo, int messageCount, int totalBytesReceived, int totalBytesEstimated);

        /// <summary>
        /// Created lazily by Mailer and reused by every later call.
        /// </summary>
        private Smtp _mailer;

        public short DebugMode { get; set; }
        public string Host { get; set; }
        public int LastError { get; private set; }
        public string LastErrorString { get; private set; }        
        public string LicenseKey { get; set; }
        public string LogonName { get; set; }
        public string LogonPassword { get; set; }
        public int Port { get; set; }
        public event ConnectedDelegate Connected;
        public event DebugDelegate Debug;
        public event DisconnectedDelegate Disconnected;
        public event ProgressDelegate Progress;

        #region Methods

        /// <summary>
        /// Handlers are attached only when the client is first created, so each library event is
        /// forwarded once.
        /// </summary>
        protected Smtp Mailer
        {
            get
            {
                if (_mailer == null)
                {
                    _mailer = new Smtp(LicenseKey);
                    // Only the exact value 1 turns on the memory log and with it the Debug events.
                    if (DebugMode == 1)
                    {
                        _mailer.Log.Enabled = true;
                        _mailer.Log.MemoryLog = true;
                        _mailer.Log.MaxSize = 4096;
                    }
                    _mailer.Connected += _mailer_Connected;
                    _mailer.Disconnected += _mailer_Disconnected;
                    _mailer.MessageDataChunkSent += _mailer_MessageDataChunkSent;
                    _mailer.LogNewEntry += _mailer_LogNewEntry;
                    _mailer.ErrorOccurred += _mailer_ErrorOccurred;
                }

                return _mailer;
            }
        }

        private void _mailer_LogNewEntry(object sender, MailBee.LogNewEntryEventArgs e)
        {
            if (this.Debug != null)
            {
                Debug(e.NewEntry + "\r\n");
            }
        }

        /// <summary>
        /// Keeps only the latest error; each one overwrites both fields.
        /// </summary>
        private void _mailer_ErrorOccurred(object sender, MailBee.ErrorEventArgs e)
        {
            LastErrorString = e.Reason.Message;
            LastError = e.Reason.ErrorCode;
        }

        private void _mailer_MessageDataChunkSent(object sender, SmtpMessageDataChunkSentEventArgs e)
        {
            if (this.Progress != null)
            {
                // Uses the POP component's progress signature: message number and count are passed
                // as 0, bytes sent fill the received slot, and the total data length fills the
                // estimate slot.
                Progress(0, 0, e.TotalBytesSent, e.DataTotalLength);
            }
        }

        private void _mailer_Connected(object sender, MailBee.ConnectedEventArgs e)
        {
            if (this.Connected != null)
            {
                Connected();
            }
        }

        public void _mailer_Disconnected(object sender, MailBee.DisconnectedEventArgs e)
        {
            if (this.Disconnected != null)
            {
                Disconnected();
            }
        }

        /// <summary>
        /// A non-empty popHost selects POP-before-SMTP and then logonName and logonPassword are
        /// ignored. For example, Connect("smtp", 25, "u", "p") builds a server with those
        /// credentials. Adding "pop", 110, "pu", "pp" builds a server without credentials and logs
        /// in to "pop" as "pu" first.
        /// </summary>
        public void Connect(string host, int port, string logonName, string logonPassword, string popHost = "", int popPort = 0, string popLogonName = "", string popLogonPassword = "")
        {
            SmtpServer srv;
            bool popBeforeSmtp = !string.IsNullOrEmpty(popHost);

            if (popBeforeSmtp)
            {
                srv = new SmtpServer(host);
            }
            else
            {
                srv = new SmtpServer(host, logonName, logonPassword);
            }
            // The port is set on both paths, because neither constructor call passes it.
            srv.Port = port;

            // Clearing first keeps exactly one server in the list, even when Connect is called
            // repeatedly.
            Mailer.SmtpServers.Clear();
            Mailer.SmtpServers.Add(srv);

            if (popBeforeSmtp)
            {
                // Must run before Mailer.Connect so that the POP login comes before the SMTP
                // session.
                Mailer.AuthPopBeforeSmtp(popHost, popPort, popLogonName, popLogonPassword);
            } 

            Mailer.Connect();
        }

        public void Disconnect()
        {
            Mailer.Disconnect();
        }

        public void SendMessage(string fileName)
        {
            // The file's contents replace the client's current message, which Send then delivers.
            Mailer.Message.LoadMessage(fileName);
            Mailer.Send();
        }


        #endregion

    }


    /// <summary>
    /// Late-bound event interface whose members match this class's events, so COM sinks receive
    /// them.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IBeeSmtpXEvents
    {
        void Connected();
        void Disconnected();
        void Debug(string debugMsg);
        void Progress(int messageNo, int messageCount, int totalBytesReceived, int totalBytesEstimated);
    }
}
