using System;
using System.Threading;

namespace EvvoFen.Example
{
    // Does a COM client's part: sends a .eml file through BeeSmtpXClass, then lists the inbox through BeePopXClass.
    // Usage: Example.exe HOST LOGON_NAME PASSWORD FILE.eml
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Fewer than four arguments throw IndexOutOfRangeException here, because nothing
            // checks the count.
            string host = args[0], logonName = args[1], password = args[2];

            var smtp = new BeeSmtpXClass();
            smtp.Progress += (messageNo, messageCount, bytesSent, bytesTotal) => Console.WriteLine($"sent {bytesSent} of {bytesTotal} bytes");
            smtp.Connect(host, 25, logonName, password);
            smtp.SendMessage(args[3]);
            smtp.Disconnect();

            Thread.Sleep(2000); // the server delivers a moment later

            var pop = new BeePopXClass();
            pop.Connect(host, 110, logonName, password);
            pop.RetrieveHeaders();
            // Indexes start at 0 and stand for positions in Inbox, which RetrieveHeaders filled.
            for (var i = 0; i < pop.Inbox.Count; i++)
                Console.WriteLine($"{pop.GetUidl(i)}  {pop.GetFrom(i)}  {pop.GetSubject(i)}");
            pop.Disconnect();
        }
    }
}
