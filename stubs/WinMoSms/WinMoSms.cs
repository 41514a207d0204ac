// Stand-in for WinMoSms.exe, the helper program that SMS Sender installs on the Windows Mobile phone.
// Run in the phone's folder as "WinMoSms.exe host port cookie": it connects back to WindowsSms's ProtocolServer,
// serves the phone's contacts from Contacts.txt (a line each: DisplayName;FirstName;LastName;Telephone)
// and sends each SMS by appending it to Messages.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

class WinMoSms
{
    const ushort CONTACTS_STREAM = 0x8001;
    static Socket server;

    static void Main(string[] args)
    {
        server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        server.Connect(args[0], int.Parse(args[1]));
        server.Send(Encoding.UTF8.GetBytes(args[2]));
        try
        {
            Read(1);
            while (true)
            {
                byte[] header = Read(6);
                int command = (header[0] << 8) | header[1];
                byte[] body = Read((header[2] << 24) | (header[3] << 16) | (header[4] << 8) | header[5]);
                if (command == 8192)
                {
                    SendContacts();
                }
                else if (command == 4096)
                {
                    SendSms(body);
                }
                else if (command != 0)
                {
                    Answer(0xffff, new byte[0]);
                }
            }
        }
        catch (EndOfStreamException)
        {
        }
        catch (SocketException)
        {
        }
    }

    static void SendContacts()
    {
        Answer(0, new byte[] { CONTACTS_STREAM >> 8, CONTACTS_STREAM & 0xff });
        foreach (string line in File.ReadAllLines("Contacts.txt"))
        {
            string[] fields = line.Split(';');
            if (fields.Length < 4)
            {
                continue;
            }
            List<byte> records = new List<byte>();
            string[] byType = { fields[3], fields[0], fields[1], fields[2] };
            for (int type = 0; type < byType.Length; type++)
            {
                byte[] text = Encoding.UTF8.GetBytes(byType[type].Trim());
                records.Add((byte)type);
                records.Add((byte)text.Length);
                records.AddRange(text);
            }
            Answer(CONTACTS_STREAM, records.ToArray());
        }
        Answer(CONTACTS_STREAM, new byte[0]);
    }

    static void SendSms(byte[] body)
    {
        int count = (body[0] << 8) | body[1];
        int pos = 2;
        List<string> recipients = new List<string>();
        for (int i = 0; i < count; i++)
        {
            int length = body[pos++];
            recipients.Add(Encoding.UTF8.GetString(body, pos, length));
            pos += length;
        }
        string text = Encoding.UTF8.GetString(body, pos, body.Length - pos);
        for (int i = 0; i < count; i++)
        {
            if (recipients[i].IndexOfAny("0123456789".ToCharArray()) == -1)
            {
                List<byte> error = new List<byte> { (byte)(i >> 8), (byte)i };
                error.AddRange(Encoding.UTF8.GetBytes("No telephone number in \"" + recipients[i] + "\""));
                Answer(1, error.ToArray());
                return;
            }
        }
        foreach (string recipient in recipients)
        {
            File.AppendAllText("Messages.txt", "To " + recipient + ": " + text + "\n");
        }
        Answer(0, new byte[0]);
    }

    static void Answer(int id, byte[] data)
    {
        byte[] message = new byte[6 + data.Length];
        message[0] = (byte)(id >> 8);
        message[1] = (byte)id;
        for (int i = 0; i < 4; i++)
        {
            message[2 + i] = (byte)(data.Length >> (24 - 8 * i));
        }
        data.CopyTo(message, 6);
        server.Send(message);
    }

    static byte[] Read(int count)
    {
        byte[] buffer = new byte[count];
        for (int done = 0; done < count; )
        {
            int received = server.Receive(buffer, done, count - done, SocketFlags.None);
            if (received == 0)
            {
                throw new EndOfStreamException();
            }
            done += received;
        }
        return buffer;
    }
}
