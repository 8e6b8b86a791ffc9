/*
 * Integration tests that drive BeeSmtpXClass and BeePopXClass against mail servers on localhost.
 * Each test sends messages by SMTP, then reads them back over POP3 to check headers, bodies,
 * events, error strings and deletes. Every subject carries a fresh GUID, so a test finds its own
 * messages among whatever the shared mailbox already holds. Send builds a temporary .eml file with
 * Eml and submits it. WaitFor reconnects and reloads headers until every wanted subject is
 * present, then hands back the still-connected client, which the caller must Disconnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MailBee;
using Xunit;

namespace EvvoFen.Tests
{
    // Runs against the local servers that mailservers.sh starts, one test at a time (POP3 locks the mailbox).
    public class JobTests
    {
        /// <summary>
        /// One account serves as SMTP logon, POP3 logon and recipient (User@localhost), so whatever
        /// the tests send lands in the mailbox they read.
        /// </summary>
        private const string Host = "localhost", User = "beebox", Password = "beebox-pass";

        /// <summary>
        /// Format "N" gives 32 hex digits without dashes, so a subject can't match a message left
        /// in the mailbox by an earlier run.
        /// </summary>
        private static string Unique(string job) => job + " " + Guid.NewGuid().ToString("N");

        /// <summary>
        /// A minimal message with CRLF line ends and an empty line closing the headers; its "Body
        /// of" line is what the retrieve test later looks for in the saved file.
        /// </summary>
        private static string Eml(string subject, string from = "sender@localhost")
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, $"From: {from}\r\nTo: {User}@localhost\r\nSubject: {subject}\r\n\r\nBody of {subject}\r\n");
            return file;
        }

        private static void Send(string subject, string from = "sender@localhost")
        {
            var smtp = new BeeSmtpXClass();
            smtp.Connect(Host, 25, User, Password);
            smtp.SendMessage(Eml(subject, from));
            smtp.Disconnect();
        }

        /// <summary>
        /// Returns the zero-based position in Inbox, or -1 when no header has that subject; that
        /// position is what GetUidl, GetFrom, Delete and the other index calls take.
        /// </summary>
        private static int IndexOf(BeePopXClass pop, string subject) => pop.Inbox.FindIndex(m => m.Subject == subject);

        // A connected BeePopXClass whose Inbox holds every subject, once postfix has delivered them.
        private static BeePopXClass WaitFor(params string[] subjects)
        {
            // Each round opens a new session, because a POP3 session keeps the message list it had
            // at login. The wait gives up on the 51st failed round, after 50 pauses of 200 ms,
            // about ten seconds.
            for (var tries = 0; ; tries++)
            {
                var pop = new BeePopXClass();
                pop.Connect(Host, 110, User, Password);
                pop.RetrieveHeaders();
                if (subjects.All(subject => IndexOf(pop, subject) >= 0))
                    return pop;
                // Disconnecting before the retry releases the mailbox, so the next round can log
                // in.
                pop.Disconnect();
                Assert.True(tries < 50, "not delivered: " + string.Join(", ", subjects));
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void SmtpSendsFileAfterLogon()
        {
            var subject = Unique("logon");
            var smtp = new BeeSmtpXClass();
            var events = new List<string>();
            int sent = 0, total = 0;
            smtp.Connected += () => events.Add("connected");
            smtp.Disconnected += () => events.Add("disconnected");
            smtp.Progress += (messageNo, messageCount, bytes, estimated) => { sent = bytes; total = estimated; };
            // This failed attempt must raise neither event, since the check below expects exactly
            // one connected and one disconnected entry.
            Assert.Throws<MailBeeException>(() => smtp.Connect(Host, 26, User, Password));
            smtp.Connect(Host, 25, User, Password);
            smtp.SendMessage(Eml(subject));
            smtp.Disconnect();
            Assert.Equal(new[] { "connected", "disconnected" }, events);
            // The last Progress call must report the whole message, with bytes sent equal to the
            // estimate, e.g. 180 of 180.
            Assert.True(sent > 0 && sent == total, $"{sent} of {total} bytes");
            // Only delivery is checked here; the session WaitFor returns is closed straight away.
            WaitFor(subject).Disconnect();

            var refused = new BeeSmtpXClass();
            Assert.Throws<MailBeeException>(() => refused.Connect(Host, 25, User, "wrong"));
            Assert.NotEmpty(refused.LastErrorString);
        }

        [Fact]
        public void SmtpSendsAfterPopBeforeSmtp()
        {
            var subject = Unique("pop-before-smtp");
            var smtp = new BeeSmtpXClass();
            // Empty SMTP credentials plus a POP3 host, port and account make up the
            // POP-before-SMTP form this test is named for.
            smtp.Connect(Host, 25, "", "", Host, 110, User, Password);
            smtp.SendMessage(Eml(subject));
            smtp.Disconnect();
            WaitFor(subject).Disconnect();

            var refused = new BeeSmtpXClass();
            Assert.Throws<MailBeeException>(() => refused.Connect(Host, 25, "", "", Host, 110, User, "wrong"));
            // The wrong password is on the POP3 side, so the expected error text is the POP3
            // login's "Authentication failed".
            Assert.Contains("Authentication failed", refused.LastErrorString);
        }

        [Fact]
        public void PopRefusesWrongPassword()
        {
            var pop = new BeePopXClass();
            Assert.Throws<MailBeeException>(() => pop.Connect(Host, 110, User, "wrong"));
            // Both the numeric code and the text must still be set after the exception has been
            // thrown.
            Assert.NotEqual(0, pop.LastError);
            Assert.Contains("Authentication failed", pop.LastErrorString);
        }

        [Fact]
        public void PopReadsUidlFromAndSubjectOfEachMessage()
        {
            string first = Unique("first"), second = Unique("second");
            Send(first, "first@localhost");
            Send(second, "second@localhost");
            var pop = WaitFor(first, second);
            // Positions are looked up by subject, because other messages in the mailbox make the
            // order unpredictable.
            int i = IndexOf(pop, first), j = IndexOf(pop, second);
            string uidl = pop.GetUidl(i), otherUidl = pop.GetUidl(j);
            Assert.Equal("first@localhost", pop.GetFrom(i));
            Assert.Equal("second@localhost", pop.GetFrom(j));
            Assert.Equal(second, pop.GetSubject(j));
            pop.Disconnect();

            // A UIDL must differ between messages and stay the same for one message across
            // sessions; a fresh WaitFor session checks the second rule.
            Assert.NotEqual(uidl, otherUidl);
            pop = WaitFor(first);
            Assert.Equal(uidl, pop.GetUidl(IndexOf(pop, first)));
            pop.Disconnect();
        }

        [Fact]
        public void PopRetrievesAndSavesWholeMessage()
        {
            var subject = Unique("retrieve");
            Send(subject);
            var pop = WaitFor(subject);
            var i = IndexOf(pop, subject);
            var uidl = pop.GetUidl(i);
            int messageNo = 0, received = 0, estimated = 0;
            // Progress numbers messages from 1, so retrieving position i must report i + 1.
            pop.Progress += (no, count, bytes, estimate) => { messageNo = no; received = bytes; estimated = estimate; };
            pop.RetrieveMessage(i);
            var file = Path.GetTempFileName();
            pop.SaveMessage(i, file);
            // A path under a file, which is not a folder, must make the save fail; ThrowsAny also
            // accepts any subclass of IOException.
            Assert.ThrowsAny<IOException>(() => pop.SaveMessage(i, Path.Combine(file, "x.eml")));
            pop.Disconnect();
            Assert.Equal(i + 1, messageNo);
            Assert.True(received > 0 && estimated >= received, $"{received} of {estimated} bytes");
            // GetUidl is expected to keep answering after Disconnect, with the same value as
            // before.
            Assert.Equal(uidl, pop.GetUidl(i));
            Assert.Contains("Body of " + subject, File.ReadAllText(file));
        }

        [Fact]
        public void PopDeleteIsCancelledOrCommitted()
        {
            var subject = Unique("delete");
            Send(subject);
            var pop = WaitFor(subject);
            // Reset must end the session without committing the delete, otherwise the next WaitFor
            // would time out.
            pop.Delete(IndexOf(pop, subject));
            pop.Reset();

            pop = WaitFor(subject);
            pop.Delete(IndexOf(pop, subject));
            // CancelDeletes unmarks the message, so it survives the Disconnect; the flag also
            // checks that Disconnect raises Disconnected.
            pop.CancelDeletes();
            var disconnected = false;
            pop.Disconnected += () => disconnected = true;
            pop.Disconnect();
            Assert.True(disconnected);

            pop = WaitFor(subject);
            pop.Delete(IndexOf(pop, subject));
            // Only this round reaches Disconnect with the delete still marked, so the next session
            // must not list the message.
            pop.Disconnect();
            // With no subjects, All is true at once, so this simply opens a new session.
            pop = WaitFor();
            Assert.Equal(-1, IndexOf(pop, subject));
            pop.Disconnect();
        }

        [Fact]
        public void DebugModeRaisesProtocolLines()
        {
            var lines = new List<string>();
            var quiet = new BeePopXClass();
            // Without DebugMode set, a Debug handler gets no lines at all.
            quiet.Debug += lines.Add;
            quiet.Connect(Host, 110, User, Password);
            quiet.Disconnect();
            Assert.Empty(lines);

            var pop = new BeePopXClass { DebugMode = 1 };
            pop.Debug += lines.Add;
            pop.Connect(Host, 110, User, Password);
            pop.Disconnect();
            // With DebugMode 1 the handler is expected to get client commands with their CRLF (an
            // exact "QUIT\r\n") as well as server replies starting "+OK".
            Assert.Contains("QUIT\r\n", lines);
            Assert.Contains(lines, line => line.StartsWith("+OK"));
        }
    }
}
