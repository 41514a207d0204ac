using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WindowsSms;
using Xunit;

namespace SmsSender.Tests
{
    // The test plays the helper program on the phone, at the other end of ProtocolServer.
    public class ProtocolServerTests : IDisposable, MessagingCallback
    {
        private ProtocolServer ps = new ProtocolServer();
        private Socket phone;
        private StringWriter console = new StringWriter();
        private TextWriter oldConsole = Console.Out;
        private List<string> replies = new List<string>();

        public ProtocolServerTests()
        {
            Console.SetOut(console);
        }

        public void Dispose()
        {
            if (phone != null)
            {
                phone.Close();
            }
            ps.Stop();
            Console.SetOut(oldConsole);
        }

        [Fact]
        public void HandshakeNeedsTheCookie()
        {
            ps.Start();
            EndpointParameters ep = ps.GetParameters();
            Task<bool> accepted = Task.Run(() => ps.WaitForHandshake());
            using (Socket intruder = Dial(ep, "WRONGCOO"))
            {
                Assert.False(accepted.Result);
            }
            accepted = Task.Run(() => ps.WaitForHandshake());
            phone = Dial(ep, ep.Cookie);
            Assert.True(accepted.Result);
            Assert.Equal(0, Read(1)[0]);
        }

        [Fact]
        public void ContactsStreamLoadsSortedAndIsNotFetchedAgain()
        {
            ListBox list = Connect();
            Assert.Equal(8192, ReadCommand().Key);
            // The phone answers the fetch with stream id 0x8007; contacts then arrive on that id,
            // and an empty payload ends the stream.
            Send(0, new byte[] { 0x80, 0x07 });
            Send(0x8007, Contact("Zoe Adams", "Zoe", "Adams", "+447700900123"));
            Send(0x8007, Contact("John Smith", "John", "Smith", "+491701111111"));
            Send(0x8007, Contact("Anna Berg", "Anna", "Berg", "0301234567"));
            Send(0x8007, new byte[0]);
            // An unknown id must only be logged as "not implemented", not end the session.
            Send(0xffff, new byte[0]);
            WaitFor(() => list.Items.Count == 3 && console.ToString().Contains("not implemented"));
            Assert.Equal(new[] { "Adams, Zoe", "Berg, Anna", "Smith, John" }, list.Items.Cast<Contact>().Select(c => c.ListingName));

            // After a complete stream, the next command is the SMS (4096), not another fetch
            // (8192).
            ps.SendSms(this, new[] { "1" }, "x");
            Assert.Equal(4096, ReadCommand().Key);
        }

        [Fact]
        public void CutContactsStreamIsFetchedAgain()
        {
            Connect();
            Assert.Equal(8192, ReadCommand().Key);
            Send(0, new byte[] { 0x80, 0x01 });
            Send(0x8001, Contact("Anna Berg", "Anna", "Berg", "0301234567"));
            // An error on the stream before its empty end makes the server fetch again.
            Send(0xfffe, Encoding.UTF8.GetBytes("Battery low"));
            Assert.Equal(8192, ReadCommand().Key);
            WaitFor(() => console.ToString().Contains("Battery low"));
        }

        [Fact]
        public void RestrictedContactsRequestCarriesTheFilter()
        {
            ListBox list = Connect();
            ReadCommand();
            ps.RequestContacts(new ContactList(ps, list, list.Items), "Jö");
            KeyValuePair<int, byte[]> command = ReadCommand();
            Assert.Equal(8193, command.Key);
            // The filter is prefixed with its UTF-8 byte count: "Jö" is 3 bytes, because ö takes
            // two.
            Assert.Equal(new byte[] { 0, 3 }.Concat(Encoding.UTF8.GetBytes("Jö")), command.Value);
        }

