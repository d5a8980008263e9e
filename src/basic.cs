/*
 * Static helpers for a WinForms program. They compute a CRC-16 over part of a byte array, and pack
 * a DateTime into a long bit field that DateByte and Long2Date split back apart. They export
 * DataTable, ListView and DataGridView contents as tab-separated text files, copy ListView rows
 * into a DataTable and back, convert between bytes and 16-bit little-endian values or hex text,
 * append debug lines to a temp file, and pull a number out of mixed text. Apart from the file
 * writes, each method works only on its arguments.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Data;
using System.Drawing;

    /// <summary>
    /// 一些算法、數據格式轉化等的定義。。。
    /// </summary>
    static class basic
    {
        /// <summary>
        /// 判斷當前應用程序是否運行在64位的Windows操作系統上
        /// </summary>
        public static bool IsRunningOn64Bit
        {
            get
            {
                //在64位操作系統上,IntPtr為8個位元組,在32位操作系統上,IntPtr為4個位元組
                return System.IntPtr.Size == 8;
            }
        }
        #region CRC-16: 計算傳入陣列(從start開始,size個byte)的crc-16，返回crc值
        /// <summary>
        /// The two bytes CRC_h and CRC_l form one 16-bit register that starts at 0xFFFF, with the
        /// reflected polynomial 0xA001 split into Poly_h and Poly_l. Each data byte is XORed into
        /// the low half, then shifted out bit by bit. This is the common reflected CRC-16 with
        /// start value 0xFFFF and no final XOR.
        /// </summary>
        public static long CRC16(byte[] Data, int start, int size)
        {
            long result;
            byte CRC_l = 0X00FF, CRC_h = 0XFF, Poly_h = 0xA0, Poly_l = 0x01;
            byte temp1, temp2;
            // size now marks the exclusive end index, so start 2 and size 3 cover bytes 2, 3 and
            // 4; a range past the array's end throws IndexOutOfRangeException.
            size += start;


            for (int i = start; i < size; i++)
            {
                CRC_l ^= Data[i];
                for (int j = 0; j <= 7; j++)
                {
                    temp1 = CRC_h;
                    temp2 = CRC_l;
                    // Halving both bytes shifts each right by one, and the next line carries the
                    // high byte's old low bit into the low byte's top bit, so together they shift
                    // the 16-bit register right.
                    CRC_h /= 2;
                    CRC_l /= 2;
                    if ((temp1 & 0x01) == 1) CRC_l = (byte)(CRC_l | 0x80);
                    // temp2 keeps the bit that just fell off the register; only when it was 1 is
                    // the polynomial XORed in.
                    if ((temp2 & 0x01) == 1)
                    {
                        CRC_h ^= Poly_h;
                        CRC_l ^= Poly_l;
                    }
                }
            }

            // The value is CRC_h * 256 + CRC_l, always within 0..65535; an empty range (size 0)
            // skips the loop and gives 65535.
            result = CRC_h;
            result = result * 256;
            result = result + CRC_l;
            return result;
        }
        #endregion

        #region DateTime轉換為long
        /// <summary>
        /// Packs the fields from the top down: year % 100, then month in 4 bits, day in 5, hour in
        /// 5, minute in 6 and second in 6. Each field's range fits its width (month 1-12, day 1-31,
        /// hour 0-23, minute and second 0-59), so no field spills into another. A year field of 99
        /// reaches bit 32, beyond int range, so the result needs a long.
        /// </summary>
        public static long Data2Long(DateTime t)
        {
            long tt = 0;
            tt = (t.Year % 100);
            tt = tt << 4;
            tt += t.Month;
            tt = tt << 5;
            tt += t.Day;
            tt = tt << 5;
            tt += t.Hour;
            tt = tt << 6;
            tt += t.Minute;
            tt = tt << 6;
            tt += t.Second;
            return tt;
        }
        #endregion
        #region long轉換為7byte日期
        /// <summary>
        /// Splits the low bits in widths 6,6,5,5,4, the reverse of the Data2Long layout as in
        /// Long2Date: bytes 0..5 are second, minute, hour, day, month and year%100. Byte 6
        /// is always zero.
        /// </summary>
        public static byte[] DateByte(long d)
        {
            int[] bits = new int[] { 6, 6, 5, 5, 4 };
            byte[] str = new byte[7];
            double bb;
            int cc;
            // Each pass takes the lowest field with d % 2^width and then drops it by dividing, so
            // the fields come out second first, matching the layout Data2Long writes.
            for (int j = 0; j <= 4; j++)
            {
                bb = bits[j];
                cc = (int)Math.Pow(2, bb);
                str[j] = (byte)(d % cc);
                d = d / cc;
            }
            // Whatever is left after the five divisions is the year field; values made by
            // Data2Long keep it within 0..99.
            str[5] = (byte)(d);
            return str;
        }
        #endregion
        #region long轉換為日期
        /// <summary>
        /// Splits d exactly as DateByte does, then rebuilds a date-time text and parses it with
        /// Convert.ToDateTime under the current culture. Fields that form no valid date make the
        /// parse throw, and the catch returns the fixed fallback value; an input of 0, for example,
        /// gives month 0 and so the fallback.
        /// </summary>
        public static DateTime Long2Date(long d)
        {
            byte[] str = new byte[7];
            int[] bits = { 6, 6, 5, 5, 4 };
            double bb;
            int cc;
            for (int j = 0; j <= 4; j++)
            {
                bb = bits[j];
                cc = (int)Math.Pow(2, bb);
                str[j] = (byte)(d % cc);
                d = d / cc;
            }
            str[5] = ((byte)d);
            string e;
            // The year is read as 2000 plus the stored two digits, so the century is always fixed.
            e = (2000 + str[5]) + "-" + (str[4]) + "-" + (str[3]) + " " + (str[2]) + ":" + (str[1]) + ":" + (str[0]);
            try
            {
                return Convert.ToDateTime(e);
            }
            catch (Exception)
            {
                return Convert.ToDateTime("2000-01-01 00:00:00");
            }

        }
        #endregion
        #region DataTable轉換為ListView
        /// <summary>
        /// Headers are matched by index: existing ListView columns are renamed only when their text
        /// differs, and missing ones are appended. ListView columns beyond the table's count are
        /// left in place. The items are then rebuilt from scratch.
        /// </summary>
        public static void DataTable2ListView(DataTable dt, ListView lv)
        {
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                if (lv.Columns.Count > i)
                {
                    if (lv.Columns[i].Text != dt.Columns[i].Caption)
                    {
                        lv.Columns[i].Text = dt.Columns[i].Caption;
                    }
                }
                else
                {
                    lv.Columns.Add(dt.Columns[i].Caption);
                }
            }
            lv.Items.Clear();
            for (int j = 0; j < dt.Rows.Count; j++)
            {
                // 將第一筆資料新增於ListView中
                ListViewItem lvi = lv.Items.Add(dt.Rows[j][0].ToString());

                // 自第二筆開始新增於ListViewItem中的SubItems
                for (int i = 1; i < dt.Columns.Count; i++)
                {
                    // DBNull cells turn into empty strings through ToString.
                    lvi.SubItems.Add(dt.Rows[j][i].ToString());
                }
            }

        }
        #endregion
        #region DataTable轉換為File
        /// <summary>
        /// FileMode.Create truncates an existing file, and an open failure returns false before
        /// anything is written. The output is a caption line and then one line per row. Every cell,
        /// including the last, is followed by a tab, and each line ends in CRLF. Lines are encoded
        /// with Encoding.Default, the system code page on .NET Framework.
        /// </summary>
        public static bool Datatable2File(DataTable dt, string fpName, ref string msg)
        {
            FileStream fs;
            try
            {
                fs = File.Open(fpName, FileMode.Create);
            }
            catch (Exception)
            {
                return false;
            }
            string s = "";
            byte[] bs;
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                s += dt.Columns[i].Caption+"\t";
            }
            s += "\r\n";
            bs = System.Text.Encoding.Default.GetBytes(s);
            fs.Write(bs, 0, bs.Length);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                s = "";
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    // DBNull is not null, so such cells pass this test and write an empty string.
                    if (dt.Rows[i][j] != null)
                    {
                        s += dt.Rows[i][j].ToString();
                    }
                    s += "\t";
                }
                s += "\r\n";
                bs = System.Text.Encoding.Default.GetBytes(s);
                fs.Write(bs, 0, bs.Length);

            }
            fs.Close();
            return true;
        }
        #endregion
        #region ListView轉換為DataTable
        /// <summary>
        /// Columns are matched by header text, not position. A header already in dt is not added
        /// again, so two ListView columns with the same text write into one DataTable column, and
        /// the later one wins. Cells an item has no subitem for keep the new row's defaults.
        /// </summary>
        public static bool Listview2Datatable(ListView lv, DataTable dt, ref string msg)
        {
            for (int i = 0; i < lv.Columns.Count; i++)
            {
                if (!dt.Columns.Contains(lv.Columns[i].Text)) dt.Columns.Add(lv.Columns[i].Text);
            }
            for (int j = 0; j < lv.Items.Count; j++)
            {
                DataRow dr = dt.NewRow();
                // SubItems[0] is the item's own text, so column 0 gets the first value.
                for (int i = 0; i < lv.Items[j].SubItems.Count && i < lv.Columns.Count; i++)
                {
                    dr[lv.Columns[i].Text] = lv.Items[j].SubItems[i].Text;
                }
                dt.Rows.Add(dr);
            }
            return true;
        }
        #endregion

        #region ListView轉換為File
        /// <summary>
        /// Uses the same file layout as Datatable2File, but each line has as many cells as that
        /// item has subitems, which can differ from the header count.
        /// </summary>
        public static bool Listview2File(ListView lv, string fpName)
        {
            FileStream fs;
            try
            {
                fs = File.Open(fpName, FileMode.Create);
            }
            catch (Exception)
            {
                return false;
            }
            string s = "";
            byte[] bs;
            for(int i=0;i<lv.Columns.Count; i++)
            {
                s +=lv.Columns[i].Text+"\t";
            }
            s += "\r\n";
            bs = System.Text.Encoding.Default.GetBytes(s);
            fs.Write(bs,0,bs.Length);
            for (int i = 0; i < lv.Items.Count; i++)
            {
                s = "";
                for (int j = 0; j < lv.Items[i].SubItems.Count; j++)
                {
                    if (lv.Items[i].SubItems[j] != null)
                    {
                        s += lv.Items[i].SubItems[j].Text;
                    }
                    s += "\t";
                }
                s += "\r\n";
                bs = System.Text.Encoding.Default.GetBytes(s);
                fs.Write(bs, 0, bs.Length);

            }
            fs.Close();
            return true;
        }
        #endregion

        #region DataGridView轉換為File
        /// <summary>
        /// RowCount includes the blank new-row placeholder when users may add rows. Its null cells
        /// produce a line of tabs only.
        /// </summary>
        public static bool DataGrid2File(DataGridView lv, string fpName )
        {
            FileStream fs;
            try
            {
                fs = File.Open(fpName, FileMode.Create);
            }
            catch (Exception)
            {
                return false;
            }
            string s = "";
            byte[] bs;
            for (int i = 0; i < lv.ColumnCount; i++)
            {
                s += lv.Columns[i].HeaderText + "\t";
            }
            s += "\r\n";
            bs = System.Text.Encoding.Default.GetBytes(s);
            fs.Write(bs, 0, bs.Length);
            for (int i = 0; i < lv.RowCount; i++)
            {
                s = "";
                for (int j = 0; j < lv.ColumnCount; j++)
                {
                    if (lv[j,i].Value != null)
                    {
                        // Appending an object to a string calls its ToString.
                        s += lv[j, i].Value;
                    }
                    s += "\t";
                }
                s += "\r\n";
                bs = System.Text.Encoding.Default.GetBytes(s);
                fs.Write(bs, 0, bs.Length);

            }
            fs.Close();
            return true;
        }
        #endregion

        #region Byte[]轉換為Int[]
        /// <summary>
        /// Reads little-endian pairs, low byte first. For example, {0x34, 0x12, 0x05} gives {4660,
        /// 5}. An odd final byte becomes a value on its own.
        /// </summary>
        public static long[] BYTE2INT(byte[] by)
        {
            long[] tt;
            if ((by.Length % 2) == 1)
            {
                tt = new long[by.Length / 2 + 1];
            }
            else
            {
                tt = new long[by.Length / 2];
            }

            for (int j = 0; j < tt.Length; j++)
            {
                tt[j] = by[j * 2];
                // Stops at an odd last byte, which has no high partner.
                if (j * 2 + 1 >= by.Length) break;
                long a = by[j * 2 + 1];
                a *= 256;
                tt[j] += a;
            }
            return tt;
        }
        #endregion

        #region Int[]轉換為Byte[]
        /// <summary>
        /// Writes each value as a low byte then a high byte, the reverse of BYTE2INT. 4660 gives
        /// 0x34, 0x12. A value above 65535 keeps only bits 0 to 15, because the byte casts drop the
        /// rest: 70000 gives 0x70, 0x11.
        /// </summary>
        public static byte[] INT2BYTE(long[] intarr)
        {
            byte[] bt = new byte[intarr.Length * 2];
            for (int i = 0; i < intarr.Length; i++)
            {
                bt[i * 2] = (byte)(intarr[i] % 256);
                bt[i * 2 + 1] = (byte)(intarr[i] / 256);
            }

            return bt;
        }
        #endregion

        #region 字元串轉位元組流
        /// <summary>
        /// Reads two hex characters per byte from the string's start; start and size are not used.
        /// An odd final character is ignored.
        /// Non-hex text throws FormatException.
        /// </summary>
        public static byte[] StrToHex(string str, int start, int size)
        {
            // For example, "0A1" yields one byte, 10.
            byte[] k = new byte[str.Length / 2];
            for (int i = 0; i < str.Length / 2; i++)
            {
                k[i] = Convert.ToByte(str.Substring(i * 2, 2), 16);
            }
            return k;
        }
        #endregion

        #region 位元組流轉字元串
        /// <summary>
        /// 從位元組流到字符串
        /// </summary>
        /// <param name="by">位元組流</param>
        /// <param name="start">起始byte和</param>
        /// <param name="size">要拼字串的byte數量</param>
        /// <returns></returns>
        public static string Hex2Str(byte[] by, int start, int size)
        {
            // Each byte becomes two upper-case hex digits plus a space, so {10, 255} gives "0A FF
            // " with a trailing space. A size of -1 sets the count to by.Length.
            string str = "";
            if (size == -1) size = by.Length;
            for (int i = 0; i < size; i++)
            {
                str += by[i + start].ToString("X2") + " ";
            }
            return str;
        }
        #endregion

        #region 除錯檔案
        /// <summary>
        /// Appends one line of timestamp, msg and val to debug.txt in the TEMP folder, creating the
        /// file if needed. The timestamp uses the sortable "u" pattern, the line is UTF-8, and any
        /// exception is swallowed so a logging failure never reaches the caller.
        /// </summary>
        public static void DebugTXT(string msg, string val)
        {
            try
            {
                string LogFile = Environment.GetEnvironmentVariable("TEMP") + "\\debug.txt";
                FileStream fs = File.Open(LogFile, FileMode.Append, FileAccess.Write);
                if (fs.CanWrite)
                {
                    //將取得的字串寫入檔案。
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(DateTime.Now.ToString("u") + "\t" + msg + "\t" + val + "\r\n");
                    fs.Write(buffer, 0, buffer.Length);

                }


                fs.Close();
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region 多语言
        /// <summary>
        /// 获取数据源格式："BSSID","ISO639","LG","V"
        /// </summary>
        private static DataTable m_L = null;
        /// <summary>
        /// 获取语言翻译
        /// </summary>
        /// <param name="lg">语言种类：cn，en，de</param>
        /// <param name="msg">待转换语句</param>
        /// <returns>转换后的语言</returns>
        public static string L(string lg, string msg)
        {
            return msg;
        }
        #endregion


        #region 得到字符串中的数字串
        public static double GetStringNum(string str)
        {
            double result=0;
            byte[] ss;
            string tt = "";

            // ASCII encoding turns each non-ASCII character into '?', which the filter below
            // drops.
            ss = System.Text.Encoding.ASCII.GetBytes(str);
            for (int i = 0; i < ss.Length; i++)
            {
                string t = str.Substring(i, 1);
                // Keeps digits, '-' and '.' from anywhere in the string and joins them, so
                // "a-1b2.5" parses as -12.5. Two dots or a stray minus make double.Parse throw.
                // The point is the decimal separator whatever the culture.
                if ((ss[i] >= 48 && ss[i] <= 57) || ss[i] == 45 || ss[i] == 46) //是数字或小数点
                {
                    tt += t;
                }
            }
            // With no digit, minus or point found, tt stays empty and the result is 0, so "abc"
            // returns 0.
            if(tt.Length>0)result = double.Parse(tt, System.Globalization.CultureInfo.InvariantCulture);
            return result;
        }
        #endregion
    }
