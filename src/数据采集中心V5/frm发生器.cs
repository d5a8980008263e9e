/*
 * Makes the window act as a simulated sensor on a serial port. At load the port list is filled.
 * The button opens the chosen port at 9600 baud and starts a background reader, and a second click
 * aborts the reader and closes the port. The reader collects each request until the line goes
 * quiet, checks it with basic.CRC16, and answers on the window's thread from the first enabled
 * grid row whose station and address match.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;

namespace 数据采集中心V5
{
    public class frm发生器 : Form
    {
        public frm发生器()
        {
            InitializeComponent();
        }
        private string com;
        /// <summary>
        /// A new port is opened on each start and shared with the reader thread, which both reads
        /// and writes it.
        /// </summary>
        SerialPort port;

        private void button1_Click(object sender, EventArgs e)
        {
            // The button caption doubles as the running flag: "启动" means stopped, and
            // InitializeComponent sets that caption at startup.
            if (button1.Text=="启动")
            {
                
                port = new SerialPort();              
                port.BaudRate = 9600;
                try
                {
                    port.PortName = comboBox1.Text;
                    port.Open();
                   
                }
                catch (Exception ex )
                {
                    MessageBox.Show("串口打开错误！");
                    
                    return;
                }
                th = new Thread(new ThreadStart(comth));
                th.IsBackground = true;
                th.Start();
               
                comboBox1.Enabled = false;
                button1.Text = "停止";
            }
            else
            {
                th.Abort();
                port.Close();
                comboBox1.Enabled = true;
                button1.Text = "启动";
            }
        }
        Thread th;
        private void comth()
        {
            byte[] buf = new byte[1024];
            int len = 0;
            while (true)
            {
                len = 0;
               
                port.ReadTimeout = -1;
                int i;
                
                try
                {
                    i = port.ReadByte();
                    
                    if (i == -1) continue;
                    buf[len++] = (byte)i;
                   
                }
                catch (Exception ex)
                {
                    return ;
                }
                // The first read waits with no limit; after it, 100 ms without data ends the
                // frame, and the catch below detects that timeout.
                port.ReadTimeout = 100;
                while (true)
                {
                    try
                    {
                        i = port.ReadByte();
                        buf[len++] = (byte)i;
                        // Past 1024 bytes, storing wraps to the start of the buffer and overwrites
                        // what came first.
                        if (len >= buf.Length) len = 0;

                    }
                    catch (Exception ex)
                    {
                        break;
                    }
                }
               

                // A frame gets an answer only when CRC16 over every received byte, trailing check
                // bytes included, returns 0; other frames are dropped without notice.
                if (basic.CRC16(buf, 0, len)==0)
                {
                    // The grid belongs to the window's thread, so the scan and the reply run there.
                    try
                    {
                        Invoke((MethodInvoker)delegate
                        {
                            // The last row is left out; by default it is the grid's blank row for
                            // new entries.
                            for (int i1 = 0; i1 < dataGridView1.Rows.Count - 1; i1++)
                            {

                                try
                                {
                                    // The station is compared as text, so a cell holding "1"
                                    // matches byte 1 but "01" does not.
                                    if (Convert.ToString(dataGridView1.Rows[i1].Cells["站号"].Value)!=buf[0].ToString()) continue;
                                    if (buf[1] != 3) continue;
                                    // The address is read big-endian from bytes 2 and 3: bytes 1
                                    // and 44 give 1*256+44 = 300.
                                    i = buf[2];
                                    i = i * 256;
                                    i += buf[3];
                                    if (Convert.ToString(dataGridView1.Rows[i1].Cells["地址"].Value) != i.ToString()) continue;
                                    if (Convert.ToString(dataGridView1.Rows[i1].Cells["启用"].Value) != "True") continue;
                                    dataGridView1.Rows[i1].DefaultCellStyle.BackColor = Color.Green;
                                    dataGridView1.Refresh();
                                    // The reply reuses the request buffer: station and function
                                    // bytes stay, and byte 2 becomes the count 2. The value and
                                    // check bytes follow, 7 bytes in all.
                                    buf[2] = 2;
                                    // The value is the data cell times 10, truncated, as 16-bit
                                    // two's complement: "-1.5" gives -150, then -15, then 65521,
                                    // sent as 255 and 241.
                                    i = (int)(float.Parse(dataGridView1.Rows[i1].Cells["数据"].Value.ToString()) * 100);
                                    i = i / 10;
                                    if (i < 0) i += 65536;
                                    buf[3] = (byte)(i / 256);
                                    buf[4] = (byte)(i);
                                    // The check value covers the first 5 bytes and is stored low
                                    // byte first.
                                    i = (int)basic.CRC16(buf, 0, 5);
                                    buf[6] = (byte)(i / 256);
                                    buf[5] = (byte)(i);
                                    // This pause runs on the window's thread, so the window stops
                                    // responding for those 100 ms.
                                    Thread.Sleep(100);
                                    port.Write(buf, 0, 7);
                                    dataGridView1.Rows[i1].DefaultCellStyle.BackColor = Color.White;
                                    dataGridView1.Refresh();
                                    break;
                            
                           
                           
                                }
                                catch
                                {
                                    // Empty or unparsable data in the matching row stops the scan, and no
                                    // reply is sent.
                                    break;
                            
                                }
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        // The window is gone, as when the port is closed: the thread ends.
                        return;
                    }
                }
               

            }

        }

        private void frm发生器_Load(object sender, EventArgs e)
        {
            // Only ports present when the window loads are listed.
            string[] strPortList1 = SerialPort.GetPortNames();

            //显示出来 
            comboBox1.Items.Clear();
            for (int i = 0; i < strPortList1.Length; i++)
            {
                comboBox1.Items.Add(strPortList1[i]);
            }

            //默认选择第一项 
            if (comboBox1.Items.Count > 0)
            {
                comboBox1.SelectedIndex = 0;
            }

        }

        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (port != null) port.Close();
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The column Names set here are the keys the reader looks up in each row.
        /// </summary>
        private void InitializeComponent()
        {
            this.dataGridView1 = new DataGridView();
            this.名称 = new DataGridViewTextBoxColumn();
            this.站号 = new DataGridViewTextBoxColumn();
            this.地址 = new DataGridViewTextBoxColumn();
            this.数据 = new DataGridViewTextBoxColumn();
            this.启用 = new DataGridViewCheckBoxColumn();
            this.button1 = new Button();
            this.label1 = new Label();
            this.comboBox1 = new ComboBox();
            ((ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Columns.AddRange(new DataGridViewColumn[] {
            this.名称,
            this.站号,
            this.地址,
            this.数据,
            this.启用});
            this.dataGridView1.Location = new Point(0, 44);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.RowTemplate.Height = 23;
            this.dataGridView1.Size = new Size(672, 229);
            this.dataGridView1.TabIndex = 0;
            // 
            // 名称
            // 
            this.名称.HeaderText = "名称";
            this.名称.Name = "名称";
            // 
            // 站号
            // 
            this.站号.HeaderText = "站号";
            this.站号.Name = "站号";
            // 
            // 地址
            // 
            this.地址.HeaderText = "地址";
            this.地址.Name = "地址";
            // 
            // 数据
            // 
            this.数据.HeaderText = "数据";
            this.数据.Name = "数据";
            // 
            // 启用
            // 
            this.启用.HeaderText = "启用";
            this.启用.Name = "启用";
            // 
            // button1
            // 
            this.button1.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.button1.Location = new Point(528, 279);
            this.button1.Name = "button1";
            this.button1.Size = new Size(133, 30);
            this.button1.TabIndex = 1;
            this.button1.Text = "启动";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 20);
            this.label1.Name = "label1";
            this.label1.Size = new Size(53, 12);
            this.label1.TabIndex = 2;
            this.label1.Text = "串口号：";
            // 
            // comboBox1
            // 
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Location = new Point(71, 17);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new Size(97, 20);
            this.comboBox1.TabIndex = 3;
            // 
            // frm发生器
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(673, 321);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.dataGridView1);
            this.Name = "frm发生器";
            this.Text = "WINCE虚拟传感器";
            this.Load += new EventHandler(this.frm发生器_Load);
            ((ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private DataGridView dataGridView1;
        private DataGridViewTextBoxColumn 名称;
        private DataGridViewTextBoxColumn 站号;
        private DataGridViewTextBoxColumn 地址;
        private DataGridViewTextBoxColumn 数据;
        private DataGridViewCheckBoxColumn 启用;
        private Button button1;
        private Label label1;
        private ComboBox comboBox1;
    }
}
