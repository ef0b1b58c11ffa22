using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AirTTLB1Updater.Tests
{
    /// <summary>
    /// Plugs and unplugs device 1 of the stand-in helper (stubs/AirRemoteHelper), and waits for the updater.
    /// </summary>
    internal static class Device
    {
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "AirRemoteDevice1");

        public static string Memory
        {
            get { return Path.Combine(Folder, "memory"); }
        }

        // True while the helper works on the device: it keeps a "busy" file there meanwhile.
        public static bool Busy
        {
            get { return File.Exists(Path.Combine(Folder, "busy")); }
        }

        public static void Plug()
        {
            Directory.CreateDirectory(Folder);
        }

        public static void Unplug()
        {
            // The helper may write into the folder while it is deleted.
            while (Directory.Exists(Folder))
            {
                try { Directory.Delete(Folder, true); }
                catch (IOException) { }
            }
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }
    }
}
