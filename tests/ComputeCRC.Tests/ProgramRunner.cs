/*
 * Helpers for running the built ComputeCRC program as a separate process and checking what it
 * prints and writes. Run starts the program in a given folder and returns its combined output;
 * NewWorkDir prepares such a folder with the sample files; ReadHex and BytesAt turn a written HEX
 * file into a byte-address map and read bytes out of it for comparison.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ComputeCRC.Tests
{
    /// <summary>
    /// Runs the built program as its own process (its options and regions live in static fields)
    /// and reads the HEX files it writes.
    /// </summary>
    internal static class ProgramRunner
    {
        public static string Run(string workDir, params string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ArgumentList passes each argument on its own, so none needs quoting.
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ComputeCRC.dll"));
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            using (Process process = Process.Start(startInfo))
            {
                // All standard output comes first in the returned text, then all standard error.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// The CRC that the program printed for one region.
        /// </summary>
        public static UInt32 PrintedCrc(string output, int region)
        {
            // Only uppercase hex digits match, and the region number is part of the pattern, so
            // region 1 never matches the text for region 10.
            Match match = Regex.Match(output, "CRC for region " + region + ": 0x([0-9A-F]+)");
            Assert.True(match.Success, output);
            return UInt32.Parse(match.Groups[1].Value, NumberStyles.HexNumber);
        }

        /// <summary>
        /// A new folder holding copies of the shipped sample files.
        /// </summary>
        public static string NewWorkDir()
        {
            // A GUID folder under the temp path keeps every test run apart; copies there may be
            // changed freely.
            string workDir = Path.Combine(Path.GetTempPath(), "ComputeCRC.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDir);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
            {
                File.Copy(file, Path.Combine(workDir, Path.GetFileName(file)));
            }
            return workDir;
        }

        /// <summary>
        /// Byte address to byte for every data record, following extended linear address records.
        /// </summary>
        public static Dictionary<UInt32, byte> ReadHex(string file)
        {
            Dictionary<UInt32, byte> bytes = new Dictionary<UInt32, byte>();
            UInt32 upperAddress = 0;
            foreach (string line in File.ReadAllLines(file))
            {
                // Drops the leading colon; byte 0 is the count, bytes 1 and 2 the offset, byte 3
                // the record type; the checksum is not checked.
                byte[] record = Convert.FromHexString(line.Substring(1));
                // Offset joined with the current upper address; only data records use it.
                UInt32 address = upperAddress | (UInt32)((record[1] << 8) | record[2]);
                if (record[3] == 4)
                {
                    // A type-04 record sets the upper 16 bits, e.g. :020000041D00DD gives
                    // 0x1D000000; all other types besides data are skipped.
                    upperAddress = (UInt32)((record[4] << 24) | (record[5] << 16));
                }
                else if (record[3] == 0)
                {
                    for (int i = 0; i < record[0]; i++)
                    {
                        bytes[address + (UInt32)i] = record[4 + i];
                    }
                }
            }
            return bytes;
        }

        public static byte[] BytesAt(Dictionary<UInt32, byte> hex, UInt32 address, int count)
        {
            byte[] result = new byte[count];
            for (int i = 0; i < count; i++)
            {
                // Throws KeyNotFoundException if any byte in the range is absent from the file.
                result[i] = hex[address + (UInt32)i];
            }
            return result;
        }
    }
}
