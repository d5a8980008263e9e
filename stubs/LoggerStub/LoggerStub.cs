// The logger stand-in: a plain stand-in for the weather/soil data logger (a device), so that
// Plant's jobs run here. It is a Modbus RTU slave that keeps holding registers, input registers,
// coils, discrete inputs and record files in memory and answers functions 01, 02, 03, 04, 05, 06,
// 0F, 10, 14 and 15 for its station and for station 0. It is not the logger's firmware: writing
// a register only stores it.
//   LoggerStub listen PORT | connect HOST:PORT | com PATH   [ADDR=VALUE ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class LoggerStub
{
    public readonly byte Station;
    public readonly ushort[] Holding = new ushort[65536], Input = new ushort[65536];
    public readonly bool[] Coils = new bool[65536], Inputs = new bool[65536];
    public readonly Dictionary<int, ushort[]> Files = new Dictionary<int, ushort[]>();

    public LoggerStub(byte station)
    {
        Station = station;
    }

    public static void Main(string[] args)
    {
        var stub = new LoggerStub(1);
        for (int i = 2; i < args.Length; i++)
        {
            string[] kv = args[i].Split('=');
            stub.Holding[Convert.ToInt32(kv[0], kv[0].StartsWith("0x") ? 16 : 10)] = (ushort)int.Parse(kv[1]);
        }
        if (args[0] == "listen")
            stub.Listen(int.Parse(args[1]));
        else if (args[0] == "connect")
            stub.Connect(args[1].Split(':')[0], int.Parse(args[1].Split(':')[1]));
        else
            stub.Com(args[1]);
        Console.WriteLine("logger stand-in, station " + stub.Station + ": " + args[0] + " " + args[1]);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Accepts masters on 127.0.0.1:port (0 takes a free port) and returns the port.</summary>
    public int Listen(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Run(() =>
        {
            while (true) Serve(listener.AcceptTcpClient());
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Connects to a master that listens, trying again for ten seconds, as a logger's modem does.</summary>
    public void Connect(string host, int port)
    {
        for (int i = 0; ; i++)
        {
            try
            {
                Serve(new TcpClient(host, port));
                return;
            }
            catch (SocketException)
            {
                if (i == 50) throw;
                Thread.Sleep(200);
            }
        }
    }

    public void Com(string path)
    {
        var port = new SerialPort(path, 9600, Parity.None, 8, StopBits.One);
        port.Open();
        Run(() => Serve(port.BaseStream, ms =>
        {
            for (int t = 0; t < ms && port.BytesToRead == 0; t++) Thread.Sleep(1);
            return port.BytesToRead > 0;
        }));
    }

    void Serve(TcpClient client)
    {
        Run(() => Serve(client.GetStream(), ms => client.Client.Poll(ms * 1000, SelectMode.SelectRead)));
    }

    static void Run(ThreadStart job)
    {
        new Thread(job) { IsBackground = true }.Start();
    }

    /// <summary>A request is the bytes up to 20 ms of silence.</summary>
    void Serve(Stream link, Func<int, bool> more)
    {
        var request = new List<byte>();
        try
        {
            for (int b; (b = link.ReadByte()) >= 0; request.Clear())
            {
                request.Add((byte)b);
                while (more(20) && (b = link.ReadByte()) >= 0) request.Add((byte)b);
                byte[] reply = Answer(request.ToArray());
                if (reply != null) link.Write(reply, 0, reply.Length);
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>The reply to one request frame, or null when it is not for this station or its CRC is wrong.</summary>
    public byte[] Answer(byte[] q)
    {
        // Station 0 is answered like the stub's own station, while a Modbus slave sends no reply
        // to a broadcast.
        if (q.Length < 4 || basic.CRC16(q, 0, q.Length) != 0 || (q[0] != Station && q[0] != 0)) return null;
        var r = new List<byte> { q[0], q[1] };
        int a = q[2] << 8 | q[3], n = q.Length > 5 ? q[4] << 8 | q[5] : 0;
        lock (this)
        {
            try
            {
                switch (q[1])
                {
                    case 0x01:
                    case 0x02:
                        bool[] bits = q[1] == 0x01 ? Coils : Inputs;
                        r.Add((byte)((n + 7) / 8));
                        for (int i = 0; i < n; i += 8)
                        {
                            int v = 0;
                            for (int j = 0; j < 8 && i + j < n; j++) if (bits[a + i + j]) v |= 1 << j;
                            r.Add((byte)v);
                        }
                        break;
                    case 0x03:
                    case 0x04:
                        ushort[] regs = q[1] == 0x03 ? Holding : Input;
                        // The quantity is not limited, so the byte count wraps above 127
                        // registers; Modbus allows at most 125 per read and answers more with
                        // exception 03.
                        r.Add((byte)(n * 2));
                        for (int i = 0; i < n; i++) Word(r, regs[a + i]);
                        break;
                    case 0x05:
                        // Any value with high byte 0xFF turns the coil on and any other value
                        // turns it off; Modbus accepts only FF00 and 0000 and answers other values
                        // with exception 03.
                        Coils[a] = q[4] == 0xFF;
                        r.AddRange(new[] { q[2], q[3], q[4], q[5] });
                        break;
                    case 0x06:
                        Holding[a] = (ushort)n;
                        r.AddRange(new[] { q[2], q[3], q[4], q[5] });
                        break;
                    case 0x0F:
                        for (int i = 0; i < n; i++) Coils[a + i] = (q[7 + i / 8] >> (i % 8) & 1) != 0;
                        r.AddRange(new[] { q[2], q[3], q[4], q[5] });
                        break;
                    case 0x10:
                        if (q.Length != 9 + q[6]) return null; // the CRC must follow the data
                        for (int i = 0; i < n; i++) Holding[a + i] = (ushort)(q[7 + i * 2] << 8 | q[8 + i * 2]);
                        r.AddRange(new[] { q[2], q[3], q[4], q[5] });
                        break;
                    case 0x14:
                        r.Add(0);
                        for (int s = 3; s < 3 + q[2]; s += 7)
                        {
                            int len = q[s + 5] << 8 | q[s + 6];
                            ushort[] file = File(q[s + 1] << 8 | q[s + 2]);
                            r.Add((byte)(1 + len * 2));
                            r.Add(6);
                            for (int i = 0; i < len; i++) Word(r, file[(q[s + 3] << 8 | q[s + 4]) + i]);
                        }
                        r[2] = (byte)(r.Count - 3);
                        break;
                    case 0x15:
                        for (int s = 3; s < 3 + q[2]; s += 7 + (q[s + 5] << 8 | q[s + 6]) * 2)
                        {
                            ushort[] file = File(q[s + 1] << 8 | q[s + 2]);
                            for (int i = 0; i < (q[s + 5] << 8 | q[s + 6]); i++)
                                file[(q[s + 3] << 8 | q[s + 4]) + i] = (ushort)(q[s + 7 + i * 2] << 8 | q[s + 8 + i * 2]);
                        }
                        r = new List<byte>(q);
                        r.RemoveRange(q.Length - 2, 2);
                        break;
                    default:
                        r = new List<byte> { q[0], (byte)(q[1] | 0x80), 1 };
                        break;
                }
            }
            catch (IndexOutOfRangeException)
            {
                r = new List<byte> { q[0], (byte)(q[1] | 0x80), 2 };
            }
        }
        r.AddRange(new byte[2]);
        byte[] reply = r.ToArray();
        long crc = basic.CRC16(reply, 0, reply.Length - 2);
        reply[reply.Length - 2] = (byte)(crc % 256);
        reply[reply.Length - 1] = (byte)(crc / 256);
        return reply;
    }

    ushort[] File(int number)
    {
        if (!Files.ContainsKey(number)) Files[number] = new ushort[65536];
        return Files[number];
    }

    static void Word(List<byte> r, ushort v)
    {
        r.Add((byte)(v >> 8));
        r.Add((byte)v);
    }
}
