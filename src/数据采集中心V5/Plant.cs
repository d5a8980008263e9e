/*
 * Talks to a data logger in Modbus RTU frames, turning its registers into a name and ID, live
 * readings, clock time, history records, phone numbers, SMS texts and calibration tables.
 * Low-level helpers such as Read2V, Write2V and ReadFile build each frame and pass it through
 * SendData to the virtual Send, which here always fails, so a derived class must supply the
 * transport. Most methods branch on m_ver, as VER3 and VER4 differ in addresses and record
 * layouts, and address station m_zhan. ReadReal and GetHistory index m_Name per channel up to
 * m_DataLen, so both must be set first.
 */
using System;
using Microsoft.VisualBasic;
using System.Text;
using System.Windows.Forms;
using System.Threading;

namespace 数据采集中心V5
{
    partial class Plant
    {
        /***************通讯系统*******************/
        const String tongdao = "未知,空气温度,空气湿度,光照,风速,风向,土壤温度,土壤湿度,大气压力,总辐射,雨量,盐分,光合有效辐射,净辐射,反辐射,PH,露点,溶解氧,重量含水,未分配,CO2,叶面温度,硬度";
        public enum ConnectMode { COM, TCP_Client, TCP_Server };
        /// <summary>
        /// Selects the register map. Most methods that branch on it fall back, for any other value,
        /// to appending an unsupported-version message and returning false.
        /// </summary>
        public enum PVER { VER3, VER4 };
        /// <summary>
        /// Set to the local time of the last successful ReadReal.
        /// </summary>
        public DateTime m_lastADTime;
        /// <summary>
        /// Channel names, indexed 0 to m_DataLen-1; ReadReal and the VER3 branch of GetHistory show
        /// a channel named "风向" as a compass name through FX instead of a number.
        /// </summary>
        public string[] m_Name;
        /// <summary>
        /// Live readings as display strings, filled by ReadReal for indexes 0 to m_DataLen-1, so
        /// m_DataLen may not exceed 50.
        /// </summary>
        public string[] m_AD = new string[50];
        /// <summary>
        /// When true, the VER3 branch of ReadReal first writes 1 to register 0x6A and then reads.
        /// </summary>
        public bool isSendcaiji = true;

        /// <summary>
        /// Replaced by the name ReadSN decodes; left unchanged when the name registers are blank,
        /// with 0xFFFF in the first register.
        /// </summary>
        public string m_pName = "未设置名称";
        /// <summary>
        /// Decoded by ReadSN from two registers with basic.Long2Date; WriteSN writes the same
        /// layout.
        /// </summary>
        public DateTime m_ID;
        /// <summary>
        /// Number of measurement channels. It fixes the record size: m_DataLen+2 registers per VER3
        /// history record and m_DataLen+6 per VER4 record, which GetHistory and GetHistoryCount
        /// both rely on.
        /// </summary>
        public int m_DataLen = 2;
        public string m_Names = "";

        /// <summary>
        /// Station address placed in the first byte of each frame the high-level methods send.
        /// </summary>
        public byte m_zhan;

        public Int64 Txcnt, Rxcnt;

        /// <summary>
        /// Reads and writes _isconn; the methods here set the link state through either name after
        /// each exchange.
        /// </summary>
        public bool isconn
        {
            get { return _isconn; }
            set { _isconn = value; }
        }
        public int _delay = 0;
        public int m_power = 100;

        protected bool _isconn = false;

        /// <summary>
        /// Upper limit on registers per request in Read2V, Write2V and ReadFile, which split larger
        /// transfers. For example, a 14-register read becomes requests of 6, 6 and 2. It is cast to
        /// a byte, so it must stay within 0 to 255.
        /// </summary>
        public int m_OneReadByte = 6;

        public ConnectMode m_ConnMode = ConnectMode.COM;

        public String node = "";
        public String filename = "text.xls";

        public bool isUse = false;
        public bool isRx = false;
        public bool realOpen = false;

        /// <summary>
        /// Carries one exchange between SendData and Send: arr is the request frame, stopbit the
        /// reply length in bytes the caller expects (such as ss*2+5 for a register read), buff the
        /// array that receives the reply, msg the accumulated message text and val the success
        /// flag.
        /// </summary>
        public class SendEventArgs : EventArgs
        {
            public byte[] arr;
            public int stopbit;
            public byte[] buff;
            public String msg;
            public bool val = false;//正常返回true 否则false
        }
        protected virtual void Send(object sender, SendEventArgs e)
        {
            // With no transport in the base class, every exchange reports failure; an override
            // must fill e.buff in place and set e.val to true on success.
            e.val = false;
        }

        public PVER m_ver = PVER.VER3;

        /// <summary>
        /// Converts a wind direction in tenths of a degree to the nearest of 16 compass names. Each
        /// sector is 22.5°, which is 225 in tenths. For example, 900 gives 900/225 = 4, which is
        /// east; 200 rounds up to 1, and 3500 rounds up to the 17th entry, north again.
        /// </summary>
        private bool FX(ulong num, ref String str, ref String msg)
        {
            String[] fx = { "北风", "东北偏北", "东北风", "东北偏东", "东风", "东南偏东", "东南风", "东南偏南", "南风", 
                              "西南偏南", "西南风", "西南偏西", "西风", "西北偏西", "西北风", "西北偏北", "北风"};
            ulong t = num % 225;		/* 先转为中心角为 22 度的数据 */
            // The modulo keeps the base sector in 0 to 15, so values of 3600 or more wrap round:
            // 3700 gives sector 0 with remainder 100, which is north.
            ulong idata = (num / 225) % 16;
            if (t > 112) idata++;
            // The name is passed through basic.L for the current language; msg is not written and
            // the result is always true.
            str = basic.L(my.Language, fx[idata]);
            return true;
        }

        public DateTime m_startTime;//第一个记录的时间
        /// <summary>
        /// Built in GetHistoryStartTime from two registers, high word first, and tested there
        /// against 60 and 3600.
        /// </summary>
        public long m_savestep;//步长
        /// <summary>
        /// Position text in the form "a/b": ReadReal takes it from the saved setting for VER3 and
        /// from four registers for VER4.
        /// </summary>
        public string m_GPS;

        private bool SendData(byte[] arr, int stopbit, ref byte[] buff, ref string msg)
        {
            // Wraps the request in SendEventArgs and calls Send. Only e.msg is copied back, so the
            // reply reaches the caller only if Send writes into the buff array it was given rather
            // than assigning a new one. Any exception from Send is appended to msg and turned into
            // false.
            try
            {
                SendEventArgs e = new SendEventArgs();
                e.arr = arr;
                e.stopbit = stopbit;
                e.buff = buff;
                e.msg = msg;

                Send(this, e);
                msg = e.msg;
                if (e.val == false) return false;
            }
            catch (Exception e)
            {
                msg += e.Message;
                return false;
            }
            return true;
        }

        public bool Init(ref string msg)
        {
            // ReadSN runs first and adds its own text on failure; ReadName runs only after it
            // succeeds. The VER3 ReadSN also returns true for a blank name, so Init then goes on
            // to ReadName.
            if (ReadSN(ref msg) == false)
            {
                msg += basic.L(my.Language, "读取SN失败.\n");
                return false;
            }
            if (ReadName(ref msg) == false)
            {
                return false;
            }
            return true;
        }

