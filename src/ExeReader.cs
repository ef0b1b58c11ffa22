/*
 * Unpacks the single embedded .exe resource into the temp folder when constructed, then launches
 * that copy with hidden windows for each command. ArgumentBuilder joins argument pieces into a
 * ProcessStartInfo, and RunExe runs it synchronously and returns its exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AirTTLB1Updater
{
    public class ExeReader
    {
        public ExeReader()
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            string name = currentAssembly.GetManifestResourceNames().Single(s => s.EndsWith(".exe"));
            using (Stream stream = currentAssembly.GetManifestResourceStream(name))
            if (stream != null)
            {
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "AirTTLB1Updater.exe"), bytes);
            }
        }

        public int RunExe(ProcessStartInfo processInfo)
        {
            using (var process = new Process { StartInfo = processInfo })
            {
                try { process.Start(); }
                catch (Exception)
                {
                    // A start failure returns -1, which the updater's SetErrorState treats as an
                    // unknown error rather than a firmware error (-4).
                    return -1;
                }
                // Blocks the calling thread until the helper exits.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public ProcessStartInfo ArgumentBuilder(List<string> argList )
        {
            // The pieces are joined with no separator: ["", "3", " erase "] gives "3 erase ", and
            // an empty list leaves args null.
            var args = argList.Aggregate<string, string>(null, (current, str) => current + str);

            var processInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Path.GetTempPath(), "AirTTLB1Updater.exe"),
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = args
            };
            return processInfo;
        }
    }
}
