// Stand-in for the OSC asset OscSimpl (Open Sound Control over UDP): OscIn receives messages on a port and calls the methods mapped to
// their addresses on the main thread, OscOut sends messages to a port on this machine, OscMessage/OscTimeTag hold the data.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

/// <summary>An OSC time tag: seconds since 1900-01-01 (UTC) in 32.32 fixed point.</summary>
public struct OscTimeTag
{
	private static readonly DateTime epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	public ulong value;

	public OscTimeTag(ulong value)
	{
		this.value = value;
	}

	public DateTime time
	{
		get { return epoch.AddSeconds((value >> 32) + (value & 0xFFFFFFFFUL) / 4294967296.0); }
	}

	public override string ToString()
	{
		return time.ToString("o");
	}
}

/// <summary>An OSC message: an address and its arguments (int, float, string, byte[], long, double, bool, char, OscTimeTag).</summary>
public class OscMessage
{
	public string address;
	public List<object> args = new List<object>();

	public OscMessage(string address, params object[] args)
	{
		this.address = address;
		this.args.AddRange(args);
	}

	public override string ToString()
	{
		StringBuilder sb = new StringBuilder(address);
		foreach (object a in args)
		{
			sb.Append(' ').Append(a);
		}
		return sb.ToString();
	}

	// ---- encoding ----

	private static void WritePadded(List<byte> buffer, byte[] bytes)
	{
		buffer.AddRange(bytes);
		int pad = 4 - bytes.Length % 4;
		for (int i = 0; i < pad && pad < 4; i++)
		{
			buffer.Add(0);
		}
	}

	private static void WriteString(List<byte> buffer, string s)
	{
		byte[] raw = Encoding.UTF8.GetBytes(s);
		byte[] withNull = new byte[raw.Length + 1];
		Array.Copy(raw, withNull, raw.Length);
		WritePadded(buffer, withNull);
	}

	private static void WriteBigEndian(List<byte> buffer, byte[] bytes)
	{
		if (BitConverter.IsLittleEndian)
		{
			Array.Reverse(bytes);
		}
		buffer.AddRange(bytes);
	}

	public byte[] ToBytes()
	{
		StringBuilder tags = new StringBuilder(",");
		List<byte> data = new List<byte>();
		foreach (object a in args)
		{
			if (a is int)
			{
				tags.Append('i');
				WriteBigEndian(data, BitConverter.GetBytes((int)a));
			}
			else if (a is float)
			{
				tags.Append('f');
				WriteBigEndian(data, BitConverter.GetBytes((float)a));
			}
			else if (a is string)
			{
				tags.Append('s');
				WriteString(data, (string)a);
			}
			else if (a is byte[])
			{
				byte[] blob = (byte[])a;
				tags.Append('b');
				WriteBigEndian(data, BitConverter.GetBytes(blob.Length));
				WritePadded(data, blob);
			}
			else if (a is long)
			{
				tags.Append('h');
				WriteBigEndian(data, BitConverter.GetBytes((long)a));
			}
			else if (a is double)
			{
				tags.Append('d');
				WriteBigEndian(data, BitConverter.GetBytes((double)a));
			}
			else if (a is bool)
			{
				tags.Append((bool)a ? 'T' : 'F');
			}
			else if (a is char)
			{
				tags.Append('c');
				WriteBigEndian(data, BitConverter.GetBytes((int)(char)a));
			}
			else if (a is OscTimeTag)
			{
				tags.Append('t');
				WriteBigEndian(data, BitConverter.GetBytes(((OscTimeTag)a).value));
			}
			else
			{
				throw new ArgumentException("OSC cannot send a " + (a == null ? "null" : a.GetType().Name));
			}
		}
		List<byte> packet = new List<byte>();
		WriteString(packet, address);
		WriteString(packet, tags.ToString());
		packet.AddRange(data);
		return packet.ToArray();
	}

	// ---- decoding ----

	private static byte[] ReadBigEndian(byte[] packet, ref int pos, int count)
	{
		byte[] bytes = new byte[count];
		Array.Copy(packet, pos, bytes, 0, count);
		pos += count;
		if (BitConverter.IsLittleEndian)
		{
			Array.Reverse(bytes);
		}
		return bytes;
	}

	private static string ReadString(byte[] packet, ref int pos, int end)
	{
		int start = pos;
		while (pos < end && packet[pos] != 0)
		{
			pos++;
		}
		string s = Encoding.UTF8.GetString(packet, start, pos - start);
		pos = start + ((pos - start) / 4 + 1) * 4;
		return s;
	}

