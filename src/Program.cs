/*
 * Entry point: runs a MainWindow with a new updater on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace AirTTLB1Updater
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.Run(new MainWindow(new AirRemoteFirmwareUpdater()));
        }
    }
}
