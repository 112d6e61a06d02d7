// Stand-in for the alarm server that the web service connects to: a small replacement written
// from what the client sends and reads, not the real product. It keeps receivers, profiles and
// subscriptions in memory and reads receiver types, SCADA systems, running applications and ini
// values from its data file.
//
// Usage: AlarmServer.exe <port> <data file> [protocol version]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AlarmServer
{
    class Program
    {
        const int KeepAliveInterval = 3000;

        static readonly object DataLock = new object();
        static Dictionary<string, List<string[]>> Data;
        static int ProtocolVersion = 20;
        static readonly List<Entry> Receivers = new List<Entry>();
        static readonly List<Entry> Profiles = new List<Entry>();
        static readonly List<Client> Clients = new List<Client>();
        static int LastMessageHandle, LastEventId, LastClientId;

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: AlarmServer.exe <port> <data file> [protocol version]");
                return 2;
            }
            Data = LoadIni(args[1]);
            if (args.Length > 2)
                ProtocolVersion = int.Parse(args[2]);

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            // A restart may bind the port again while the last run's connections linger.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Console.WriteLine("Alarm server stand-in listening on 127.0.0.1:" + args[0] + ", protocol version " + ProtocolVersion);
            while (true)
            {
                Client client = new Client(listener.AcceptTcpClient(), Interlocked.Increment(ref LastClientId));
                lock (Clients)
                    Clients.Add(client);
                new Thread(client.Run) { IsBackground = true }.Start();
            }
        }

        // Sections keep their keys in file order; a key is looked up ignoring case.
        static Dictionary<string, List<string[]>> LoadIni(string path)
        {
            Dictionary<string, List<string[]>> sections = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
            List<string[]> section = null;
            foreach (string raw in File.ReadAllLines(path, Encoding.GetEncoding("ISO-8859-1")))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = new List<string[]>();
                    sections[line.Substring(1, line.Length - 2).Trim()] = section;
                }
                else if (section != null && !line.StartsWith(";") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    section.Add(new string[] { line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim() });
                }
            }
            return sections;
        }

        static List<string[]> Section(string name)
        {
            List<string[]> section;
            return Data.TryGetValue(name, out section) ? section : new List<string[]>();
        }

        static string IniValue(string section, string key, string defaultValue)
        {
            foreach (string[] pair in Section(section))
                if (pair[0].Equals(key, StringComparison.OrdinalIgnoreCase))
                    return pair[1];
            return defaultValue;
        }

        // A receiver or profile record. Only handle, name and enabled flag are decoded; the rest
        // is kept as it came.
        class Entry
        {
            public bool IsProfile;
            public int Handle;
            public string Name;
            public bool Enabled;
            public byte[] Rest;

            // The record as the client compresses it: a profile starts with Int16 handle, Int16
            // enabled, string name; a receiver with string name, Int16 enabled, Int16 handle.
            public static Entry Read(Reader r, bool isProfile, string name)
            {
                Entry e = new Entry { IsProfile = isProfile, Name = name };
                if (isProfile)
                {
                    r.Int16();
                    e.Enabled = r.Int16() != 0;
                    r.String();
                }
                else
                {
                    r.String();
                    e.Enabled = r.Int16() != 0;
                    r.Int16();
                }
                e.Rest = r.Rest();
                return e;
            }

            public void Write(Packet p)
            {
                p.Int32(Handle).String(Name);
                if (IsProfile)
                    p.Int16(Handle).Int16(Enabled ? -1 : 0).String(Name);
                else
                    p.String(Name).Int16(Enabled ? -1 : 0).Int16(Handle);
                p.Bytes(Rest);
            }
        }

        static Entry Find(List<Entry> list, int handle, string name)
        {
            return list.Find(e => handle == -1 ? e.Name.Equals(name, StringComparison.OrdinalIgnoreCase) : e.Handle == handle);
        }

        class Client
        {
            readonly TcpClient tcp;
            readonly NetworkStream stream;
            readonly int id;
            bool subscribed;

            public Client(TcpClient tcpClient, int clientId)
            {
                tcp = tcpClient;
                stream = tcp.GetStream();
                id = clientId;
            }

            public void Run()
            {
                Console.WriteLine("Client " + id + " connected");
                Timer keepAlive = new Timer(_ => Send(0, new Packet()), null, KeepAliveInterval, KeepAliveInterval);
                try
                {
                    Send(1, new Packet().Int16(ProtocolVersion));
                    byte[] header;
                    while ((header = ReadExactly(5)) != null)
                    {
                        byte[] payload = ReadExactly(new Reader(header, 1).Int32());
                        if (payload == null)
                            break;
                        Handle(header[0], new Reader(payload, 0));
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Client " + id + ": " + e.Message);
                }
                keepAlive.Dispose();
                lock (Clients)
                    Clients.Remove(this);
                tcp.Close();
                Console.WriteLine("Client " + id + " disconnected");
            }

            byte[] ReadExactly(int count)
            {
                byte[] buffer = new byte[count];
                for (int done = 0, n; done < count; done += n)
                {
                    n = stream.Read(buffer, done, count - done);
                    if (n <= 0)
                        return null;
                }
                return buffer;
            }

            void Send(int type, Packet p)
            {
                byte[] payload = p.ToArray();
                byte[] frame = new Packet().Bytes(new byte[] { (byte)type }).Int32(payload.Length).Bytes(payload).ToArray();
                lock (this)
                {
                    try
                    {
                        stream.Write(frame, 0, frame.Length);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Client " + id + ": sending failed: " + e.Message);
                    }
                }
            }

            void Handle(int type, Reader r)
            {
                Packet reply = new Packet();
                switch (type)
                {
                    case 0:
                        Console.WriteLine("Client " + id + " answered the connect test");
                        return;
                    case 140:
                        reply.Int32(Section("ReceiverTypes").Count);
                        foreach (string[] pair in Section("ReceiverTypes"))
                        {
                            string[] f = pair[1].Split('|');
                            reply.Int16(int.Parse(pair[0])).String(f[0]).String("").String(f[1]).Int16(int.Parse(f[2]))
                                 .String(f[3]).String(f[4]).String(f[5]).String("").String("").String("");
                        }
                        break;
                    case 141:
                        reply.Int32(Section("SCADASystems").Count);
                        foreach (string[] pair in Section("SCADASystems"))
                        {
                            string[] f = pair[1].Split('|');
                            reply.Int32(int.Parse(pair[0])).String(f[0]).String(f[1]);
                        }
                        break;
                    case 230:
                    case 200:
                        lock (DataLock)
                        {
                            List<Entry> list = type == 200 ? Profiles : Receivers;
                            reply.Int32(list.Count);
                            foreach (Entry e in list)
                                e.Write(reply);
                        }
                        break;
                    case 240:
                    case 210:
                        lock (DataLock)
                        {
                            List<Entry> list = type == 210 ? Profiles : Receivers;
                            int handle = r.Int32();
                            Entry e = Entry.Read(r, type == 210, r.String());
                            Entry old = handle == -1 ? null : Find(list, handle, null);
                            if (old != null)
                            {
                                e.Handle = handle;
                                list[list.IndexOf(old)] = e;
                            }
                            else
                            {
                                e.Handle = 1;
                                while (list.Exists(x => x.Handle == e.Handle))
                                    e.Handle++;
                                list.Add(e);
                            }
                            e.Write(reply);
                            Console.WriteLine((type == 210 ? "Profile " : "Receiver ") + e.Handle + " '" + e.Name + "' stored");
                        }
                        break;
                    case 241:
                    case 211:
                    case 221:
                    case 220:
                        lock (DataLock)
                        {
                            List<Entry> list = type == 211 || type == 220 ? Profiles : Receivers;
                            int handle = r.Int32();
                            string name = r.String();
                            reply.Int32(handle).String(name);
                            Entry e = Find(list, handle, name);
                            if (type == 241 || type == 211)
                            {
                                if (e != null)
                                    list.Remove(e);
                            }
                            else
                            {
                                int enable = r.Int16();
                                if (e != null)
                                    e.Enabled = enable != 0;
                                reply.Int16(enable);
                            }
                            Console.WriteLine((list == Profiles ? "Profile " : "Receiver ") + handle + " '" + name + "' " + (e == null ? "not found" : type == 241 || type == 211 ? "deleted" : e.Enabled ? "enabled" : "disabled"));
                        }
                        break;
                    case 250:
                        subscribed = r.Int16() != 0;
                        Console.WriteLine("Client " + id + (subscribed ? " subscribed to" : " unsubscribed from") + " alarm events");
                        return;
                    case 130:
                        {
                            string text = r.String();
                            int count = r.Int16();
                            r.Int32();
                            List<string> names = new List<string>();
                            for (int i = 0; i < count; i++)
                            {
                                r.Int32();
                                names.Add(r.String());
                            }
                            int handle = Interlocked.Increment(ref LastMessageHandle);
                            Console.WriteLine("Message " + handle + " to " + string.Join(", ", names) + ": " + text);
                            Send(133, new Packet().Int32(handle).String(text));
                            reply.String(text).Int32(handle).Int32(count);
                        }
                        break;
                    case 190:
                        Command(r.String());
                        return;
                    case 107:
                        {
                            string section = r.String(), key = r.String(), defaultValue = r.String();
                            reply.String(section).String(key).String(IniValue(section, key, defaultValue));
                        }
                        break;
                    case 109:
                        {
                            int index = r.Int32();
                            reply.Int32(index);
                            if (index == -1)
                            {
                                for (int i = 0; i < 32; i++)
                                    reply.Int32(IniValue("RunningApps", i.ToString(), "0") == "1" ? 1 : 0);
                            }
                            else
                                reply.Int32(IniValue("RunningApps", index.ToString(), "0") == "1" ? 1 : 0);
                        }
                        break;
                    default:
                        Console.WriteLine("Client " + id + ": packet type " + type + " is not handled");
                        return;
                }
                Send(type, reply);
            }

            // "TA:type|date|time|tag|area|category|name|description|status|system|" is an alarm
            // event for the subscribers; "AA:user" aborts all.
            static void Command(string command)
            {
                if (command.StartsWith("AA:"))
                {
                    Console.WriteLine("Abort all by '" + command.Substring(3) + "'");
                }
                else if (command.StartsWith("TA:"))
                {
                    string[] a = command.Substring(3).Split('|');
                    string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    string[] f = new string[19];
                    for (int i = 0; i < f.Length; i++)
                        f[i] = "";
                    f[0] = a[0];
                    f[1] = Interlocked.Increment(ref LastEventId).ToString();
                    f[2] = now;
                    f[3] = a[1] + " " + a[2];
                    f[4] = now;
                    f[5] = a[9];
                    Array.Copy(a, 3, f, 12, 6);
                    Console.WriteLine("Alarm event " + f[1] + ": " + string.Join("|", a));
                    Packet report = new Packet().String(string.Join("\u00FE", f));
                    lock (Clients)
                        foreach (Client c in Clients)
                            if (c.subscribed)
                                c.Send(251, report);
                }
                else
                {
                    Console.WriteLine("Unknown command: " + command);
                }
            }
        }

        // Big-endian Int16 and Int32; a string is an Int16 byte count and ISO-8859-1 bytes.
        class Packet
        {
            readonly MemoryStream data = new MemoryStream();

            public Packet Bytes(byte[] b)
            {
                data.Write(b, 0, b.Length);
                return this;
            }

            public Packet Int16(int v)
            {
                return Bytes(new byte[] { (byte)(v >> 8), (byte)v });
            }

            public Packet Int32(int v)
            {
                return Bytes(new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
            }

            public Packet String(string s)
            {
                byte[] b = Encoding.GetEncoding("ISO-8859-1").GetBytes(s);
                return Int16(b.Length).Bytes(b);
            }

            public byte[] ToArray()
            {
                return data.ToArray();
            }
        }

        class Reader
        {
            readonly byte[] data;
            int pos;

            public Reader(byte[] bytes, int position)
            {
                data = bytes;
                pos = position;
            }

            public int Int16()
            {
                pos += 2;
                return (short)(data[pos - 2] << 8 | data[pos - 1]);
            }

            public int Int32()
            {
                pos += 4;
                return data[pos - 4] << 24 | data[pos - 3] << 16 | data[pos - 2] << 8 | data[pos - 1];
            }

            public string String()
            {
                int length = Int16();
                pos += length;
                return Encoding.GetEncoding("ISO-8859-1").GetString(data, pos - length, length);
            }

            public byte[] Rest()
            {
                byte[] rest = new byte[data.Length - pos];
                Array.Copy(data, pos, rest, 0, rest.Length);
                pos = data.Length;
                return rest;
            }
        }
    }
}
