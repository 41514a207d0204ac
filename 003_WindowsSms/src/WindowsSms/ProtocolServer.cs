using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace WindowsSms
{
	/// <summary>
	/// Serves one device connection guarded by an 8-character cookie. Frames are a 2-byte
	/// network-order id, a 4-byte network-order length, then the body. Responses are matched to
	/// requests in FIFO order.
	/// </summary>
	internal class ProtocolServer
	{
		Socket server;
		Socket client;

		IPAddress local;
		int port;
		volatile bool hasServer;
		volatile bool hasClient;
		volatile bool run;

		string cookie;

		static int FIRST_PORT = 8222;
		static RandomNumberGenerator random = RandomNumberGenerator.Create();
		static TimeSpan pingInterval = new TimeSpan(0, 2, 0);
		static TimeSpan connectionTimeout = new TimeSpan(0, 5, 0);

		volatile Queue<Command> commandQueue;
		EventWaitHandle sendevent;
		object sendlock;

		ExtendedHandler stream_handler;
		ushort stream_id;
		object extended;
		Queue<ResponseHandler> response_dispatchers;
		public ProtocolServer()
		{
			hasServer = hasClient = run = false;
			sendlock = new object();
			sendevent = new AutoResetEvent(false);
			commandQueue = new Queue<Command>();

			stream_handler = null;
			extended = new object();
			response_dispatchers = new Queue<ResponseHandler>();
		}
		/// <summary>
		/// This method determines a local ip address and a hopefully free port and starts listening for an incoming connection.
		/// A few checks are made:
		/// Only one active connection at any one time. 
		/// A magic cookie is generated to prevent other devices to steal our connection
		/// </summary>
		internal void Start()
		{
			this.local = GetLocalAddress();
			server = new Socket(local.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 60000); //60 seconds
			hasServer = true;
			hasClient = false;
			this.cookie = GetMagicCookie();
			// Bind has to happen before Listen. GetParameters reports the cookie and port set
			// here.
			port = SetupServer();

			// Backlog of one: only a single pending connection is queued.
			server.Listen(1);
		}
		public void Stop()
		{
			if (hasServer)
				server.Close();

			if (hasClient)
				client.Close();

			hasClient = hasServer = run = false;
			sendevent.Set();
		}
		/// <summary>
		/// Returns the information a device needs to connect to us.
		/// </summary>
		/// <returns></returns>
		public EndpointParameters GetParameters()
		{
			return new EndpointParameters(local.ToString(), port.ToString(), cookie);
		}
		public bool WaitForHandshake()
		{
			try
			{
				// Any previous client is closed, so only one connection is active at a time.
				if (hasClient)
					client.Close();

				client = server.Accept();
				hasClient = true;
				client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 30000); //30 seconds
				byte[] buf = new byte[8];
				ReadAll(client, buf, 0, 8);
				if (!ConnectionMgr.DEBUG)
				{
					// The cookie uses ASCII letters and digits only, so its UTF-8 form is exactly
					// the 8 bytes compared.
					byte[] refbuf = Encoding.UTF8.GetBytes(cookie);
					for (int i = 0; i < 8; i++)
						if (buf[i] != refbuf[i])
							return false;
				}
				// A single zero byte acknowledges the handshake.
				byte[] okb = new byte[1];
				return (client.Send(okb) == 1);
			}
			catch (SocketException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			return false;
		}
		/// <summary>
		/// This method implements a command-response messaging system.
		/// Requests and Responses correspond to each other, so that a response can be propery dispatched.
		/// This method therefore _alwys_ has to be called if a request is made. Otherwise responses will not be dispatched.
		/// </summary>
		internal void MainLoop()
		{
			run = true;
			//start sendloop
			Thread newthr = new Thread(new ThreadStart(this.SendLoop));
			newthr.Start();
			//at this point, main thread receives incoming messages and then dispatches responses.
			DateTime lastMessage = DateTime.Now;
			if (hasClient)
			{
				// The receive timeout is four times connectionTimeout (20 minutes), so a single
				// blocking receive spans several ping intervals.
				client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 4 * (int)connectionTimeout.TotalMilliseconds);
				//prevent application from blocking indefinetely on dead connection.
				try
				{
					while (run)
					{
						try
						{
							ReceivedMessage rm = GetNextMessage();
							lastMessage = DateTime.Now;
							DispatchMessage(rm);
						}
							//We get a timeout if the "device" goes out of range without disconnecting
						catch (TimeoutException)
						{
							TimeSpan d = DateTime.Now - lastMessage;
							if (d > connectionTimeout) //implies that client pinged. thus we know the connection is still alive.
								return;
							else
								continue;
						}
					}
				}
					//either no exception no connection or something went wrong.
					//whatever the cause, stop everything.
				catch (SocketException)
				{
					return;
				}
				finally
				{
					// Stop also signals sendevent, so the send thread wakes, sees run is false and
					// exits.
					Stop();
				}
			}
		}
		#region Requests
		public void SendSms(MessagingCallback mh, string[] tel_nbers, string body)
		{
			byte[][] tels = new byte[tel_nbers.Length][];
			//sizeof(number_of_recipients) + sum(sizeof(recipients)) + sizeof(body)
			int length = 2 + 1 * tel_nbers.Length;
			for (int i = 0; i < tels.Length; i++)
			{
				tels[i] = Encoding.UTF8.GetBytes(tel_nbers[i]);
				length += tels[i].Length;
			}
			byte[] body_b = Encoding.UTF8.GetBytes(body);
			length += body_b.Length;
			byte[] buffer = new byte[length];
			int pos = 0;
			//number of tels
			Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)tel_nbers.Length)), buffer, 2);
			pos += 2;
			for (int i = 0; i < tels.Length; i++)
			{
				int tel_length = tels[i].Length;
				buffer[pos++] = (byte)tel_length;
				Array.Copy(tels[i], 0, buffer, pos, tel_length);
				pos += tel_length;
			}
			Array.Copy(body_b, 0, buffer, pos, body_b.Length);
			Command command = new Command();
			command.empty = false;
			command.data_length = pos + body_b.Length;
			command.buffer = buffer;
			command.command_id = 4096;
			// The command and its handler are queued under one lock, so handlers stay in the order
			// of the requests they answer.
			lock (response_dispatchers)
			{
				EnqueueCommand(command);
				response_dispatchers.Enqueue(new SmsSendingResponse(mh));
			}
		}
		public void RequestContacts(ContactsCallback cc)
		{
			Command command = new Command();
			command.empty = true;
			command.command_id = 8192;
			lock (response_dispatchers)
			{
				EnqueueCommand(command);
				response_dispatchers.Enqueue(new ContactsResponse(cc, this));
			}
		}
		public void RequestContacts(ContactsCallback cc, string restrict)
		{
			Command command = new Command();
			command.empty = false;
			command.command_id = 8193;
			byte[] b_restrict = Encoding.UTF8.GetBytes(restrict);
			int length = b_restrict.Length;
			byte[] buffer = new byte[2 + length];
			// Payload: the 2-byte network-order length of the UTF-8 filter, then the filter bytes.
			Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)length)), buffer, 2);
			Array.Copy(b_restrict, 0, buffer, 2, length);
			command.data_length = 2 + length;
			command.buffer = buffer;
			lock (response_dispatchers)
			{
				EnqueueCommand(command);
				response_dispatchers.Enqueue(new ContactsResponse(cc, this));
			}
		}
		#endregion
		public void SetExtended(ushort ext_id, ExtendedHandler eh)
		{
			lock (extended)
			{
				stream_handler = eh;
				stream_id = ext_id;
			}
		}

		private void DispatchMessage(ReceivedMessage rm)
		{
			// Ids 0x8000-0x80ff are stream messages. Only the id chosen by SetExtended is
			// delivered; other stream ids are dropped.
			if (IsStream(rm.object_id))
			{
				lock (extended)
				{
					if ((rm.object_id == stream_id) && stream_handler != null)
						stream_handler.Emessage(rm);
				}
			}
			else
			{
				// Any non-stream message ends the current stream. The handler is cleared before
				// Interrupted is called, so it is notified only once.
				lock (extended)
				{
					if (stream_handler != null)
					{
						ExtendedHandler h = stream_handler;
						stream_handler = null;
						h.Interrupted();
					}
				}
				// Ids above 0x8000 that fall outside the stream range are out-of-band and consume
				// no response handler.
				if (rm.object_id > 0x8000) //exceptional cases
				{
					if (rm.object_id == 0xfffe) //textmessage
					{
						Console.WriteLine(Encoding.UTF8.GetString(rm.buffer, rm.data_offset, rm.data_length));
					}
					if (rm.object_id == 0xffff) //not implemented
					{
						Console.WriteLine("The helper app reported that a requested feature is not implemented.");
					}
					return;
				}
				else
				{
					lock (response_dispatchers)
					{
						// A response that arrives with no waiting handler is dropped.
						if (response_dispatchers.Count > 0)
						{
							ResponseHandler rh = response_dispatchers.Dequeue();
							rh.Message(rm);
						}
					}
				}
			}
		}
		private bool IsStream(ushort t)
		{
			return (t >= 0x8000) && (t <= 0x80ff);
		}
		/*
		 * This thread implements some sort of send buffer. To prevent the message dispatch thread from blocking because
		 * we get interrupted in the middle of sending, we queue up all commands and send them using a seperate thread.
		 */
		private void SendLoop()
		{
			DateTime last = DateTime.Now;
			try
			{
				while (run)
				{
					Command cmd;
					lock (sendlock)
					{
						if (commandQueue.Count > 0)
							cmd = commandQueue.Dequeue();
						else
							cmd = null;
					}
					if (cmd != null)
					{
						SendCommand(cmd);
						last = DateTime.Now;
						// Skips the wait, so queued commands go out back to back.
						continue;
					}
					else
					{
						// A ping (id 0, no body) is queued only after pingInterval passes with
						// nothing sent.
						if ((DateTime.Now - last) > pingInterval)
							DoPing();
					}
					// Wakes early when a command is enqueued or Stop is called.
					sendevent.WaitOne(pingInterval);
				}
			}
			catch (SocketException)
			{
				Stop();
				return;
			}
		}
		#region Transmission
		private void EnqueueCommand(Command c)
		{
			lock (sendlock)
			{
				commandQueue.Enqueue(c);
			}
			sendevent.Set();
		}
		private void SendCommand(Command cmd)
		{
			byte[] buffer;
			if (!cmd.empty)
				buffer = new byte[cmd.data_length + 6];
			else
				buffer = new byte[6];

			// Header: a 2-byte id and a 4-byte length, both in network order. An empty command
			// sends its data_length, which stays 0 unless set.
			Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)cmd.command_id)), buffer, 2);
			Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(cmd.data_length)), 0, buffer, 2, 4);
			if (!cmd.empty)
				Array.Copy(cmd.buffer, 0, buffer, 6, cmd.data_length);

			client.Send(buffer);
		}
		private void DoPing()
		{
			Command cmd = new Command();
			cmd.empty = true;
			cmd.command_id = 0;
			EnqueueCommand(cmd);
		}
		/* 
		 * Minimal size for a command/request is 6 bytes. The ID is a network ordered short
		 * (two bytes) while the size parameter is a network ordered 32bit word. After that we have the body of
		 * the command, or the vital parameters, whichever.
		 */
		private ReceivedMessage GetNextMessage()
		{
			byte[] buffer = new byte[512];
			ReadAll(client, buffer, 0, 6);
			ushort command_id = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 0));
			int command_len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 2));

			// Bodies of 10000 bytes or more are rejected. Smaller ones reuse the 512-byte buffer
			// when they fit, with the body starting at offset 6.
			if (command_len < 10000) //larger than 10kb possibly broken packet.
			{
				if (command_len + 6 > buffer.Length)
					buffer = new byte[command_len + 6];
				if (command_len > 0)
				{
					ReadAll(client, buffer, 6, command_len);
				}
				return new ReceivedMessage(buffer, command_len, command_id);
			}
			else
				throw new Exception("Too big msg");
		}
		#endregion
		#region Little Helpers
		private static void ReadAll(Socket s, byte[] buffer, int start, int count)
		{
			int totalReceived = 0;
			do
			{
				int received = s.Receive(buffer, start + totalReceived, count - totalReceived, SocketFlags.None);
				// Receive returns 0 once the peer has closed the connection. This is turned into a
				// SocketException, so callers treat it as a dropped link.
				if (received == 0)
					throw new SocketException();

				totalReceived += received;
			}
			while (totalReceived < count);
		}
		private static IPAddress GetLocalAddress()
		{
			// Getting the ipcs of the multiplexing interfaces
			// we move thruogh the whole list until we are at a local interface, or we find nothing.
			IPHostEntry IpHostEntry = Dns.GetHostEntry(Dns.GetHostName());
			// Stays IPv6Loopback when the host has no IPv4 address.
			IPAddress result = IPAddress.IPv6Loopback; //just for the sake of initialization
			foreach (IPAddress addr in IpHostEntry.AddressList)
			{
				if (addr.AddressFamily == AddressFamily.InterNetwork)
				{
					result = addr;
					break;
				}
			}
			return result;
		}
		private string GetMagicCookie()
		{
			string alpha = "abcdefghijklmnopqrstuvwxyz0123456789";

			int length = alpha.Length;
			string magicCookie = "";
			for (int i = 0; i < 8; i++)
			{
				int j = NextIndex(length);

				magicCookie += alpha[j];
			}
			return magicCookie;
		}
		private static int NextIndex(int max)
		{
			byte[] b = new byte[1];
			// Rejection sampling avoids modulo bias. With max 36 the limit is 252, so bytes
			// 252-255 are redrawn and each index maps to 7 of the 252 accepted values.
			int limit = 256 - (256 % max);
			do
			{
				random.GetBytes(b);
			}
			while (b[0] >= limit);
			return b[0] % max;
		}

		private int SetupServer()
		{
			// Tries ports 8222, 8223 and 8224 in turn and returns the first one that binds.
			for (int i = 0; i < 3; i++)
			{
				int lport = FIRST_PORT + i;
				IPEndPoint ep = new System.Net.IPEndPoint(IPAddress.Any, lport);
				try
				{
					server.Bind(ep);
					return lport;
				}
				catch (SocketException)
				{
				}
			}
			throw new Exception("No ports are available.");
		}
		#endregion
	}
}