        public bool WriteTongDao(string name, ref string msg)
        {
            bool ret;
            byte[] arr;
            if (m_ver == PVER.VER3)
            {
                // Sized by character count; with single-byte text the packed bytes fill only about
                // half of these registers and the rest stay 0.
                Int64[] data = new Int64[name.Length];
                // Full-width commas become ASCII commas before encoding, so the channel count
                // below counts both kinds; only VER3 does this.
                name = name.Replace("，", ",");
                arr = Encoding.Default.GetBytes(name);
                // A zero byte is appended so that an odd final byte keeps its register.
                Array.Resize(ref arr, arr.Length + 1);
                // Bytes are packed two per register, low byte first. For example "a,b" gives bytes
                // 61 2C 62 plus the pad 00, so registers 0x2C61 and 0x0062, and the third register
                // stays 0.
                for (int i = 0; i < arr.Length / 2; i++)
                {
                    if ((arr.Length + 1) / 2 <= i) break;
                    data[i] = arr[i * 2 + 1];
                    data[i] *= 256;
                    data[i] += arr[i * 2];
                }
                // The register count goes to 0x2017 and the number of comma-separated names to
                // 0x2004 before the text itself; "a,b" writes 3 and 2. Only the result of the text
                // write is returned.
                Write1V(m_zhan, 0x2017, data.Length, ref msg);
                Write1V(m_zhan, 0x2004, name.Split(',').Length, ref msg);
                ret = Write2V(m_zhan, 0x2018, data, name.Length, ref msg);
                return ret;
            }
            else if (m_ver == PVER.VER4)
            {
                Int64[] data = new Int64[name.Length];
                // VER4 writes only the register count, to 0x1010, and the text from 0x1011, with
                // no comma conversion and no channel count.
                Write1V(m_zhan, 0x1010, name.Length, ref msg);
                arr = Encoding.Default.GetBytes(name);
                Array.Resize(ref arr, arr.Length + 1);
                for (int i = 0; i < arr.Length / 2; i++)
                {
                    if ((arr.Length + 1) / 2 <= i) break;
                    data[i] = arr[i * 2 + 1];
                    data[i] *= 256;
                    data[i] += arr[i * 2];
                }
                ret = Write2V(m_zhan, 0x1011, data, name.Length, ref msg);
                return ret;
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本\n");
                return false;
            }
        }

