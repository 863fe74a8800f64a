/*
 * Entry point that opens the main window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace iShow_V2
{
    static class Program
    {
        //应用程序的主入口点
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
