/*
 * Carries Plant's request frames to the logger over a serial port or a TCP connection. Open picks
 * the transport from m_ConnMode, keeps its stream in link and a byte-count function in available,
 * and registers the plant in my.m_plant. Send then writes each frame to link and collects the
 * reply. ClosePlant releases whatever Open created.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace 数据采集中心V5
{
    /// <summary>
    /// 记录仪的通讯连接：串口、TCP客户端或TCP服务器（等待记录仪连入）。
    /// </summary>
    class ComPlant : Plant
    {
        SerialPort port;
        TcpListener listener;
        TcpClient client;
        Stream link;
        /// <summary>
        /// Counts the bytes waiting on the open transport, so Send can poll without blocking.
        /// </summary>
        Func<int> available;

        /// <summary>
        /// COM: port is the serial port name (9600 baud, 8N1); TCP_Client: "host:port";
        /// TCP_Server: the TCP port to listen on until the logger connects.
        /// </summary>
        public bool Open(string port, ref string msg)
        {
            try
            {
                if (m_ConnMode == ConnectMode.COM)
                {
                    this.port = new SerialPort(port, 9600, Parity.None, 8, StopBits.One);
                    this.port.Open();
                    link = this.port.BaseStream;
                    available = () => this.port.BytesToRead;
                }
                else
                {
                    if (m_ConnMode == ConnectMode.TCP_Client)
                    {
                        string[] hp = port.Split(':');
                        client = new TcpClient(hp[0], int.Parse(hp[1]));
                    }
                    else
                    {
                        listener = new TcpListener(IPAddress.Any, int.Parse(port));
                        listener.Start();
                        // Blocks until a logger connects; any mode other than COM and TCP_Client
                        // ends up here.
                        client = listener.AcceptTcpClient();
                    }
                    link = client.GetStream();
                    available = () => client.Available;
                }
            }
            catch (Exception ex)
            {
                msg += basic.L(my.Language, "打开连接失败:") + ex.Message + "\n";
                // Releases whatever was opened before the failure.
                ClosePlant();
                return false;
            }
            my.m_plant = this;
            return true;
        }

        protected override void Send(object sender, SendEventArgs e)
        {
            while (available() > 0) link.ReadByte();
            link.Write(e.arr, 0, e.arr.Length);
            Txcnt += e.arr.Length;
            int n = 0;
            DateTime end = DateTime.Now.AddMilliseconds(1000 + m_delay);
            while (n < e.stopbit && DateTime.Now < end)
            {
                if (available() > 0)
                    e.buff[n++] = (byte)link.ReadByte();
                else
                    Thread.Sleep(1);
            }
            Rxcnt += n;
            // A reply counts only with all stopbit bytes, a CRC of 0 over the whole frame
            // including its own CRC, and the station byte of the request.
            if (n < e.stopbit)
                e.msg += basic.L(my.Language, "通讯超时\n");
            else if (basic.CRC16(e.buff, 0, n) != 0 || e.buff[0] != e.arr[0])
                e.msg += basic.L(my.Language, "校验错误\n");
            else
                e.val = true;
        }

        public override bool ClosePlant()
        {
            if (port != null) port.Close();
            if (client != null) client.Close();
            if (listener != null) listener.Stop();
            return true;
        }
    }
}