	/// <summary>Adds the messages of a packet (a message or a bundle of them) to the list.</summary>
	public static void Parse(byte[] packet, int start, int end, List<OscMessage> into)
	{
		int pos = start;
		string address = ReadString(packet, ref pos, end);
		if (address == "#bundle")
		{
			pos += 8;
			while (pos + 4 <= end)
			{
				int size = BitConverter.ToInt32(ReadBigEndian(packet, ref pos, 4), 0);
				Parse(packet, pos, Math.Min(end, pos + size), into);
				pos += size;
			}
			return;
		}
		OscMessage message = new OscMessage(address);
		string tags = pos < end ? ReadString(packet, ref pos, end) : ",";
		for (int i = 1; i < tags.Length; i++)
		{
			switch (tags[i])
			{
				case 'i':
					message.args.Add(BitConverter.ToInt32(ReadBigEndian(packet, ref pos, 4), 0));
					break;
				case 'f':
					message.args.Add(BitConverter.ToSingle(ReadBigEndian(packet, ref pos, 4), 0));
					break;
				case 's':
					message.args.Add(ReadString(packet, ref pos, end));
					break;
				case 'b':
					int length = BitConverter.ToInt32(ReadBigEndian(packet, ref pos, 4), 0);
					byte[] blob = new byte[length];
					Array.Copy(packet, pos, blob, 0, length);
					pos += (length + 3) / 4 * 4;
					message.args.Add(blob);
					break;
				case 'h':
					message.args.Add(BitConverter.ToInt64(ReadBigEndian(packet, ref pos, 8), 0));
					break;
				case 'd':
					message.args.Add(BitConverter.ToDouble(ReadBigEndian(packet, ref pos, 8), 0));
					break;
				case 't':
					message.args.Add(new OscTimeTag(BitConverter.ToUInt64(ReadBigEndian(packet, ref pos, 8), 0)));
					break;
				case 'c':
					message.args.Add((char)BitConverter.ToInt32(ReadBigEndian(packet, ref pos, 4), 0));
					break;
				case 'T':
					message.args.Add(true);
					break;
				case 'F':
					message.args.Add(false);
					break;
			}
		}
		into.Add(message);
	}
}

/// <summary>Receives OSC messages on a UDP port; each message whose address is mapped calls its method in Update.</summary>
public class OscIn : MonoBehaviour
{
	private readonly Dictionary<string, Action<OscMessage>> mappings = new Dictionary<string, Action<OscMessage>>();
	private readonly Queue<OscMessage> received = new Queue<OscMessage>();
	private UdpClient client;

	public bool Open(int port)
	{
		Close();
		try
		{
			client = new UdpClient(new IPEndPoint(IPAddress.Any, port));
		}
		catch (SocketException e)
		{
			Debug.LogWarning("OscIn could not open port " + port + ": " + e.Message);
			return false;
		}
		client.BeginReceive(OnReceive, client);
		return true;
	}

	public void Close()
	{
		if (client != null)
		{
			client.Close();
			client = null;
		}
	}

	public void Map(string address, Action<OscMessage> method)
	{
		Action<OscMessage> existing;
		mappings.TryGetValue(address, out existing);
		mappings[address] = existing + method;
	}

	private void OnReceive(IAsyncResult result)
	{
		UdpClient source = (UdpClient)result.AsyncState;
		byte[] packet;
		try
		{
			IPEndPoint from = null;
			packet = source.EndReceive(result, ref from);
		}
		catch (ObjectDisposedException)
		{
			return;
		}
		catch (SocketException)
		{
			return;
		}
		List<OscMessage> messages = new List<OscMessage>();
		try
		{
			OscMessage.Parse(packet, 0, packet.Length, messages);
		}
		catch (Exception e)
		{
			Debug.LogWarning("OscIn dropped a malformed packet: " + e.Message);
		}
		lock (received)
		{
			foreach (OscMessage m in messages)
			{
				received.Enqueue(m);
			}
		}
		if (client == source)
		{
			source.BeginReceive(OnReceive, source);
		}
	}

	private void Update()
	{
		while (true)
		{
			OscMessage message;
			lock (received)
			{
				if (received.Count == 0)
				{
					return;
				}
				message = received.Dequeue();
			}
			Action<OscMessage> method;
			if (mappings.TryGetValue(message.address, out method) && method != null)
			{
				method(message);
			}
		}
	}

	private void OnDestroy()
	{
		Close();
	}
}

/// <summary>Sends OSC messages over UDP to a port on a remote host (this machine unless told otherwise).</summary>
public class OscOut : MonoBehaviour
{
	private UdpClient client;
	private IPEndPoint target;

	public bool Open(int port, string remoteIpAddress = "127.0.0.1")
	{
		Close();
		IPAddress address;
		if (!IPAddress.TryParse(remoteIpAddress, out address))
		{
			Debug.LogWarning("OscOut: not an IP address: " + remoteIpAddress);
			return false;
		}
		target = new IPEndPoint(address, port);
		client = new UdpClient();
		return true;
	}

	public void Close()
	{
		if (client != null)
		{
			client.Close();
			client = null;
		}
	}

	public void Send(OscMessage message)
	{
		if (client == null)
		{
			return;
		}
		byte[] packet = message.ToBytes();
		try
		{
			client.Send(packet, packet.Length, target);
		}
		catch (SocketException e)
		{
			Debug.LogWarning("OscOut could not send " + message.address + ": " + e.Message);
		}
	}

	public void Send(string address, params object[] args)
	{
		Send(new OscMessage(address, args));
	}

	private void OnDestroy()
	{
		Close();
	}
}

/// <summary>Opens an OSC port on an object: reuses the given component or adds one.</summary>
public static class OscSimplUtils
{
	public static OscIn Open(int port, OscIn oscIn, GameObject owner)
	{
		if (oscIn == null)
		{
			oscIn = owner.AddComponent<OscIn>();
		}
		oscIn.Open(port);
		return oscIn;
	}

	public static OscOut Open(int port, OscOut oscOut, GameObject owner)
	{
		if (oscOut == null)
		{
			oscOut = owner.AddComponent<OscOut>();
		}
		oscOut.Open(port);
		return oscOut;
	}
}