        public bool ReadSN(ref string msg)
        {
            Int64[] s;
            byte[] byt;
            if (m_ver == PVER.VER3)
            {
                // The name occupies 14 registers from 0x2005; an erased first register (0xFFFF)
                // means no name was written.
                s = new Int64[14];
                if (Read2V(m_zhan, 0x2005, 14, ref s, ref msg) == false)
                {
                    isconn = false;
                    return false;
                }
                // A blank name in VER3 leaves m_pName unchanged and marks the link down but still
                // returns true, unlike VER4, which returns false.
                if (s[0] == 0xffff)
                {
                    msg += basic.L(my.Language, "设备没有名称\n");
                    isconn = false;
                    return true;
                }
                // basic.INT2BYTE turns the registers back into bytes, decoded with the same
                // Encoding.Default that WriteSN uses to encode.
                byt = basic.INT2BYTE(s);
                m_pName = Encoding.Default.GetString(byt);
                // WriteSN pads a short VER3 name with one space, so the name is taken to end at
                // the first space.
                if (m_pName.IndexOf(" ") != -1)
                {
                    m_pName = m_pName.Substring(0, m_pName.IndexOf(" "));
                }

                byt = new byte[2];
                byt[0] = 0xff;
                byt[1] = 0xff;

                // The 0xFF pair and the zero bytes are decoded with the same encoding before
                // removal, so each pattern matches how those bytes appear in the decoded name.
                m_pName = m_pName.Replace(Encoding.Default.GetString(byt), "");

                byt = new byte[2];
                byt[0] = 0;
                byt[1] = 0;

                m_pName = m_pName.Replace(Encoding.Default.GetString(byt), "");

                byt = new byte[1];
                byt[0] = 0;

                m_pName = m_pName.Replace(Encoding.Default.GetString(byt), "");

                s = new Int64[2];
                if (Read2V(m_zhan, 0x2013, 2, ref s, ref msg) == false)
                {
                    isconn = false;
                    return false;
                }
                // The ID is two registers, low word first: s[0]=0x1234 and s[1]=0x0001 give
                // 0x11234 for basic.Long2Date.
                s[0] = s[1] * 0x10000 + s[0];
                m_ID = basic.Long2Date(s[0]);
                // isconn becomes true only after both the name and the ID were read.
                isconn = true;
                return true;
            }
            else if (m_ver == PVER.VER4)
            {
                // VER4 uses the same layout with the name at 0x1000 and the ID at 0x100E.
                s = new Int64[14];
                if (Read2V(m_zhan, 0x1000, 14, ref s, ref msg) == false)
                {
                    isconn = false;
                    return false;
                }
                if (s[0] == 0xffff)
                {
                    msg += basic.L(my.Language, "设备没有名称\n");
                    isconn = false;
                    return false;
                }
                byt = basic.INT2BYTE(s);
                m_pName = Encoding.Default.GetString(byt);
                // WriteSN pads VER4 names to 14 characters with spaces, so every space is removed
                // here.
                m_pName = m_pName.Replace(" ", "");

                byt = new byte[2];
                byt[0] = 0xff;
                byt[1] = 0xff;

                m_pName = m_pName.Replace(Encoding.Default.GetString(byt), "");

                byt = new byte[2];
                byt[0] = 0;
                byt[1] = 0;

                m_pName = m_pName.Replace(Encoding.Default.GetString(byt), "");

                byt = new byte[1];
                byt[0] = 0;

                m_pName = m_pName.Replace(Encoding.Default.GetString(byt), "");

                s = new Int64[2];
                if (Read2V(m_zhan, 0x100E, 2, ref s, ref msg) == false)
                {
                    isconn = false;
                    return false;
                }
                s[0] = s[1] * 0x10000 + s[0];
                m_ID = basic.Long2Date(s[0]);
                isconn = true;
                return true;
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
        }

        public bool ReadReal(int start, int size, ref string msg)
        {
            Int64[] arr;
            if (m_ver == PVER.VER3)
            {
                // VER3 reads from register 0x2A plus start. size defaults to m_DataLen+1 and must
                // not exceed m_DataLen+2, the length of arr, since Read2V writes into arr
                // directly.
                arr = new Int64[m_DataLen + 1 + 1];
                if (size <= 0) size = m_DataLen + 1;
                start += 0x2A;

                if (isSendcaiji)
                {
                    // Its result is ignored; a failure here does not stop the read.
                    Write1V(m_zhan, 0x6A, 1, ref msg);
                }

                if (Read2V(m_zhan, start, size, ref arr, ref msg) == false)
                {
                    isconn = false;
                    return false;
                }
                else
                {
                    for (int i = 0; i < m_DataLen; i++)
                    {
                        // Registers are unsigned 16-bit; values above 0x7FFF are taken as two's
                        // complement, so 0xFFF6 becomes -10 and shows as "-1.0".
                        if (arr[i] > 0x7fff) arr[i] -= 0x10000;
                        if (m_Name[i] == "风向")
                        {
                            FX((ulong)arr[i], ref m_AD[i], ref msg);
                        }
                        else
                        {
                            // Values are in tenths: 253 becomes "25.3".
                            m_AD[i] = (arr[i] / 10.0).ToString("0.0");
                        }
                    }
                    // VER3 replies carry no position, so the stored setting "经纬度" for my.appname
                    // is used, or "0/0" when it is absent.
                    m_GPS = Interaction.GetSetting(my.appname, "Setting", "经纬度", "0/0");
                    m_lastADTime = DateTime.Now;
                    _isconn = true;
                    return _isconn;
                }
            }
            else if (m_ver == PVER.VER4)
            {
                // VER4 reads size+6 registers from 0x28 whatever start is: arr[2..5] hold the
                // position and channels start at arr[6]. With the default size of m_DataLen+1 that
                // is m_DataLen+7 registers, exactly the length of arr.
                arr = new Int64[m_DataLen + 7];
                if (size <= 0) size = m_DataLen + 1;

                if (isSendcaiji)
                {
                }

                if (Read2V(m_zhan, 0x28, size + 2 + 4, ref arr, ref msg) == false)
                {
                    isconn = false;
                    return false;
                }
                else
                {
                    for (int i = 0; i < m_DataLen; i++)
                    {
                        // Sign conversion works as in VER3, but on the channel's slot at 6+i.
                        if (arr[6 + i] > 0x7fff) arr[6 + i] -= 0x10000;
                        switch (m_Name[i])
                        {
                            case "风速":
                            case "压力":
                            case "大气压力":
                            case "气压":
                                // For the four listed names the value is first cut by integer
                                // division, which truncates toward zero: 10135 becomes 1013 and
                                // then "101.3".
                                arr[6 + i] /= 10;
                                break;
                        }
                        if (m_Name[i] == "风向")
                        {
                            FX((ulong)arr[6 + i], ref m_AD[i], ref msg);
                        }
                        else
                        {
                            m_AD[i] = (arr[6 + i] / 10.0).ToString("0.0");
                        }
                    }
                    // Each coordinate is two registers, high word first, in millionths: 1776 and
                    // 8064 give 1776*65536+8064 = 116400000, which is 116.4.
                    double GPS_X;
                    GPS_X = arr[2];
                    GPS_X *= 65536.0;
                    GPS_X += arr[3];
                    GPS_X /= 1000000.0;
                    m_GPS = GPS_X.ToString() + "/";
                    GPS_X = arr[4];
                    GPS_X *= 65536.0;
                    GPS_X += arr[5];
                    GPS_X /= 1000000.0;
                    m_GPS += GPS_X.ToString();
                    m_lastADTime = DateTime.Now;
                    _isconn = true;
                    return _isconn;
                }
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
        }

        private int int2bcd(int i)
        {
            // Packs a value from 0 to 99 as two BCD digits: 45 gives 4*16+5 = 0x45.
            return i / 10 * 16 + i % 10;
        }
        /// <summary>
        /// Sets the logger's clock to dt. Six registers are written, seconds first, with the year
        /// as an offset from 2000.
        /// </summary>
        public bool SetTime(DateTime dt, ref string msg)
        {
            Int64[] buff;
            if (m_ver == PVER.VER3)
            {
                // Registers 0 to 5 hold second, minute, hour, day, month and year; the array has a
                // spare seventh slot, and only six registers are sent.
                buff = new Int64[7];
                buff[0] = dt.Second;
                buff[1] = dt.Minute;
                buff[2] = dt.Hour;
                buff[3] = dt.Day;
                buff[4] = dt.Month;
                // A year 2000+n is stored as n.
                buff[5] = dt.Year - 2000;
                // The link state follows the write; Write2V may ask the user to retry before
                // giving up.
                _isconn = Write2V(m_zhan, 0x0000, buff, buff.Length - 1, ref msg);
                return isconn;
            }
            else if (m_ver == PVER.VER4)
            {
                buff = new Int64[7];
                // VER4 clock registers are BCD, as GetTime decodes them.
                buff[0] = int2bcd(dt.Second);
                buff[1] = int2bcd(dt.Minute);
                buff[2] = int2bcd(dt.Hour);
                buff[3] = int2bcd(dt.Day);
                buff[4] = int2bcd(dt.Month);
                buff[5] = int2bcd(dt.Year - 2000);
                _isconn = Write2V(m_zhan, 0x0000, buff, buff.Length - 1, ref msg);
                return isconn;
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
        }

        public bool Reboot(ref string msg)
        {
            if (m_ver == PVER.VER3)
            {
                // VER3 writes a value to 0x4F and then 1 to 0x58; ClearData uses the same pair
                // with 1 in 0x4F. A failed first write skips the second.
                if (Write1V(m_zhan, 0x4F, 2, ref msg) == false)
                {
                    _isconn = false;
                    return false;
                }
                _isconn = Write1V(m_zhan, 0x58, 1, ref msg);
                return _isconn;
            }
            else if (m_ver == PVER.VER4)
            {
                msg += "不支持的功能！";
                return false;
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
        }

        public bool ClearData(ref string msg)
        {
            // The user is asked first; answering No returns false without sending anything or
            // touching msg.
            DialogResult dr = MessageBox.Show(basic.L(my.Language, "此操作将会清除设备中的历史数据，您确认要进行此操作吗？"), basic.L(my.Language, "清空记录仪"), MessageBoxButtons.YesNo);
            if (dr == DialogResult.No) return false;
            if (m_ver == PVER.VER3)
            {
                if (Write1V(m_zhan, 0x4F, 1, ref msg) == false)
                {
                    _isconn = false;
                    return false;
                }
                _isconn = Write1V(m_zhan, 0x58, 1, ref msg);
                return _isconn;
            }
            else if (m_ver == PVER.VER4)
            {
                // VER4 writes 1 to 0x62 and then 1 to 0x6B.
                if (Write1V(m_zhan, 0x62, 1, ref msg) == false)
                {
                    _isconn = false;
                    return false;
                }

                _isconn = Write1V(m_zhan, 0x6B, 1, ref msg);
                return _isconn;
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
        }

        public bool WriteSN(string name, string taodao, DateTime id, ref string msg)
        {
            byte[] arr;
            Int64[] data, data2;
            if (m_ver == PVER.VER3)
            {
                // Names of 14 characters or more are cut to 14, and shorter ones get one space so
                // ReadSN can find the end. BYTE2INT decides the register count, and all of those
                // registers are written from 0x2005.
                data = new Int64[14 + 2];
                if (name.Length >= 14) name = name.Substring(0, 14);
                else
                    name = name + " ";

                arr = Encoding.Default.GetBytes(name);
                data = basic.BYTE2INT(arr);
                if (Write2V(m_zhan, 0x2005, data, data.Length, ref msg) == false)
                {
                    msg += basic.L(my.Language, "写入名称失败!\n");
                    return false;
                }
                // The ID value is split for ReadSN: 0x11234 becomes low word 0x1234 in data2[0]
                // and high word 1 in data2[1].
                data2 = new Int64[2];
                data2[0] = basic.Data2Long(id);
                data2[1] = data2[0] / 0x10000;
                data2[0] = data2[0] % 0x10000;
                if (Write2V(m_zhan, 0x2013, data2, 2, ref msg) == false)
                {
                    msg += basic.L(my.Language, "写入唯一ID失败!\n");
                    return false;
                }

                // The channel names are written last, and on failure msg is also shown to the
                // user. Each step stops on failure, and earlier writes stay in place.
                if (WriteTongDao(taodao, ref msg) == false)
                {
                    MessageBox.Show(msg);
                    return false;
                }
                return true;
            }
            else if (m_ver == PVER.VER4)
            {
                data = new Int64[14 + 2];
                // VER4 cuts the name to 14 characters and pads it with spaces to exactly 14, which
                // ReadSN's VER4 branch strips again; the addresses are 0x1000 and 0x100E.
                if (name.Length > 14) name = name.Substring(0, 14);
                while (name.Length != 14)
                    name += " ";
                arr = Encoding.Default.GetBytes(name);
                data = basic.BYTE2INT(arr);
                if (Write2V(m_zhan, 0x1000, data, data.Length, ref msg) == false)
                {
                    msg += basic.L(my.Language, "写入名称失败!\n");
                    return false;
                }
                data2 = new Int64[2];
                data2[0] = basic.Data2Long(id);
                data2[1] = data2[0] / 0x10000;
                data2[0] = data2[0] % 0x10000;
                if (Write2V(m_zhan, 0x100E, data2, 2, ref msg) == false)
                {
                    msg += basic.L(my.Language, "写入唯一ID失败!\n");
                    return false;
                }
                if (WriteTongDao(taodao, ref msg) == false)
                {
                    MessageBox.Show(msg);
                    return false;
                }
                return true;
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
        }

        public bool GetHistoryCount(ref Int64 ret, ref string msg)
        {
            Int64[] cnt;
            if (m_ver == PVER.VER3)
            {
                // VER3 reads a 32-bit byte count from 0x4A and divides it by the record size in
                // bytes, (m_DataLen+2)*2. With 4 channels and 65536 bytes: 65536/6 = 10922, then
                // /2 = 5461 records.
                cnt = new Int64[3];
                if (Read2V(m_zhan, 0x4a, 2, ref cnt, ref msg) == false)
                {
                    return false;
                }
                // The byte count is 32 bits, high word first.
                ret = (cnt[0] * 0x10000 + cnt[1]) / (m_DataLen + 2) / 2;
                return true;
            }
            else if (m_ver == PVER.VER4)
            {
                cnt = new Int64[3];
                if (Read2V(m_zhan, 0x5F, 2, ref cnt, ref msg) == false)
                {
                    return false;
                }
                // VER4 records are m_DataLen+6 registers; the count is at 0x5F, with the same word
                // order.
                ret = (cnt[0] * 0x10000 + cnt[1]) / (m_DataLen + 6) / 2;
                return true;
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
        }

        public bool GetHistoryStartTime(ref string msg)
        {
            // The header is read through my.m_plant, addressing station 0 rather than m_zhan, from
            // file page 0x000F at offset 0xFFF7: six date and time registers followed by the save
            // step, high word first.
            Int64[] st = new Int64[8];
            if (my.m_plant.ReadFile(0, 0x000f, 0xfff7, 8, ref st, ref msg) == false)
            {
                return false;
            }
            try
            {
                // DateTime.Parse throws for values that do not form a valid time, such as erased
                // registers, and the catch then falls back to the first record's time.
                m_startTime = DateTime.Parse(st[0] + "-" + st[1] + "-" + st[2] + " " + st[3] + ":" + st[4] + ":" + st[5]);
                m_savestep = st[6] * 0x10000 + st[7];

                // The start time is rounded down to the whole minute when the step is a multiple
                // of 60, and to the whole hour when it is a multiple of 3600: with step 600,
                // 08:13:27 becomes 08:13:00; with step 7200 it becomes 08:00:00.
                if ((m_savestep % 60) == 0)
                {
                    m_startTime = m_startTime.AddSeconds(-m_startTime.Second);
                }
                if ((m_savestep % 3600) == 0)
                {
                    m_startTime = m_startTime.AddMinutes(-m_startTime.Minute);
                    m_startTime = m_startTime.AddSeconds(-m_startTime.Second);
                }
                return true;
            }
            catch (Exception)
            {
                // The fallback reads record 0 into a 50-slot array and takes its time string;
                // m_savestep is assigned only after a successful parse above.
                string[] ret = new String[50];
                if (GetHistory(0, ret, ref msg))
                {
                    m_startTime = DateTime.Parse(ret[0]);
                    return true;
                }
            }
            // Neither the header nor the first record gave a start time.
            return false;
        }

        public bool GetHistory(Int64 index, String[] ret, ref string msg)
        {
            Int64[] buf;
            int page;
            if (m_ver == PVER.VER3)
            {
                // buf holds up to 51 registers, so a record of m_DataLen+2 registers must fit in
                // it.
                buf = new Int64[50 + 1];

                // Each file page holds 32K registers. For example, with 4 channels (6 registers
                // per record) record 6000 is at register 36000, which is page 1, offset 3232.
                page = (int)((index * (m_DataLen + 2)) / (32 * 1024));

                // The offset within the page is the register position modulo 32768.
                if (ReadFile(m_zhan, page, index * (m_DataLen + 2) % (32 * 1024), (m_DataLen + 2), ref buf, ref msg) == false)
                {
                    return false;
                }
                // The time is two registers, low word first, decoded with basic.Long2Date.
                Int64 id;
                id = buf[1];
                id *= 65536;
                id += buf[0];
                ret[0] = basic.Long2Date(id).ToString("yyyy-MM-dd HH:mm:ss");
                // VER3 records carry no position, so the stored setting is used, as in ReadReal.
                ret[1] = Interaction.GetSetting(my.appname, "Setting", "经纬度", "0/0");
                for (int i = 0; i <= m_DataLen - 1; i++)
                {
                    if (m_Name[i] == "风向")
                    {
                        FX((ulong)buf[2 + i], ref ret[2 + i], ref msg);
                    }
                    else
                    {
                        // Readings are signed tenths: 65526 becomes -10 and then "-1.0". ret must
                        // have m_DataLen+2 slots.
                        if (buf[2 + i] > 32767)
                        {
                            ret[2 + i] = ((buf[2 + i] - 65536) / 10.0).ToString("0.0");
                        }
                        else
                        {
                            ret[2 + i] = (buf[2 + i] / 10.0).ToString("0.0");
                        }
                    }
                }
                _isconn = true;
                return _isconn;
            }
            else if (m_ver == PVER.VER4)
            {
                // VER4 records are m_DataLen+6 registers: the time, four position registers, then
                // the channels.
                buf = new Int64[50 + 1];
                page = (int)((index * (m_DataLen + 6)) / (32 * 1024));
                // VER4 retries every 300 ms, three times at most.
                int retry = 0;
                while (ReadFile(m_zhan, page, index * (m_DataLen + 6) % (32 * 1024), (m_DataLen + 6), ref buf, ref msg) == false)
                {
                    if (++retry > 3) return false;
                    Thread.Sleep(300);
                }
                Int64 id;
                id = buf[1];
                id *= 65536;
                id += buf[0];
                // Unlike VER3, the time string uses the current culture's default format.
                ret[0] = basic.Long2Date(id).ToString();
                double GPS_X;
                // The position is decoded as in ReadReal, high word first in millionths.
                GPS_X = buf[2];
                GPS_X *= 65536.0;
                GPS_X += buf[3];
                GPS_X /= 1000000.0;
                ret[1] = GPS_X.ToString() + "/";
                GPS_X = buf[4];
                GPS_X *= 65536.0;
                GPS_X += buf[5];
                GPS_X /= 1000000.0;
                ret[1] += GPS_X.ToString();
                // VER4 readings skip the compass conversion and the fixed decimal format: 250
                // gives "25" and 65526 gives "-1".
                for (int i = 0; i <= m_DataLen - 1; i++)
                {
                    if (buf[6 + i] > 32767)
                    {
                        ret[2 + i] = ((buf[6 + i] - 65536) / 10.0).ToString();
                    }
                    else
                    {
                        ret[2 + i] = (buf[6 + i] / 10.0).ToString();
                    }
                }
                _isconn = true;
                return _isconn;
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
        }

        public bool GetTime(ref DateTime ret, ref string msg)
        {
            Int64[] buff;
            if (m_ver == PVER.VER3)
            {
                // Registers 0 to 5 hold second, minute, hour, day, month and year. On any failure,
                // ret gets a fixed placeholder time and the result is false.
                buff = new Int64[7];
                if (Read2V(m_zhan, 0, 6, ref buff, ref msg) == false)
                {
                    ret = Convert.ToDateTime("2000-01-01 00:00:00");
                    return false;
                }
                try
                {
                    // The fields are joined as year-month-day hour:minute:second for
                    // Convert.ToDateTime; values that do not form a valid time throw and are
                    // caught below.
                    ret = Convert.ToDateTime(buff[5] + "-" + buff[4] + "-" + buff[3] + " " + buff[2] + ":" + buff[1] + ":" + buff[0]);
                    return true;
                }
                catch (Exception)
                {
                    ret = Convert.ToDateTime("2000-01-01 00:00:00");
                    return false;
                }
            }
            else if (m_ver == PVER.VER4)
            {
                buff = new Int64[7];
                if (Read2V(m_zhan, 0, 6, ref buff, ref msg) == false)
                {
                    ret = Convert.ToDateTime("2000-01-01 00:00:00");
                    return false;
                }

                // Each register is BCD-decoded: 0x59 (89) gives 5*10+9 = 59.
                for (int i = 0; i < 6; i++)
                {
                    buff[i] = (buff[i] / 16) * 10 + buff[i] % 16;
                }

                try
                {
                    ret = Convert.ToDateTime(buff[5] + "-" + buff[4] + "-" + buff[3] + " " + buff[2] + ":" + buff[1] + ":" + buff[0]);
                    return true;
                }
                catch (Exception)
                {
                    ret = Convert.ToDateTime("2000-01-01 00:00:00");
                    return false;
                }
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
        }

        public bool GetPhone(int index, ref string txt, ref string msg)
        {
            // Only VER4 has phone slots; VER3 shows a message box and returns false without
            // touching msg.
            Int64[] buff = new Int64[6];
            if (m_ver == PVER.VER3)
            {
                MessageBox.Show(basic.L(my.Language, "此版本不支持此功能!"));
                return false;
            }
            else if (m_ver == PVER.VER4)
            {
                // Each phone slot is 6 registers (12 ASCII bytes) starting at 0x4000.
                if (Read2V(m_zhan, 0x4000 + 6 * index, 6, ref buff, ref msg) == false) return false;
                byte[] ret = basic.INT2BYTE(buff);
                // The text is appended to txt, so callers pass an empty string; the 12 bytes are
                // taken as they are, including any padding.
                txt += Encoding.ASCII.GetString(ret);
                return true;
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
        }

        public bool SetPhone(int index, string txt, ref string msg)
        {
            if (m_ver == PVER.VER3)
            {
                MessageBox.Show(basic.L(my.Language, "此版本不支持此功能!"));
                return false;
            }
            else if (m_ver == PVER.VER4)
            {
                // Under Encoding.ASCII, characters outside ASCII are replaced by '?'.
                byte[] data = Encoding.ASCII.GetBytes(txt);
                Int64[] val = basic.BYTE2INT(data);
                // Exactly 6 registers are sent, so txt must encode to at least 11 bytes; with
                // fewer, BYTE2INT gives too few registers and Write2V returns false.
                if (Write2V(m_zhan, 0x4000 + 6 * index, val, 6, ref msg) == false) return false;
                return true;
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
        }

        public bool GetSMS(int index, ref Int64 jg, ref string txt, ref string msg)
        {
            if (m_ver == PVER.VER3)
            {
                MessageBox.Show(basic.L(my.Language, "此版本不支持此功能!"));
                return false;
            }
            else if (m_ver == PVER.VER4)
            {
                // Each SMS slot is 0x100 registers at 0x3800+0x100*index: register 0 holds jg and
                // the UTF-16 text follows, ended by a zero character, as SetSMS writes it.
                int start = 0;

                // end is a single NUL character, the terminator that SetSMS appends.
                String end = Encoding.Unicode.GetString(new byte[] { 0, 0 });
                while (start < 0x100)
                {
                    Int64[] buff = new Int64[6];
                    // Six registers are read at a time until the terminator appears or start
                    // reaches 0x100; jg is taken from the first block.
                    if (Read2V(m_zhan, 0x3800 + 0x100 * index + start, 6, ref buff, ref msg) == false) return false;
                    if (start == 0)
                    {
                        jg = buff[0];
                    }
                    start += 6;
                    byte[] ret = basic.INT2BYTE(buff);

                    // txt is appended to, so it must start empty; otherwise the Substring below
                    // drops the caller's first character instead of the one decoded from jg.
                    txt += Encoding.Unicode.GetString(ret);

                    if (txt.IndexOf(end) != -1) break;
                }
                // The first character comes from the jg register and is skipped. If no terminator
                // was found, IndexOf is -1 and Substring throws.
                txt = txt.Substring(1, txt.IndexOf(end) - 1);
                return true;
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
        }

        public bool SetSMS(int index, Int64 jg, string txt, ref string msg)
        {
            // SetSMS does not check m_ver. jg goes to the slot's first register, wrapped to 16
            // bits by Write1V.
            if (Write1V(m_zhan, 0x3800 + 0x100 * index, jg, ref msg) == false) return false;

            // A NUL character is appended as the terminator GetSMS searches for, and the encoded
            // text is written from the slot's second register.
            byte[] data = Encoding.Unicode.GetBytes(txt + Encoding.Unicode.GetString(new byte[] { 0, 0 }));
            Int64[] val = basic.BYTE2INT(data);
            if (Write2V(m_zhan, 0x3800 + 0x100 * index + 1, val, val.Length, ref msg) == false) return false;

            return true;
        }

        public virtual bool ClosePlant()
        {
            // The base version has nothing to close and returns true.
            return true;
        }

        public bool GetSaveStep(ref Int64 step, ref string msg)
        {
            Int64[] val;
            if (m_ver == PVER.VER3)
            {
                val = new Int64[1];
                if (Read2V(m_zhan, 0x2003, 1, ref val, ref msg) == false)
                {
                    return false;
                }
                // The register counts in fives: 120 gives 600. VER3 uses 0x2003 and VER4 uses
                // 0x5001.
                step = val[0] * 5;
                return true;
            }
            else if (m_ver == PVER.VER4)
            {
                val = new Int64[1];
                if (Read2V(m_zhan, 0x5001, 1, ref val, ref msg) == false)
                {
                    return false;
                }
                step = val[0] * 5;
                return true;
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
        }

        public bool SetSaveStep(int step, ref string msg)
        {
            if (m_ver == PVER.VER3)
            {
                // Integer division truncates, so 7 is stored as 1 and read back as 5.
                step /= 5;
                _isconn = Write1V(m_zhan, 0x2003, step, ref msg);
                return _isconn;
            }
            else if (m_ver == PVER.VER4)
            {
                step /= 5;
                _isconn = Write1V(m_zhan, 0x5001, step, ref msg);
                return _isconn;
            }
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
        }

        public bool ReadAdJust(ref string str, ref string msg)
        {
            // da1 has 101 slots, but only 40 registers are read from 0x3000; the rest stay 0 and
            // are skipped. Entry i is the offset of channel i+1's table from 0x3000, so its
            // difference from entry i+1 is that channel's register count.
            Int64[] da1 = new Int64[0x065];
            Int64[] da2 = new Int64[256 + 1];
            str = "";
            if (Read2V(m_zhan, 0x3000, 40, ref da1, ref msg) == false)
            {
                str = basic.L(my.Language, "通讯不成功!");
                _isconn = false;
                return false;
            }
            str = "";
            bool cancel = false;
            // Channels are visited last to first and each text is prepended, so the result lists
            // them in ascending order. For example, entries 40 and 46 give channel 1 six
            // registers: three pairs read from 0x3028.
            for (int i = da1.Length - 2; i >= 0; i--)
            {
                // An end offset of 0 or 0xFFFF marks an unused entry, and a zero or negative
                // length is skipped too.
                if ((da1[i + 1] == 0xffff) || (da1[i + 1] == 0)) continue;
                int num = Convert.ToInt32(da1[i + 1] - da1[i]);
                if (num <= 0) continue;
                if (num != 0)
                {
                    // Each channel's table is read in one Read2V call, chunked there, into da2 of
                    // 257 slots, so a channel may use at most 257 registers. Each failure asks the
                    // user; No stops the scan, and the method still returns true with the channels
                    // gathered so far.
                    while (Read2V(m_zhan, (int)(0x3000 + da1[i]), num, ref da2, ref msg) == false)
                    {
                        if (MessageBox.Show(basic.L(my.Language, "读数据失败,是否重试?"), basic.L(my.Language, "获取校正数据"), MessageBoxButtons.YesNo) == DialogResult.No)
                        {
                            cancel = true;
                            break;
                        }
                    }
                    if (cancel) break;
                    // Registers come in pairs, an unsigned first value and a signed reading in
                    // tenths, written as "x\ty" lines; 65526 in the second becomes -1.
                    for (int j = num / 2 - 1; j >= 0; j--)
                    {
                        if (da2[j * 2 + 1] > 32767) da2[j * 2 + 1] -= 65536;
                        double d = da2[j * 2 + 1];
                        str = da2[j * 2] + "\t" + (d / 10.0).ToString() + "\r\n" + str;
                    }
                    // Each channel is headed "[通道N]" with N counted from 1; WriteAdJust parses
                    // this format back.
                    str = "[通道" + (i + 1).ToString() + "]\r\n" + str;
                }
            }
            _isconn = true;
            return true;
        }

        public bool WriteAdJust(string str, ref string msg)
        {
            // da[0..39] is the offset table and pairs are stored from index 40; the whole block is
            // later written from 0x3000, the layout ReadAdJust reads.
            Int64[] da = new Int64[2048 + 1];
            int n1 = 0;
            if (m_ver == PVER.VER3)
            {
                // VER3 writes 19 to 0x59 before the upload and 1 after it, asking the user to
                // retry while the first write fails.
                while (Write1V(m_zhan, 0x0059, 19, ref msg) == false)
                {
                    if (MessageBox.Show(basic.L(my.Language, "设置数据失败,是否重试?"), basic.L(my.Language, "上载数据"), MessageBoxButtons.YesNo) == DialogResult.No)
                    {
                        _isconn = false;
                        return false;
                    }
                }
            }

            da[0] = 40;
            // Runs of spaces and tabs are collapsed, then each "[...]" header is replaced by "*",
            // so the text becomes channel blocks separated by "*".
            string dd = str;
            while (dd.IndexOf("  ") != -1) dd = dd.Replace("  ", " ");
            while (dd.IndexOf("\t\t") != -1) dd = dd.Replace("\t\t", "\t");
            while (dd.IndexOf('[') != -1)
            {
                int start = dd.IndexOf('[');
                int end = dd.IndexOf(']');
                string ee = dd.Substring(start, end - start + 1);
                dd = dd.Replace(ee, "*");
            }
            // After line endings become "\n", the first character is dropped; for text in
            // ReadAdJust's format it is the "*" of the first header, so items[0] becomes channel
            // 1's block.
            dd = dd.Replace("\r\n", "\n");
            if (dd.Length > 0) dd = dd.Substring(1);//去掉第一行的\n
            while (dd.IndexOf("*\n*\n") != -1) dd = dd.Replace("*\n*\n", "*0\t0\n*\n");
            // Two placeholder lines in a row collapse to one.
            dd = dd.Replace("0\t0\n0\t0\n", "0\t0\n");
            // Trailing four-character groups "*0\t\n" are removed while the text is longer than
            // four characters.
            while (dd.Length > 4)
            {
                if (dd.Substring(dd.Length - 4) == "*0\t\n")
                {
                    dd = dd.Substring(0, dd.Length - 4);

                }
                else break;
            }

            // Splitting on "*" gives one block per channel, and block k uses table slot cur = k.
            string[] items = dd.Split('*');
            int cur = 0;
            string[] ssitem;
            for (int k = 0; k < items.Length; k++)
            {
                String item = items[k];
                string[] itemSet = item.Split('\n');
                for (int j = 0; j < itemSet.Length; j++)
                {
                    // A line is split on tab, else on comma; lines with neither are ignored, and
                    // lines with more than two fields show an error and are skipped.
                    if (itemSet[j].IndexOf("\t") != -1)
                    {
                        ssitem = itemSet[j].Split('\t');
                    }
                    else
                        if (itemSet[j].IndexOf(',') != -1)
                        {
                            ssitem = itemSet[j].Split(',');
                        }
                        else
                        {
                            ssitem = new string[1];
                        }
                    // The pair is stored at da[cur], this channel's write position, which then
                    // advances by two; the reading is scaled to tenths and truncated, so "2.57"
                    // becomes 25. n1 tracks the end of the last stored pair.
                    if (ssitem.Length == 2)
                    {
                        da[(int)da[cur]] = Int64.Parse(ssitem[0]);
                        da[(int)(da[cur] + 1)] = (Int64)(Double.Parse(ssitem[1]) * 10);
                        da[cur] += 2;
                        n1 = (int)da[cur];
                    }
                    else if (ssitem.Length > 1)
                        MessageBox.Show(basic.L(my.Language, "这一行数据错!"));
                }
                // The next channel starts where this one ended, so after the loop da[k] holds the
                // end offset of channel k. Example: two pairs in channel 1 and one in channel 2
                // give da[0]=44 and da[1]=46.
                da[cur + 1] = da[cur];
                cur++;
            }

            // Negative values are wrapped to 16 bits, so -10 becomes 65526; anything above 65535
            // aborts before the table is written.
            for (int j = 0; j < da.Length; j++)
            {
                if (da[j] < 0) da[j] = 65536 + da[j];
                if (da[j] > 65535)
                {
                    MessageBox.Show(basic.L(my.Language, "数据错!"));
                    return false;
                }
            }

            // Any slot smaller than the one before it, such as an unused trailing channel, is
            // raised to match, so that channel has zero length.
            for (int j = 0; j < 40 - 1; j++)
            {
                if (da[j + 1] < da[j]) da[j + 1] = da[j];
            }

            // Shifting the table right by one and putting 40 in slot 0 turns end offsets into
            // start offsets: the example becomes 40, 44, 46, matching the differences ReadAdJust
            // takes.
            for (int j = 40 - 1; j > 0; j--)
            {
                da[j] = da[j - 1];
            }
            da[0] = 40;
            // n1 is the end of the data, so the table and the data go out in one Write2V; with no
            // pairs, only the 40 table registers are written.
            if (n1 == 0) n1 = 40;
            if (Write2V(m_zhan, 0x3000, da, n1, ref msg) == false)
            {
                return false;
            }

            if (m_ver == PVER.VER3)
            {
                _isconn = Write1V(m_zhan, 0x0059, 1, ref msg);
            }

            return _isconn;
        }

        public int m_delay
        {
            set { _delay = value; }
            get { return _delay; }
        }

        /// <summary>
        /// Returns true when the coil is on and false when it is off or the read fails, so false
        /// alone does not tell these apart.
        /// </summary>
        public bool ReadDO(byte zhan, int start, ref string msg)
        {
            bool[] ress = new bool[1];
            if (Read2DO(zhan, start, 1, ref ress, ref msg) == false) return false;
            if (ress[0] == false) return false;
            return true;
        }

        public bool Read2DO(byte zhan, int start, int size, ref bool[] buff, ref string msg)
        {
            // Builds a Modbus function 0x01 request: station, function, then start and count high
            // byte first, then a CRC over the first six bytes, low byte first.
            if (size < 0) return false;
            if (start < 0) return false;
            byte[] w = new byte[8];
            w[0] = zhan;
            w[1] = 0x01;
            w[2] = (byte)(start / 0x100);
            w[3] = (byte)(start % 0x100);
            w[4] = (byte)(size / 0x100);
            w[5] = (byte)(size % 0x100);
            int num = Convert.ToInt32(basic.CRC16(w, 0, 6));
            w[6] = (byte)(num % 0x100);
            w[7] = (byte)(num / 0x100);
            // The reply is (size+7)/8 data bytes plus 5 framing bytes. For example, size 8 gives 6.
            byte[] buf = new Byte[(size + 7) / 8 + 5 + 1];
            if (SendData(w, (size + 7) / 8 + 5, ref buf, ref msg) == false) return false;

            // buff is replaced by a new array of exactly size entries. Bit i comes from reply byte
            // 3+i/8, bit i%8, so coil 10 is bit 2 of buf[4].
            buff = new bool[size];
            for (int i = 0; i < size; i++)
            {
                if ((buf[3 + i / 8] & (1 << (i % 8))) != 0)
                    buff[i] = true;
                else
                    buff[i] = false;
            }
            return true;
        }

        /// <summary>
        /// Reads discrete inputs with function 0x02 into a new array, as Read2DO reads coils.
        /// </summary>
        public bool ReadDI(byte zhan, int start, int size, ref bool[] buff, ref string msg)
        {
            if (size < 0) return false;
            if (start < 0) return false;
            byte[] w = new byte[8];
            w[0] = zhan;
            w[1] = 0x02;
            w[2] = (byte)(start / 0x100);
            w[3] = (byte)(start % 0x100);
            w[4] = (byte)(size / 0x100);
            w[5] = (byte)(size % 0x100);
            int num = Convert.ToInt32(basic.CRC16(w, 0, 6));
            w[6] = (byte)(num % 0x100);
            w[7] = (byte)(num / 0x100);
            byte[] buf = new Byte[(size + 7) / 8 + 5 + 1];
            if (SendData(w, (size + 7) / 8 + 5, ref buf, ref msg) == false) return false;

            buff = new Boolean[size + 1];
            for (int i = 0; i <= size; i++)
            {
                if ((buf[3 + i / 8] & (1 << (i % 8))) != 0)
                    buff[i] = true;
                else
                    buff[i] = false;
            }
            return true;
        }

        public bool Read2V(byte zhan, int index, int size, ref Int64[] buff, ref string msg)
        {
            // Function 0x03 reads holding registers in chunks of at most m_OneReadByte. Each chunk
            // asks for ss registers at index+k, and its reply is 3 header bytes, 2*ss data bytes
            // and 2 CRC bytes. buff is not reallocated and must have at least size slots.
            byte[] w = new byte[8];
            int k = 0;
            do
            {
                byte ss;
                if (size - k > m_OneReadByte)
                    ss = (byte)m_OneReadByte;
                else
                    ss = (byte)(size - k);
                w[0] = zhan;
                w[1] = 0x03;
                w[2] = (byte)((index + k) / 0x100);
                w[3] = (byte)((index + k) % 0x100);
                w[4] = 0;
                w[5] = ss;
                Int64 num = basic.CRC16(w, 0, 6);
                w[6] = (byte)(num % 0x100);
                w[7] = (byte)(num / 0x100);
                byte[] buf = new Byte[ss * 2 + 5];

                // A failed chunk returns false at once, leaving the earlier chunks in buff.
                if (SendData(w, ss * 2 + 5, ref buf, ref msg) == false)
                {
                    return false;
                }
                for (int i = 0; i < ss; i++)
                {
                    // Each register is big-endian in the reply: bytes 0x01 0x2C give 300.
                    buff[i + k] = buf[3 + i * 2];
                    buff[i + k] = buff[i + k] * 256;
                    buff[i + k] = buff[i + k] + buf[3 + i * 2 + 1];
                }
                k += ss;
            } while (k < size);
            return true;
        }

        public bool ReadAI(byte zhan, int start, int size, ref Int64[] buff, ref string msg)
        {
            // Function 0x04 reads input registers in one request; buff is replaced by a new array,
            // and values of 0x8000 or more are stored as 0 rather than as negatives.
            if (size < 0) return false;
            if (start < 0) return false;
            byte[] w = new byte[8];
            w[0] = zhan;
            w[1] = 0x04;
            w[2] = (byte)(start / 0x100);
            w[3] = (byte)(start % 0x100);
            w[4] = (byte)(size / 0x100);
            w[5] = (byte)(size % 0x100);
            int num = Convert.ToInt32(basic.CRC16(w, 0, 6));
            w[6] = (byte)(num % 0x100);
            w[7] = (byte)(num / 0x100);
            byte[] buf = new Byte[size * 2 + 6 + 1];
            if (SendData(w, size * 2 + 5, ref buf, ref msg) == false) return false;

            buff = new Int64[size + 1];
            for (int i = 0; i <= size; i++)
            {
                buff[i] = buf[i * 2 + 3];
                buff[i] = buff[i] * 256;
                buff[i] = buff[i] + buf[i * 2 + 4];
                if (buff[i] >= 0x8000)
                    buff[i] = 0;
            }
            return true;
        }

        public bool Write1DO(byte zhan, int index, bool val, ref string msg)
        {
            byte[] w = new byte[8];
            w[0] = zhan;
            // Function 0x05 writes one coil: 0xFF00 turns it on and 0x0000 turns it off; the
            // expected reply is the 8-byte echo.
            w[1] = 0x05;
            w[2] = (byte)(index / 0x100);
            w[3] = (byte)(index % 0x100);
            if (val)
                w[4] = 0xff;
            else
                w[4] = 0;
            w[5] = 0;
            int num = (int)basic.CRC16(w, 0, 6);
            w[6] = (byte)(num % 0x100);
            w[7] = (byte)(num / 0x100);
            byte[] buf = new Byte[9];
            return SendData(w, 8, ref buf, ref msg);
        }

        public bool Write1V(byte zhan, int index, Int64 val, ref string msg)
        {
            if (index < 0) return false;
            // The value is wrapped to 16 bits: -1 becomes 0xFFFF and 0x12345 becomes 0x2345.
            val = (val + 0x10000) % 0x10000;
            byte[] w = new byte[8];
            w[0] = zhan;
            // Function 0x06 writes a single register; the reply is the 8-byte echo.
            w[1] = 0x06;
            w[2] = (byte)(index / 0x100);
            w[3] = (byte)(index % 0x100);
            w[4] = (byte)(val / 0x100);
            w[5] = (byte)(val % 0x100);
            int num = Convert.ToInt32(basic.CRC16(w, 0, 6));
            w[6] = (byte)(num % 0x100);
            w[7] = (byte)(num / 0x100);
            byte[] buf = new Byte[9];
            return SendData(w, 8, ref buf, ref msg);
        }

        public bool Write2DO(byte zhan, int start, int size, bool[] buff, ref string msg)
        {
            if (size < 0) return false;
            if (start < 0) return false;
            // Function 0x0F: 7 header bytes, (size+7)/8 data bytes and 2 CRC bytes. For 10 coils
            // that is 8+1+2 = 11 bytes, with 2 data bytes.
            byte[] w = new byte[8 + (size - 1) / 8 + 2];
            w[0] = zhan;
            w[1] = 0x0f;
            w[2] = (byte)(start / 0x100);
            w[3] = (byte)(start % 0x100);
            w[4] = (byte)(size / 0x100);
            w[5] = (byte)(size % 0x100);
            w[6] = (byte)((size - 1) / 8 + 1);
            // One bit per coil, least significant bit first, so buff needs size entries.
            for (int i = 0; i < size; i++)
            {
                if (buff[i])
                    w[7 + i / 8] |= (byte)(1 << (i % 8));
            }
            int num = Convert.ToInt32(basic.CRC16(w, 0, w.Length - 2));
            w[w.Length - 2] = (byte)(num % 0x100);
            w[w.Length - 1] = (byte)(num / 0x100);
            byte[] buf = new Byte[8];
            return SendData(w, 8, ref buf, ref msg);
        }

        public bool Write2V(byte zhan, int index, Int64[] buff, int size, ref string msg)
        {
            // A size larger than buff sends nothing and returns false.
            if (size > buff.Length) return false;
            int k = 0;
            do
            {
                byte ss;
                if (size - k > m_OneReadByte)
                    ss = (byte)m_OneReadByte;
                else
                    ss = (byte)(size - k);

                // The frame is 7 header bytes, 2*ss data bytes and 2 CRC bytes, which is ss*2+9.
                byte[] w = new byte[ss * 2 + 9];
                w[0] = zhan;
                w[1] = 0x10;
                w[2] = (byte)((index + k) / 0x100);
                w[3] = (byte)((index + k) % 0x100);
                w[4] = 0;
                w[5] = ss;
                w[6] = (byte)(ss * 2);
                for (int i = 0; i < ss; i++)
                {
                    Int64 num = buff[k + i];
                    // Negative values go out in two's complement: -10 becomes 0xFFF6.
                    if (num < 0) num = 0x10000 + num;
                    w[7 + i * 2] = (byte)(num / 0x100);
                    w[8 + i * 2] = (byte)(num % 0x100);
                }
                Int64 num2 = basic.CRC16(w, 0, w.Length - 2);
                w[w.Length - 2] = (byte)(num2 % 0x100);
                w[w.Length - 1] = (byte)(num2 / 0x100);
                byte[] buf = new byte[9];
                // Function 0x10 replies with an 8-byte frame. While a chunk fails, the user is
                // asked whether to retry; No returns false, and earlier chunks stay written.
                while (SendData(w, 8, ref buf, ref msg) == false)
                {
                    if (MessageBox.Show("写操作失败，是否重试？", "错误", MessageBoxButtons.YesNo) == DialogResult.No)
                    {
                        return false;
                    }
                }

                k += ss;
            } while (k < size);
            return true;

        }

        public bool ReadFile(byte zhan, int page, Int64 index, int size, ref Int64[] buff, ref string msg)
        {

            // Reads with function 0x14, read file record, in chunks of at most m_OneReadByte
            // registers: byte count 7, reference type 6, file number page, record number index+k
            // and length ss.
            if (size < 0)
            {
                return false;
            }
            byte[] w = new byte[12];
            int k = 0;

            do
            {
                byte ss;
                if (size - k > m_OneReadByte)
                    ss = (byte)m_OneReadByte;
                else
                    ss = (byte)(size - k);

                w[0] = zhan;
                w[1] = 0x14;
                w[2] = 0x07;
                w[3] = 0x06;
                w[4] = (byte)(page / 0x100);
                w[5] = (byte)(page % 0x100);
                // The record number has only two bytes, so offsets must stay below 65536;
                // GetHistory keeps them below 32768 by paging.
                w[6] = (byte)((index + k) / 0x100);
                w[7] = (byte)((index + k) % 0x100);
                w[8] = (byte)(ss / 0x100);
                w[9] = (byte)(ss % 0x100);
                int num2 = Convert.ToInt32(basic.CRC16(w, 0, 10));
                w[10] = (byte)(num2 % 0x100);
                w[11] = (byte)(num2 / 0x100);
                // The reply has 5 header bytes before the data (address, function, two lengths and
                // the reference type), so the data starts at buf[5] and is followed by 2 CRC
                // bytes.
                byte[] buf = new Byte[size * 2 + 2 + 5 + 1];
                if (SendData(w, ss * 2 + 2 + 5, ref buf, ref msg) == false)
                {
                    return false;
                }

                for (int i = 0; i < ss; i++)
                {
                    buff[i + k] = buf[5 + i * 2];
                    buff[i + k] *= 256;
                    buff[i + k] += buf[6 + i * 2];
                }
                k += ss;
            } while (k < size);
            return true;
        }

        public bool WriteFile(byte zhan, int page, int index, int size, ref Int64[] buff, ref string msg)
        {
            // The size argument is replaced by buff.Length, so the whole array is sent in one
            // function 0x15 frame with no chunking.
            size = buff.Length;
            byte[] w = new byte[11 + size * 2 + 1];
            if (index < 0) return false;
            w[0] = zhan;
            w[1] = 0x15;
            // The request length is 7 bytes of sub-request header plus 2 per register; the full
            // frame adds 3 leading bytes and 2 CRC bytes.
            w[2] = (byte)(size * 2 + 7);
            w[3] = 0x06;
            w[4] = (byte)(page / 0x100);
            w[5] = (byte)(page % 0x100);
            w[6] = (byte)(index / 0x100);
            w[7] = (byte)(index % 0x100);
            w[8] = (byte)(size / 0x100);
            w[9] = (byte)(size % 0x100);
            for (int i = 0; i < size; i++)
            {
                // Values are sent high byte first with no sign wrapping, so they must be 0 to
                // 65535.
                w[10 + i * 2] = (byte)(buff[i] / 0x100);
                w[11 + i * 2] = (byte)(buff[i] % 0x100);
            }
            Int64 num = basic.CRC16(w, 0, 10 + size * 2);
            w[10 + size * 2] = (byte)(num % 0x100);
            w[11 + size * 2] = (byte)(num / 0x100);
            byte[] buf = new Byte[101];

            // Function 0x15 replies with an echo of the request, so the expected reply length is
            // the frame length.
            if (SendData(w, w.Length, ref buf, ref msg) == false)
            {
                return false;
            }

            return true;
        }

    }
}