        [Fact]
        public void SendSmsReachesThePhoneAndItsAnswersTheCallback()
        {
            Connect();
            ReadCommand();
            Send(0, new byte[] { 0x80, 0x01 });
            Send(0x8001, new byte[0]);
            ps.SendSms(this, new[] { "+4917011", "0301" }, "Hallo ä");
            KeyValuePair<int, byte[]> command = ReadCommand();
            Assert.Equal(4096, command.Key);
            // 0, 2 is the recipient count; each number carries a one-byte length ("+4917011" is 8
            // bytes, "0301" is 4), and the text follows with no length.
            Assert.Equal(new byte[] { 0, 2, 8 }.Concat(Encoding.UTF8.GetBytes("+4917011")).Concat(new byte[] { 4 })
                .Concat(Encoding.UTF8.GetBytes("0301")).Concat(Encoding.UTF8.GetBytes("Hallo ä")), command.Value);
            Send(0, new byte[0]);
            ps.SendSms(this, new[] { "1", "abc" }, "x");
            ReadCommand();
            // An answer with id 3 reports a failure for recipient index 1; the callback records it
            // as "3 1 no number".
            Send(3, new byte[] { 0, 1 }.Concat(Encoding.UTF8.GetBytes("no number")).ToArray());
            WaitFor(() => replies.Count == 2);
            Assert.Equal(new[] { "sent", "3 1 no number" }, replies);
        }

        void MessagingCallback.MessageCompleteSuccess()
        {
            // Callbacks arrive on the main loop thread, not the test thread.
            lock (replies)
            {
                replies.Add("sent");
            }
        }

        void MessagingCallback.MessageCompleteFail(int error_code, int rec_index, string message)
        {
            lock (replies)
            {
                replies.Add(error_code + " " + rec_index + " " + message);
            }
        }

        // As ClientForm does once connected: a ContactList on a ListBox fetches the contacts.
        private ListBox Connect()
        {
            ps.Start();
            Task<bool> accepted = Task.Run(() => ps.WaitForHandshake());
            phone = Dial(ps.GetParameters(), ps.GetParameters().Cookie);
            Assert.True(accepted.Result);
            Read(1);
            new Thread(ps.MainLoop).Start();
            ListBox list = new ListBox();
            list.CreateControl();
            new ContactList(ps, list, list.Items).FetchAll();
            return list;
        }

        internal static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < end)
            {
                // Pumps messages so updates posted to the ListBox can run while the test waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        private static Socket Dial(EndpointParameters ep, string cookie)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // A stuck read fails after ten seconds instead of hanging the test.
            s.ReceiveTimeout = 10000;
            s.Connect(IPAddress.Parse(ep.Host), int.Parse(ep.Port));
            s.Send(Encoding.UTF8.GetBytes(cookie));
            return s;
        }

        private byte[] Read(int count)
        {
            byte[] buffer = new byte[count];
            // Receive may return fewer bytes than asked; 0 means the server closed the socket.
            for (int done = 0; done < count; )
            {
                int received = phone.Receive(buffer, done, count - done, SocketFlags.None);
                Assert.NotEqual(0, received);
                done += received;
            }
            return buffer;
        }

        private KeyValuePair<int, byte[]> ReadCommand()
        {
            byte[] header = Read(6);
            // The header is six bytes: a big-endian two-byte command id, then a big-endian
            // four-byte payload length. For example, 20 00 00 00 00 03 gives id 8192 and a
            // three-byte payload.
            int length = (header[2] << 24) | (header[3] << 16) | (header[4] << 8) | header[5];
            return new KeyValuePair<int, byte[]>((header[0] << 8) | header[1], Read(length));
        }

        private void Send(int id, byte[] data)
        {
            // HostToNetworkOrder makes BitConverter emit the length big-endian, matching what
            // ReadCommand parses; the id is cut to its low two bytes.
            byte[] length = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(data.Length));
            phone.Send(new byte[] { (byte)(id >> 8), (byte)id }.Concat(length).Concat(data).ToArray());
        }

        private static byte[] Contact(string display, string first, string last, string telephone)
        {
            List<byte> records = new List<byte>();
            string[] fields = { telephone, display, first, last };
            for (int type = 0; type < fields.Length; type++)
            {
                byte[] text = Encoding.UTF8.GetBytes(fields[type]);
                records.Add((byte)type);
                records.Add((byte)text.Length);
                records.AddRange(text);
            }
            return records.ToArray();
        }
    }
}
