/*
 * Runs Plant's jobs through a ComPlant on a LoggerStub and checks what the stub's registers and
 * files hold or give back. xUnit makes a new instance for each test, so each test gets its own
 * stub and message text. Answering closes the confirmation dialogs that some jobs show.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using 数据采集中心V5;

public class PlantTests
{
    readonly LoggerStub stub = new LoggerStub(1);
    string msg = "";

    /// <summary>
    /// Sets the channel names directly, so decoding can be checked without Init.
    /// </summary>
    ComPlant Open(Plant.PVER ver, params string[] channels)
    {
        ComPlant plant = Link.Open(stub, ver);
        plant.m_Name = channels;
        plant.m_DataLen = channels.Length;
        return plant;
    }

    /// <summary>
    /// Values are cut to 16 bits, so -10 is stored as 0xFFF6.
    /// </summary>
    void Seed(int address, params int[] values)
    {
        for (int i = 0; i < values.Length; i++) stub.Holding[address + i] = (ushort)values[i];
    }

    [Fact]
    public void ReadRealGivesChannelValuesAndPosition()
    {
        ComPlant plant = Open(Plant.PVER.VER3, "空气温度", "风向");
        // VER3 reads one register per channel from 0x2A. -10 is expected as "-1.0" for 空气温度 and
        // 200 as 东北偏北 for 风向, and ReadReal leaves 1 in 0x6A.
        Seed(0x2A, -10, 200);
        Assert.True(plant.ReadReal(0, 0, ref msg), msg);
        Assert.Equal(new[] { "-1.0", "东北偏北" }, new[] { plant.m_AD[0], plant.m_AD[1] });
        Assert.Equal(1, stub.Holding[0x6A]);
        Assert.Equal("0/0", plant.m_GPS);

        plant = Open(Plant.PVER.VER4, "风速", "风向", "土壤湿度");
        // VER4 puts two 32-bit values, high word first, before the channels. The position text
        // shows them divided by 1,000,000: 0x0006B49D = 439453 gives 0.439453 and 116300000 gives
        // 116.3.
        Seed(0x2A, 0x06, 0xB49D, 116300000 >> 16, 116300000 & 0xFFFF, 123, 3500, 900);
        Assert.True(plant.ReadReal(0, 0, ref msg), msg);
        Assert.Equal(new[] { "1.2", "北风", "90.0" }, new[] { plant.m_AD[0], plant.m_AD[1], plant.m_AD[2] });
        Assert.Equal("0.439453/116.3", plant.m_GPS);
    }

    [Theory]
    [InlineData("VER3")]
    [InlineData("VER4")]
    public void SetTimeThenGetTimeGivesTheTimeBack(string version)
    {
        ComPlant plant = Open(Link.Ver(version));
        var dt = new DateTime(2025, 11, 29, 23, 59, 48);
        Assert.True(plant.SetTime(dt, ref msg), msg);
        DateTime back = DateTime.MinValue;
        Assert.True(plant.GetTime(ref back, ref msg), msg);
        Assert.Equal(dt, back);
    }

    [Fact]
    public void SaveStepIsKeptInFiveSecondUnits()
    {
        ComPlant plant = Open(Plant.PVER.VER3);
        long step = 0;
        // The step is kept in whole 5-second units, so 7 s comes back as 5.
        Assert.True(plant.SetSaveStep(7, ref msg), msg);
        Assert.True(plant.GetSaveStep(ref step, ref msg), msg);
        Assert.Equal(5, step);
    }

    long[] Record(DateTime time, params long[] values)
    {
        long id = basic.Data2Long(time);
        var r = new long[2 + values.Length];
        r[0] = id % 0x10000;
        r[1] = id / 0x10000;
        values.CopyTo(r, 2);
        return r;
    }

    [Fact]
    public void HistoryCountStartAndRecords()
    {
        ComPlant plant = Open(Plant.PVER.VER3, "风向", "空气温度");
        Seed(0x4A, 1, 8);
        long count = 0;
        Assert.True(plant.GetHistoryCount(ref count, ref msg), msg);
        // 1 and 8 form 0x10008 = 65544. Split into 4-register records at 2 bytes per register,
        // this gives 8193.
        Assert.Equal(0x10008 / 4 / 2, count);

        long[] header = { 2026, 12, 13, 10, 17, 42, 0, 3600 };
        // The header holds year, month, day, hour, minute, second, 0 and the step of 3600 s. The
        // start time is expected on the hour, 10:00:00, not 10:17:42.
        Assert.True(plant.WriteFile(1, 0x0f, 0xfff7, 8, ref header, ref msg), msg);
        Assert.True(plant.GetHistoryStartTime(ref msg), msg);
        Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0), plant.m_startTime);
        Assert.Equal(3600, plant.m_savestep);

        long[] record = Record(new DateTime(2026, 12, 13, 11, 0, 0), 900, 65526);
        // record 9000 is at register 36000: page 1, offset 3232
        Assert.True(plant.WriteFile(1, 1, 3232, 4, ref record, ref msg), msg);
        var ret = new string[4];
        Assert.True(plant.GetHistory(9000, ret, ref msg), msg);
        // 65526 is -10 as a signed 16-bit value and is expected as -1.0; 900 is expected as 东风.
        Assert.Equal(new[] { "2026-12-13 11:00:00", "0/0", "东风", "-1.0" }, ret);

        plant = Open(Plant.PVER.VER4, "空气温度");
        Seed(0x5F, 1, 14);
        Assert.True(plant.GetHistoryCount(ref count, ref msg), msg);
        // VER4 records take 7 registers: the time, two 32-bit position values and one channel. So
        // 0x1000E = 65550 gives 65550 / 7 / 2 = 4682.
        Assert.Equal(0x1000E / 7 / 2, count);
        record = Record(new DateTime(2026, 12, 13, 12, 0, 0), 0x06, 0xB49D, 116300000 >> 16, 116300000 & 0xFFFF, 235);
        Assert.True(plant.WriteFile(1, 0, 0, 7, ref record, ref msg), msg);
        Assert.True(plant.GetHistory(0, ret, ref msg), msg);
        Assert.Equal(new DateTime(2026, 12, 13, 12, 0, 0), DateTime.Parse(ret[0]));
        Assert.Equal("0.439453/116.3", ret[1]);
        Assert.Equal("23.5", ret[2]);

        plant.ClosePlant();
        // After ClosePlant the read must fail within five seconds rather than hang.
        Task<bool> read = Task.Run(() => plant.GetHistory(0, ret, ref msg));
        Assert.True(read.Wait(5000));
        Assert.False(read.Result);
    }

    /// <summary>
    /// A Windows Forms timer ticks on this thread's message loop, which the job's modal dialog
    /// keeps running. The tick answers the newest open form, which closes it with that result.
    /// </summary>
    static bool Answering(DialogResult answer, Func<bool> job)
    {
        var timer = new Timer { Interval = 300 };
        timer.Tick += (s, e) =>
        {
            Application.OpenForms[Application.OpenForms.Count - 1].DialogResult = answer;
            timer.Stop();
        };
        timer.Start();
        bool done = job();
        timer.Stop();
        return done;
    }

    [Fact]
    public void RebootAndClearDataWriteTheirCommands()
    {
        ComPlant plant = Open(Plant.PVER.VER3);
        Assert.True(plant.Reboot(ref msg), msg);
        // A VER3 reboot leaves 2 in 0x4F and 1 in 0x58.
        Assert.Equal(new ushort[] { 2, 1 }, new[] { stub.Holding[0x4F], stub.Holding[0x58] });

        Seed(0x4F, 0);
        Seed(0x58, 0);
        // Answering No leaves both registers untouched and ClearData returns false. Answering Yes
        // writes 1 to each; VER4 uses 0x62 and 0x6B instead.
        Assert.False(Answering(DialogResult.No, () => plant.ClearData(ref msg)));
        Assert.Equal(new ushort[] { 0, 0 }, new[] { stub.Holding[0x4F], stub.Holding[0x58] });
        Assert.True(Answering(DialogResult.Yes, () => plant.ClearData(ref msg)), msg);
        Assert.Equal(new ushort[] { 1, 1 }, new[] { stub.Holding[0x4F], stub.Holding[0x58] });

        plant.m_ver = Plant.PVER.VER4;
        Assert.True(Answering(DialogResult.Yes, () => plant.ClearData(ref msg)), msg);
        Assert.Equal(new ushort[] { 1, 1 }, new[] { stub.Holding[0x62], stub.Holding[0x6B] });
    }

    [Fact]
    public void PhoneAndSmsComeBackAsWritten()
    {
        ComPlant plant = Open(Plant.PVER.VER4);
        string phone = "";
        // A 12-character number comes back unchanged; the 10-character one is refused.
        Assert.True(plant.SetPhone(1, "013800138000", ref msg), msg);
        Assert.True(plant.GetPhone(1, ref phone, ref msg), msg);
        Assert.Equal("013800138000", phone);
        Assert.False(plant.SetPhone(1, "1380013800", ref msg));

        long jg = 0;
        string text = "";
        Assert.True(plant.SetSMS(2, 30, "空气温度过高，请检查", ref msg), msg);
        Assert.True(plant.GetSMS(2, ref jg, ref text, ref msg), msg);
        Assert.Equal(30, jg);
        Assert.Equal("空气温度过高，请检查", text);
    }

    [Fact]
    public void CalibrationComesBackAsWritten()
    {
        ComPlant plant = Open(Plant.PVER.VER3);
        // Sections headed [通道n], with tab-separated pairs and CRLF line ends, must come back
        // character for character. Writing also leaves 1 in 0x59.
        string table = "[通道1]\r\n100\t2.5\r\n200\t-1\r\n[通道2]\r\n300\t10\r\n", back = "";
        Assert.True(plant.WriteAdJust(table, ref msg), msg);
        Assert.Equal(1, stub.Holding[0x59]);
        Assert.True(plant.ReadAdJust(ref back, ref msg), msg);
        Assert.Equal(table, back);
    }

    [Fact]
    public void CoilsInputsAndRegisters()
    {
        ComPlant plant = Open(Plant.PVER.VER3);
        Assert.True(plant.Write1DO(1, 5, true, ref msg), msg);
        Assert.True(plant.ReadDO(1, 5, ref msg));
        Assert.False(plant.ReadDO(1, 6, ref msg));
        var bits = new bool[0];
        Assert.True(plant.Read2DO(1, 0, 8, ref bits, ref msg), msg);
        Assert.Equal(new[] { false, false, false, false, false, true, false, false }, bits);

        var coils = new[] { true, false, true, true, false, false, false, false, false, true };
        // Ten coils span two bytes of one 0F request and come back in order.
        Assert.True(plant.Write2DO(1, 16, 10, coils, ref msg), msg);
        Assert.True(plant.Read2DO(1, 16, 10, ref bits, ref msg), msg);
        Assert.Equal(coils, bits);

        stub.Inputs[3] = true;
        Assert.True(plant.ReadDI(1, 0, 4, ref bits, ref msg), msg);
        Assert.Equal(new[] { false, false, false, true }, new[] { bits[0], bits[1], bits[2], bits[3] });

        stub.Input[10] = 500;
        stub.Input[11] = 0x8001;
        var regs = new long[0];
        Assert.True(plant.ReadAI(1, 10, 2, ref regs, ref msg), msg);
        Assert.Equal(new long[] { 500, 0 }, new[] { regs[0], regs[1] });

        Assert.True(plant.Write1V(1, 0x100, -5, ref msg), msg);
        regs = new long[1];
        Assert.True(plant.Read2V(1, 0x100, 1, ref regs, ref msg), msg);
        // -5 is stored as 0xFFFB and reads back as that unsigned value.
        Assert.Equal(0xFFFB, regs[0]);

        // Write2V shows a dialog; answered No, it still returns true and both registers are
        // written.
        Assert.True(Answering(DialogResult.No, () => plant.Write2V(1, 0x200, new long[] { 7, -5 }, 2, ref msg)), msg);
        Assert.Equal(new ushort[] { 7, 0xFFFB }, new[] { stub.Holding[0x200], stub.Holding[0x201] });
    }
}
