// Stand-in for MailBee.NET, which no registry here serves: only the members that EvvoFen calls,
// doing the work through MailKit.
using System;
using System.Text;
using MailKit;

namespace MailBee
{
    public class ConnectedEventArgs : EventArgs { }

    public class DisconnectedEventArgs : EventArgs { }

    public class LogNewEntryEventArgs : EventArgs
    {
        public string NewEntry { get; internal set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public MailBeeException Reason { get; internal set; }
    }

    public class MailBeeException : Exception
    {
        public MailBeeException(Exception inner) : base(inner.Message, inner) { }

        public int ErrorCode => InnerException.HResult;
    }

    public class Logger
    {
        /// <summary>
        /// Only Enabled is read in this stub; MemoryLog and MaxSize are stored and ignored, whereas
        /// MailBee.NET keeps the log in memory when MemoryLog is set.
        /// </summary>
        public bool Enabled { get; set; }
        public bool MemoryLog { get; set; }
        public int MaxSize { get; set; }
    }

    // What Pop3 and Smtp share: the log, the events, and errors raised as ErrorOccurred.
    public abstract class MailClient : IProtocolLogger, ITransferProgress
    {
        public Logger Log { get; } = new Logger();

        public event EventHandler<ConnectedEventArgs> Connected;
        public event EventHandler<DisconnectedEventArgs> Disconnected;
        public event EventHandler<LogNewEntryEventArgs> LogNewEntry;
        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        protected void Watch(MailService service)
        {
            service.Connected += (sender, e) => Connected?.Invoke(this, new ConnectedEventArgs());
            service.Disconnected += (sender, e) => Disconnected?.Invoke(this, new DisconnectedEventArgs());
        }

        protected T Run<T>(Func<T> operation)
        {
            try
            {
                return operation();
            }
            catch (Exception ex)
            {
                var reason = new MailBeeException(ex);
                ErrorOccurred?.Invoke(this, new ErrorEventArgs { Reason = reason });
                throw reason;
            }
        }

        protected void Run(Action operation) => Run(() => { operation(); return 0; });

        protected abstract void Report(long bytesTransferred, long totalSize);

        void ITransferProgress.Report(long bytesTransferred, long totalSize) => Report(bytesTransferred, totalSize);

        void ITransferProgress.Report(long bytesTransferred) => Report(bytesTransferred, -1);

        IAuthenticationSecretDetector IProtocolLogger.AuthenticationSecretDetector { get; set; }

        void IProtocolLogger.LogConnect(Uri uri) { }

        void IProtocolLogger.LogClient(byte[] buffer, int offset, int count) => Write(buffer, offset, count);

        void IProtocolLogger.LogServer(byte[] buffer, int offset, int count) => Write(buffer, offset, count);

        void IDisposable.Dispose() { }

        private void Write(byte[] buffer, int offset, int count)
        {
            if (!Log.Enabled)
                return;
            foreach (var line in Encoding.UTF8.GetString(buffer, offset, count).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                LogNewEntry?.Invoke(this, new LogNewEntryEventArgs { NewEntry = line });
        }
    }
}
