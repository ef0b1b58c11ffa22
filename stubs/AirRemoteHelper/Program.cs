// Stand-in for the remote-control device and the helper program that talks to it over USB; neither can
// be had here. Device N is plugged in while the folder AirRemoteDevice<N> exists in the temp folder;
// its memory is the file "memory" in that folder. Called as "<id> connect|erase|load|verify|reset
// [hex file]"; exit code 0 is success.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace AirRemoteHelper
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var device = Path.Combine(Path.GetTempPath(), "AirRemoteDevice" + args[0]);
            // Present while a command works on the device: it is busy and does not connect.
            var busy = Path.Combine(device, "busy");
            if (args[1] == "connect")
                return Directory.Exists(device) && !File.Exists(busy) ? 0 : 1;
            try
            {
                File.WriteAllText(busy, "");
                Thread.Sleep(1000);
                var result = Run(args[1], Path.Combine(device, "memory"), args.Length > 2 ? args[2] : null);
                File.Delete(busy);
                // A device unplugged meanwhile fails the command.
                return Directory.Exists(device) ? result : 1;
            }
            catch (IOException)
            {
                return 1;
            }
        }

        private static int Run(string command, string memory, string hexfile)
        {
            switch (command)
            {
                case "erase":
                    File.WriteAllBytes(memory, new byte[0]);
                    return 0;
                case "load":
                    byte[] image;
                    try { image = File.ReadAllBytes(hexfile); }
                    catch (Exception) { return -4; }
                    File.WriteAllBytes(memory, image);
                    return 0;
                case "verify":
                    return File.Exists(memory) && File.ReadAllBytes(memory).SequenceEqual(File.ReadAllBytes(hexfile)) ? 0 : -4;
                case "reset":
                    return 0;
            }
            return 1;
        }
    }
}
