/*
 * Drives a firmware update by running an external helper executable once per step: erase, load,
 * verify and reset, each addressed to the device number held by the owning
 * AirRemoteFirmwareUpdater. Each step builds its command text in the shared CurrentArgList, turns
 * it into process settings through ExeReader and returns the helper's exit code. Setting the
 * updater's State here drives its progress timer. The steps must run in order, because loading
 * captures the hex path that verifying reuses.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AirTTLB1Updater
{
    public class AirRemoteFirmwareUpdateProcedure
    {
        /// <summary>
        /// Reused for every command and also filled by the updater's device-detection loop, so each
        /// method clears it before adding its pieces.
        /// </summary>
        public List<String> CurrentArgList;
        public ProcessStartInfo CurrentProcessArgs;
        public AirRemoteFirmwareUpdater AirRemoteFirmwareUpdater { get; set; }
        public ExeReader CppExecutable;
        /// <summary>
        /// Copied from the updater by LoadNewFirmware; VerifyNewFirmware reads only this field, so
        /// a verify must follow a load.
        /// </summary>
        public string Hexfile;

        public AirRemoteFirmwareUpdateProcedure()
        {
            CurrentArgList = new List<string>();
            CppExecutable = new ExeReader();
        }

        public string FindFileForDevice()
        {
            // Single throws if the assembly embeds no .hex resource or more than one.
            return ExtractHexfiles(Assembly.GetExecutingAssembly().GetManifestResourceNames().Single(s => s.EndsWith(".hex")));
        }

        private static string ExtractHexfiles(string resource)
        {
            // A fixed temp name, so each call overwrites the last copy; the path is returned even
            // when the stream is null and nothing was written.
            var outputPath = Path.Combine(Path.GetTempPath(), "hexfile.hex");
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            if (s != null)
            {
                var b = new byte[s.Length];
                s.Read(b, 0, b.Length);
                File.WriteAllBytes(outputPath, b);
            }
            return outputPath;
        }

        public int EraseFirmware()
        {
            // Setting State runs the updater's OnPropertyChanged, which starts the progress timer
            // for Erasing that the Loading and Verifying states later retune.
            AirRemoteFirmwareUpdater.State = StateOfUpdate.Erasing;
            CurrentArgList.Clear();
            CurrentArgList.Add("");
            CurrentArgList.Add(AirRemoteFirmwareUpdater.DevId.ToString(CultureInfo.InvariantCulture));
            // Pieces are joined with no separator, so DevId 3 gives the argument string "3 erase
            // ".
            CurrentArgList.Add(" erase ");

            CurrentProcessArgs = CppExecutable.ArgumentBuilder(CurrentArgList);
            return CppExecutable.RunExe(CurrentProcessArgs);
        }

        public int LoadNewFirmware()
        {
            Hexfile = AirRemoteFirmwareUpdater.Hexfile;
            AirRemoteFirmwareUpdater.State = StateOfUpdate.Loading;
            CurrentArgList.Clear();
            CurrentArgList.Add(AirRemoteFirmwareUpdater.DevId.ToString(CultureInfo.InvariantCulture));
            CurrentArgList.Add(" load ");
            // The quotes keep a temp path with spaces as one argument, as in 3 load "C:\My
            // Temp\hexfile.hex".
            CurrentArgList.Add("\"");
            CurrentArgList.Add(Hexfile);
            CurrentArgList.Add("\"");
            
            CurrentProcessArgs = CppExecutable.ArgumentBuilder(CurrentArgList);

            CurrentArgList.Clear();
            return CppExecutable.RunExe(CurrentProcessArgs);
        }

        public int VerifyNewFirmware()
        {
            AirRemoteFirmwareUpdater.State = StateOfUpdate.Verifying;
            CurrentArgList.Clear();
            CurrentArgList.Add(AirRemoteFirmwareUpdater.DevId.ToString(CultureInfo.InvariantCulture));
            CurrentArgList.Add(" verify ");
            CurrentArgList.Add("\"");
            CurrentArgList.Add(Hexfile);
            CurrentArgList.Add("\"");

            CurrentProcessArgs = CppExecutable.ArgumentBuilder(CurrentArgList);
            return CppExecutable.RunExe(CurrentProcessArgs);
        }

        public int ResetTheDevice()
        {
            CurrentArgList.Clear();
            CurrentArgList.Add(AirRemoteFirmwareUpdater.DevId.ToString(CultureInfo.InvariantCulture));
            CurrentArgList.Add(" reset ");
            CurrentProcessArgs = CppExecutable.ArgumentBuilder(CurrentArgList);
            // Returns the helper's exit code, or -1 if it could not start; unlike the other steps
            // it leaves State unchanged.
            return CppExecutable.RunExe(CurrentProcessArgs);
        }
    }
}
