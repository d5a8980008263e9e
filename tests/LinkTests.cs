/*
 * Tests ComPlant links end to end: a serial run against the frm发生器 form across a null-modem pair,
 * TCP client and server runs against LoggerStub, and the failures for no reply, bad CRC, wrong
 * station and refused connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using 数据采集中心V5;

public class LinkTests
{
    static T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    static T Pumped<T>(Func<T> job)
    {
        Task<T> t = Task.Run(job);
        // Keeps this thread's message loop running while the job waits on the serial port, so a
        // form shown on this thread can still handle its events.
        while (!t.IsCompleted) { Application.DoEvents(); Thread.Sleep(5); }
        return t.Result;
    }

    [Fact]
    public void VirtualSensorAnswersAComPlantOnTheNullModem()
    {
        // NULLMODEM holds two port names joined by a space; the form takes the first and the plant
        // takes the second.
        string[] ports = (Environment.GetEnvironmentVariable("NULLMODEM") ?? "").Split(' ');
        Assert.True(ports.Length == 2, "run under stubs/nullmodem/nullmodem.sh");
        Control.CheckForIllegalCrossThreadCalls = true;
        var form = new frm发生器();
        form.Show();
        Field<ComboBox>(form, "comboBox1").Text = ports[0];
        DataGridView grid = Field<DataGridView>(form, "dataGridView1");
        // The reads below expect 12.3 back as 123 and -5 as 0xFFCE, which is -50 in 16-bit two's
        // complement. They expect no answer for the row whose last cell is false.
        grid.Rows.Add("温度", "1", "258", "12.3", true);
        grid.Rows.Add("温度2", "1", "259", "-5", true);
        grid.Rows.Add("湿度", "1", "260", "7", false);
        Button button = Field<Button>(form, "button1");
        button.PerformClick();
        Assert.Equal("停止", button.Text);

        var plant = new ComPlant { m_ConnMode = Plant.ConnectMode.COM };
        string msg = "";
        Assert.True(plant.Open(ports[1], ref msg), msg);
        var v = new long[1];
        Assert.True(Pumped(() => plant.Read2V(1, 258, 1, ref v, ref msg)), msg);
        Assert.Equal(123, v[0]);
        Assert.True(Pumped(() => plant.Read2V(1, 259, 1, ref v, ref msg)), msg);
        Assert.Equal(0xFFCE, v[0]);
        Assert.False(Pumped(() => plant.Read2V(1, 260, 1, ref v, ref msg)));
        Assert.Contains("通讯超时", msg);
        plant.ClosePlant();

        button.PerformClick();
        Assert.Equal("启动", button.Text);
        form.Close();
    }

    [Theory]
    [InlineData("VER3")]
    [InlineData("VER4")]
    public void WriteSNThenInitGivesNameIdAndChannels(string version)
    {
        Plant.PVER ver = Link.Ver(version);
        ComPlant plant = Link.Open(new LoggerStub(1), ver);
        var id = new DateTime(2026, 12, 13, 8, 30, 15);
        string msg = "";
        Assert.True(plant.WriteSN("气象站1", "空气温度,风向,CO2", id, ref msg), msg);
        // Opened only so the last assertion can show that my.m_plant follows the latest Open and
        // that Open alone leaves isconn false.
        var fresh = Link.Open(new LoggerStub(1), ver);
        Assert.False(fresh.isconn);

        // Cleared so the check below proves that Init read the name back.
        plant.m_pName = "";
        Assert.True(plant.Init(ref msg), msg);
        Assert.Equal("气象站1", plant.m_pName);
        Assert.Equal(id, plant.m_ID);
        Assert.Equal(3, plant.m_DataLen);
        Assert.Equal(new[] { "空气温度", "风向", "CO2" }, plant.m_Name);
        Assert.True(plant.isconn);
        Assert.Same(fresh, my.m_plant);
    }

    [Fact]
    public void InitStopsAtALoggerWithoutChannelList()
    {
        var stub = new LoggerStub(1);
        ComPlant plant = Link.Open(stub, Plant.PVER.VER3);
        string msg = "";
        Assert.True(plant.WriteSN("站", "风速", DateTime.Now, ref msg), msg);
        // 0xFFFF in the VER3 count register is the no-names mark, so Init must stop with
        // ReadName's message.
        stub.Holding[0x2017] = 0xFFFF;
        Assert.False(plant.Init(ref msg));
        Assert.Contains("通道名称", msg);
    }

    [Fact]
    public void TcpServerModeTalksToTheLoggerThatConnects()
    {
        int port = Link.FreePort();
        var plant = new ComPlant { m_ConnMode = Plant.ConnectMode.TCP_Server, m_zhan = 1 };
        string msg = "";
        // Open blocks in AcceptTcpClient until the stub connects, so it runs on a task. Connect
        // retries every 200 ms for about ten seconds.
        Task<bool> open = Task.Run(() => plant.Open(port.ToString(), ref msg));
        var stub = new LoggerStub(1);
        stub.Holding[0x2A] = 235;
        stub.Connect("127.0.0.1", port);
        Assert.True(open.Result, msg);
        var v = new long[1];
        Assert.True(plant.Read2V(1, 0x2A, 1, ref v, ref msg), msg);
        Assert.Equal(235, v[0]);
        plant.ClosePlant();
    }

    [Fact]
    public void LinkErrorsGiveFalseAndAMessage()
    {
        string msg = "";
        var v = new long[1];
        ComPlant silent = Link.Open(new LoggerStub(1), Plant.PVER.VER3);
        // The stub answers only station 1, so this 8-byte request times out with nothing received.
        Assert.False(silent.Read2V(2, 0x2A, 1, ref v, ref msg));
        Assert.Contains("通讯超时", msg);
        Assert.Equal(8, silent.Txcnt);
        Assert.Equal(0, silent.Rxcnt);

        // A peer that answers any request with a fixed frame
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The CRC bytes start as 0, so the first read fails its check. The task sends this same
        // array, so filling in the CRC below changes every later answer.
        byte[] reply = { 0x01, 0x03, 0x02, 0x00, 0x7B, 0x00, 0x00 };
        Task.Run(() =>
        {
            var c = listener.AcceptTcpClient().GetStream();
            while (c.Read(new byte[64], 0, 64) > 0) c.Write(reply, 0, reply.Length);
        });
        var plant = new ComPlant { m_ConnMode = Plant.ConnectMode.TCP_Client };
        Assert.True(plant.Open("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, ref msg));
        msg = "";
        Assert.False(plant.Read2V(1, 0x2A, 1, ref v, ref msg));
        Assert.Contains("校验错误", msg);

        long crc = basic.CRC16(reply, 0, 5);
        reply[5] = (byte)(crc % 256);
        reply[6] = (byte)(crc / 256);
        Assert.True(plant.Read2V(1, 0x2A, 1, ref v, ref msg));
        Assert.Equal(0x7B, v[0]);
        msg = "";
        // The fixed answer carries station 1, so a request to station 2 fails the station check,
        // which is reported as a CRC error.
        Assert.False(plant.Read2V(2, 0x2A, 1, ref v, ref msg));
        Assert.Contains("校验错误", msg);

        msg = "";
        // Nothing listens on a port that was just freed, so connecting fails and Open returns
        // false with a message.
        Assert.False(new ComPlant { m_ConnMode = Plant.ConnectMode.TCP_Client }.Open("127.0.0.1:" + Link.FreePort(), ref msg));
        Assert.NotEqual("", msg);
    }
}
