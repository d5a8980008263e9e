/*
 * Reads the logger's channel names into m_Names, m_Name and m_DataLen.
 */
using System;
using System.Text;

namespace 数据采集中心V5
{
    partial class Plant
    {
        /// <summary>
        /// Reads back the channel list that WriteTongDao writes: the character count, then that
        /// many registers, two bytes per register, low byte first.
        /// </summary>
        public bool ReadName(ref string msg)
        {
            int start;
            // VER3 keeps the count at 0x2017 and VER4 at 0x1010; the names follow in the next
            // registers.
            if (m_ver == PVER.VER3)
                start = 0x2017;
            else if (m_ver == PVER.VER4)
                start = 0x1010;
            else
            {
                msg += basic.L(my.Language, "不支持的版本号!\n");
                return false;
            }
            Int64[] s = new Int64[1];
            if (Read2V(m_zhan, start, 1, ref s, ref msg) == false) return false;
            // 0xFFFF in the count register means the logger has no names.
            if (s[0] == 0xffff)
            {
                msg += basic.L(my.Language, "设备没有通道名称\n");
                return false;
            }
            s = new Int64[s[0]];
            if (Read2V(m_zhan, start + 1, s.Length, ref s, ref msg) == false) return false;
            // Each register gives two bytes, low first, so 0x2C61 becomes 61 2C; the FF FF and 00
            // padding is then removed before the text is split on commas.
            m_Names = Encoding.Default.GetString(basic.INT2BYTE(s));
            m_Names = m_Names.Replace(Encoding.Default.GetString(new byte[] { 0xff, 0xff }), "");
            m_Names = m_Names.Replace(Encoding.Default.GetString(new byte[] { 0 }), "");
            m_Name = m_Names.Split(',');
            m_DataLen = m_Name.Length;
            return true;
        }
    }
}
