/*
 * Entry point: runs MainForm on a single-threaded apartment thread until the window closes.
 */
using System;
using System.Windows.Forms;

namespace DCCMonitor
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
