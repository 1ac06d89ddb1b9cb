using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ComputeCRC.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void DsPIC30CrcIsStoredAfterRegionInDefaultOutput()
        {
            string dir = ProgramRunner.NewWorkDir();

            string output = ProgramRunner.Run(dir, "--hexin", "ds.hex", "--e1", "0x7");

            Assert.Contains("CRC for region 1: 0xEB12B330", output);
            Assert.Contains("Success!", output);
            Dictionary<UInt32, byte> input = ProgramRunner.ReadHex(Path.Combine(dir, "ds.hex"));
            Dictionary<UInt32, byte> saved = ProgramRunner.ReadHex(Path.Combine(dir, "ds.wCRC.hex"));
            byte[] crcBytes = { 0x30, 0xB3, 0x00, 0x00, 0x12, 0xEB, 0x00, 0x00 };
            Assert.Equal(crcBytes, ProgramRunner.BytesAt(saved, 0x10, 8));
            for (UInt32 i = 0; i < 8; i++)
            {
                input[0x10 + i] = crcBytes[i];
            }
            Assert.Equal(input, saved);
        }
    }
}
