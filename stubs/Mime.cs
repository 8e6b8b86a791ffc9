// Stand-in for MailBee.NET, which no registry here serves: only the members that EvvoFen calls,
// doing the work through MimeKit.
using System.Collections.Generic;
using System.Linq;
using MimeKit;

namespace MailBee.Mime
{
    public class MailMessageCollection : List<MailMessage> { }

    public class EmailAddress
    {
        public string Email { get; internal set; }
    }

    public class MailMessage
    {
        public MailMessage() : this(new MimeMessage()) { }

        internal MailMessage(MimeMessage message)
        {
            Message = message;
        }

        internal MimeMessage Message { get; private set; }
        public int IndexOnServer { get; internal set; }
        public object UidOnServer { get; internal set; }
        public EmailAddress From => new EmailAddress { Email = Message.From.Mailboxes.FirstOrDefault()?.Address };
        public string Subject => Message.Subject;

        public void SaveMessage(string filename) => Message.WriteTo(filename);

        public void LoadMessage(string filename) => Message = MimeMessage.Load(filename);
    }
}
