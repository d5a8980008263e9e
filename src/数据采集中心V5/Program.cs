/*
 * Starts the Windows Forms message loop with frm发生器 as the main window.
 */
using System;
using System.Windows.Forms;

namespace 数据采集中心V5
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frm发生器());
        }
    }
}
