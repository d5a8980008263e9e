/*
 * Checks the basic helpers: the CRC used on Modbus frames, packed dates, byte-to-register packing,
 * hex text, number extraction, writing tables to tab-separated files and the debug log. The tests
 * use local data and temporary files.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class BasicTests
{
    [Fact]
    public void Crc16OfModbusFrameGivesKnownChecksumAndZeroOverWholeFrame()
    {
        // A Modbus read of one register at 0 from station 1, ending in its CRC low byte first. A
        // CRC taken over a whole frame, its own CRC included, is 0; this is the check that
        // ComPlant.Send applies.
        byte[] frame = { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A };
        long crc = basic.CRC16(frame, 0, 6);
        Assert.Equal(0x84, crc % 256);
        Assert.Equal(0x0A, crc / 256);
        Assert.Equal(0, basic.CRC16(frame, 0, 8));
    }

    [Fact]
    public void PackedDatesComeBackAndBadFieldsGive2000()
    {
        DateTime t = new DateTime(2026, 12, 13, 8, 5, 59);
        // A date survives Data2Long and Long2Date. Below, a value with year 26, month 0, day 13
        // and nothing below bit 22 gives 2000-01-01 rather than an error.
        Assert.Equal(t, basic.Long2Date(basic.Data2Long(t)));
        // month 0
        Assert.Equal(new DateTime(2000, 1, 1), basic.Long2Date(((26L << 4 | 0) << 5 | 13) << 22));
    }

    [Fact]
    public void DateByteSplitsAPackedDateIntoItsFields()
    {
        byte[] b = basic.DateByte(basic.Data2Long(new DateTime(2026, 12, 13, 8, 5, 59)));
        // Seven bytes, from seconds up to the two-digit year, then 0.
        Assert.Equal(new byte[] { 59, 5, 8, 13, 12, 26, 0 }, b);
    }

    [Fact]
    public void ByteRegisterPackingKeepsAnOddLastByte()
    {
        // Bytes pair low first, so 34 12 becomes 0x1234. The odd 7F stays alone as 0x007F, so
        // packing back adds a 0 byte.
        long[] regs = basic.BYTE2INT(new byte[] { 0x34, 0x12, 0x7F });
        Assert.Equal(new long[] { 0x1234, 0x7F }, regs);
        Assert.Equal(new byte[] { 0x34, 0x12, 0x7F, 0 }, basic.INT2BYTE(regs));
    }

    [Fact]
    public void HexTextGoesBothWays()
    {
        byte[] b = basic.StrToHex("01A0ff", 0, 0);
        Assert.Equal(new byte[] { 0x01, 0xA0, 0xFF }, b);
        // Each byte becomes two upper-case digits and a space, starting at the given offset and
        // running for the given count.
        Assert.Equal("01 A0 FF ", basic.Hex2Str(b, 0, 3));
        Assert.Equal("A0 FF ", basic.Hex2Str(b, 1, 2));
    }

    [Fact]
    public void GetStringNumJoinsDigitsSignAndPoint()
    {
        // Only digits, '-' and '.' are kept, so "a-1b2.5" becomes "-12.5", and text without them
        // gives 0. Under de-DE, whose decimal mark is a comma, "12.5" must still give 12.5.
        Assert.Equal(-12.5, basic.GetStringNum("a-1b2.5"));
        Assert.Equal(0, basic.GetStringNum("温度"));
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(12.5, basic.GetStringNum("12.5"));
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    static string[] ReadBack(string file)
    {
        return File.ReadAllLines(file, System.Text.Encoding.Default);
    }

    [Fact]
    public void TablesGoToFilesAndBetweenListViewAndDataTable()
    {
        string file = Path.GetTempFileName();
        var dt = new DataTable();
        dt.Columns.Add("时间");
        dt.Columns.Add("空气温度");
        dt.Rows.Add("2026-12-13 08:00:00", "23.5");
        dt.Rows.Add("2026-12-13 09:00:00", "-1.0");
        string msg = "";
        Assert.True(basic.Datatable2File(dt, file, ref msg));
        Assert.Equal(new[] { "时间\t空气温度\t", "2026-12-13 08:00:00\t23.5\t", "2026-12-13 09:00:00\t-1.0\t" }, ReadBack(file));

        var lv = new ListView();
        basic.DataTable2ListView(dt, lv);
        Assert.True(basic.Listview2File(lv, file));
        Assert.Equal(new[] { "时间\t空气温度\t", "2026-12-13 08:00:00\t23.5\t", "2026-12-13 09:00:00\t-1.0\t" }, ReadBack(file));

        var back = new DataTable();
        Assert.True(basic.Listview2Datatable(lv, back, ref msg));
        Assert.Equal(new[] { "时间", "空气温度" }, new[] { back.Columns[0].ColumnName, back.Columns[1].ColumnName });
        Assert.Equal(2, back.Rows.Count);
        Assert.Equal("-1.0", back.Rows[1]["空气温度"]);

        var grid = new DataGridView();
        // Keeps the grid to the two added rows; the null cell is expected to come out as empty
        // text.
        grid.AllowUserToAddRows = false;
        grid.Columns.Add("a", "站号");
        grid.Columns.Add("b", "数据");
        grid.Rows.Add(1, 12.3);
        grid.Rows.Add(2, null);
        Assert.True(basic.DataGrid2File(grid, file));
        Assert.Equal(new[] { "站号\t数据\t", "1\t12.3\t", "2\t\t" }, ReadBack(file));
        File.Delete(file);
    }

    [Fact]
    public void DebugTxtWritesOneLineACall()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        string old = Environment.GetEnvironmentVariable("TEMP");
        // DebugTXT is expected to write debug.txt in the folder that TEMP names, so a fresh folder
        // must hold exactly one line ending in tab, step, tab, message.
        Environment.SetEnvironmentVariable("TEMP", dir);
        try
        {
            basic.DebugTXT("读取", "ok");
            string[] lines = File.ReadAllLines(dir + "\\debug.txt");
            Assert.Single(lines);
            Assert.EndsWith("\t读取\tok", lines[0]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TEMP", old);
        }
    }
}
