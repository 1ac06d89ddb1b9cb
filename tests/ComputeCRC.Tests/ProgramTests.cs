/*
 * Runs the whole ComputeCRC program against the sample HEX files and checks its printed CRCs, its
 * messages and the bytes of the HEX file it writes. Each test works in a fresh folder from
 * ProgramRunner.NewWorkDir and reads the written file with ProgramRunner.ReadHex, so the checks
 * cover byte placement, word padding and byte order as well as the CRC values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ComputeCRC.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void DsPIC30CrcIsStoredAfterRegionInDefaultOutput()
        {
            string dir = ProgramRunner.NewWorkDir();

            // Only the end address is given; the default output name is the input name with .wCRC
            // before .hex.
            string output = ProgramRunner.Run(dir, "--hexin", "ds.hex", "--e1", "0x7");

            Assert.Contains("CRC for region 1: 0xEB12B330", output);
            Assert.Contains("Success!", output);
            Dictionary<UInt32, byte> input = ProgramRunner.ReadHex(Path.Combine(dir, "ds.hex"));
            Dictionary<UInt32, byte> saved = ProgramRunner.ReadHex(Path.Combine(dir, "ds.wCRC.hex"));
            // CRC 0xEB12B330 in default order: low half 0xB330 stored as 30 B3 in the first
            // four-byte slot, high half 0xEB12 as 12 EB in the next, each padded with two zeros.
            byte[] crcBytes = { 0x30, 0xB3, 0x00, 0x00, 0x12, 0xEB, 0x00, 0x00 };
            // Byte 0x10 is address 0x8, the first address after the region end 0x7.
            Assert.Equal(crcBytes, ProgramRunner.BytesAt(saved, 0x10, 8));
            for (UInt32 i = 0; i < 8; i++)
            {
                input[0x10 + i] = crcBytes[i];
            }
            // Apart from the CRC bytes, the written file must hold exactly the input data.
            Assert.Equal(input, saved);
        }

        [Theory]
        [InlineData("PIC32MZ2048EFH144", "0", "PIC32MZ2048EFH144", new byte[] { 0x06, 0x5A, 0x7A, 0x12 })]
        [InlineData("119574611", "1", "PIC32MZ2048EFH064", new byte[] { 0x12, 0x7A, 0x5A, 0x06 })]
        public void PIC32CrcOfVirtualRangeIsStoredAtPhysicalAddress(string part, string reversed, string partName, byte[] stored)
        {
            string dir = ProgramRunner.NewWorkDir();

            string output = ProgramRunner.Run(dir, "--hexin", "p32.hex", "-t", "PIC32", "--uc", part,
                "--s1", "0x9D000000", "--e1", "0x9D00001F", "--r1", reversed);

            Assert.Contains("Target Microcontroller Part Number: " + partName, output);
            // The virtual start 0x9D000000 is reported and used as physical 0x1D000000.
            Assert.Contains("Region 1 Start Address: 0x1D000000", output);
            Assert.Equal(0x065A7A12u, ProgramRunner.PrintedCrc(output, 1));
            Dictionary<UInt32, byte> saved = ProgramRunner.ReadHex(Path.Combine(dir, "p32.wCRC.hex"));
            // Order 0 stores the CRC most significant byte first here, order 1 reverses it; the
            // four bytes go right after end 0x1D00001F.
            Assert.Equal(stored, ProgramRunner.BytesAt(saved, 0x1D000020, 4));
            // The byte just past the four CRC bytes must read 0x25.
            Assert.Equal(0x25, saved[0x1D000024]);
        }

        [Fact]
        public void ThreeRegionsEachGetTheirOwnCrcAndOrder()
        {
            string dir = ProgramRunner.NewWorkDir();

            string output = ProgramRunner.Run(dir, "--hexin", "ds.hex", "--s1", "0x0", "--e1", "0x3", "--r1", "1",
                "--s2", "0x8", "--e2", "0xA", "--s3", "0x7FF000", "--e3", "0x7FF003", "--r3", "1");

            // Region 2 ends on even address 0xA, which draws a warning.
            Assert.Contains("WARNING: Even address specified for section 2 ending address", output);
            Assert.Equal(0x77EEF658u, ProgramRunner.PrintedCrc(output, 1));
            Assert.Equal(0xF21D7CBCu, ProgramRunner.PrintedCrc(output, 2));
            Assert.Equal(0xC704DD7Bu, ProgramRunner.PrintedCrc(output, 3));
            Dictionary<UInt32, byte> saved = ProgramRunner.ReadHex(Path.Combine(dir, "ds.wCRC.hex"));
            // Region 1 ends at 0x3, so its CRC goes to address 0x4, byte 0x8; order 1 puts 0x77EE
            // in the first slot.
            Assert.Equal(new byte[] { 0x77, 0xEE, 0, 0, 0xF6, 0x58, 0, 0 }, ProgramRunner.BytesAt(saved, 0x8, 8));
            // Region 2's CRC lands at byte 0x18, address 0xC, in default order.
            Assert.Equal(new byte[] { 0xBC, 0x7C, 0, 0, 0x1D, 0xF2, 0, 0 }, ProgramRunner.BytesAt(saved, 0x18, 8));
            // The EEPROM region ends at 0x7FF003, so its CRC sits at address 0x7FF004, byte
            // 0xFFE008.
            Assert.Equal(new byte[] { 0xC7, 0x04, 0, 0, 0xDD, 0x7B, 0, 0 }, ProgramRunner.BytesAt(saved, 0xFFE008, 8));
        }

        [Fact]
        public void MapSymbolsGiveRegionAddresses()
        {
            string dir = ProgramRunner.NewWorkDir();
            // Map lines are name, start and size; appcode_old and append check that symbols are
            // matched by whole name.
            File.WriteAllLines(Path.Combine(dir, "build.map"), new[] { "appcode_old 0x000100 0x000020", "appcode 0x000000 0x000010", "append 0x000008 0x4" });
            File.WriteAllLines(Path.Combine(dir, "p32.map"), new[] { "app 0x9D000000 0x40" });

            // Symbols take decimal or hex offsets: appcode+2..appcode+0x5 and append-6..append-0x3
            // both give 2..5, so regions 2 and 3 print the same CRC despite different storage
            // order.
            string dsOutput = ProgramRunner.Run(dir, "--hexin", "ds.hex", "--mapfile", "build.map", "--s1", "appcode", "--e1", "appcode.end",
                "--s2", "appcode+2", "--e2", "appcode+0x5", "--r2", "1", "--s3", "append-6", "--e3", "append-0x3");
            // With -m and no file name, the map file named after the HEX file, p32.map, is read.
            string pic32Output = ProgramRunner.Run(dir, "--hexin", "p32.hex", "-t", "PIC32", "--uc", "PIC32MZ2048EFH144", "-m",
                "--s1", "app", "--e1", "app.end", "--r1", "1");

            // The .end of appcode, last address 0xF, is reported as 0xB, leaving four addresses
            // inside the symbol for the CRC.
            Assert.Contains("Region 1 End Address:   0xB\n", dsOutput);
            Assert.Equal(0xFC382174u, ProgramRunner.PrintedCrc(dsOutput, 1));
            Assert.Equal(0x0C6B8CB0u, ProgramRunner.PrintedCrc(dsOutput, 2));
            Assert.Equal(0x0C6B8CB0u, ProgramRunner.PrintedCrc(dsOutput, 3));
            Assert.Contains("Region 1 End Address:   0x1D00003B\n", pic32Output);
            Assert.Equal(0xDDAAA75Au, ProgramRunner.PrintedCrc(pic32Output, 1));
            Dictionary<UInt32, byte> saved = ProgramRunner.ReadHex(Path.Combine(dir, "p32.wCRC.hex"));
            // Likewise for PIC32: .end gives 0x1D00003B and the CRC fills the last four bytes of
            // the 0x40-byte symbol.
            Assert.Equal(new byte[] { 0x5A, 0xA7, 0xAA, 0xDD }, ProgramRunner.BytesAt(saved, 0x1D00003C, 4));
        }

        [Fact]
        public void KeyAndSeedChangeTheCrc()
        {
            string dir = ProgramRunner.NewWorkDir();

            string output = ProgramRunner.Run(dir, "--hexin", "ds.hex", "--e1", "0x7", "-k", "0x1EDC6F41", "--seed", "0xFFFFFFFF");

            // Same range as the default test, whose CRC was 0xEB12B330; only the key and seed
            // differ.
            Assert.Equal(0x6757303Au, ProgramRunner.PrintedCrc(output, 1));
        }

        [Theory]
        [InlineData("sub/ds.hex", null, "sub/ds.wCRC.hex")]
        [InlineData("ds.hex", "out.hex", "out.hex")]
        [InlineData("ds.hex", "sub/out", "sub/out.hex")]
        public void OutputGoesToDefaultOrGivenFile(string hexIn, string hexOut, string expectedFile)
        {
            string dir = ProgramRunner.NewWorkDir();
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.Copy(Path.Combine(dir, "ds.hex"), Path.Combine(dir, "sub", "ds.hex"));
            List<string> args = new List<string> { "--hexin", hexIn, "--e1", "0x7" };
            if (hexOut != null)
            {
                args.AddRange(new[] { "--hexout", hexOut });
            }

            string output = ProgramRunner.Run(dir, args.ToArray());

            Assert.Contains("Success!", output);
            // 0x30 is the first stored CRC byte of the default run, showing the expected file was
            // written; an output name without extension gets .hex added.
            Assert.Equal(0x30, ProgramRunner.ReadHex(Path.Combine(dir, expectedFile))[0x10]);
        }

        [Theory]
        [InlineData("Error-- Specified target type \"foo\" is invalid.", "--hexin", "ds.hex", "--e1", "0x7", "-t", "foo")]
        [InlineData("Error-- Specified target type \"3\" is invalid.", "--hexin", "ds.hex", "--e1", "0x7", "-t", "3")]
        [InlineData("Error-- Specified microcontroller  \"junk\" is invalid.", "--hexin", "ds.hex", "--e1", "0x7", "-t", "PIC32", "--uc", "junk")]
        [InlineData("Error-- Specified microcontroller \"unknown\" is invalid.", "--hexin", "ds.hex", "--e1", "0x7", "-t", "PIC32")]
        [InlineData("Error-- Format of CRC key invalid: 04C11DB7", "--hexin", "ds.hex", "--e1", "0x7", "-k", "04C11DB7")]
        [InlineData("Error-- Unable to parse CRC key specified: 0xZZ", "--hexin", "ds.hex", "--e1", "0x7", "-k", "0xZZ")]
        [InlineData("Error-- Format of CRC seed invalid: 123", "--hexin", "ds.hex", "--e1", "0x7", "--seed", "123")]
        [InlineData("Error-- Specified CRC #2 storage order \"2\" is invalid.", "--hexin", "ds.hex", "--e1", "0x7", "--r2", "2")]
        [InlineData("Error-- Specified CRC #3 storage order is invalid.", "--hexin", "ds.hex", "--e1", "0x7", "--r3", "10")]
        [InlineData("Error-- HEX file not found.", "--hexin", "none.hex", "--e1", "0x7")]
        [InlineData("Error-- MAP file not found.", "--hexin", "ds.hex", "--e1", "0x7", "-m")]
        [InlineData("Error-- MAP file not found.", "--hexin", "ds.hex", "--e1", "0x7", "--mapfile", "none.map")]
        [InlineData("Error-- The directory for the specified save file location does not exist.", "--hexin", "ds.hex", "--e1", "0x7", "--hexout", "nodir/out.hex")]
        [InlineData("Section starting address cannot be equivalent or greater than ending address.", "--hexin", "ds.hex", "--e1", "0x7", "--s1", "0x7")]
        [InlineData("Error-- Region addresses could not be parsed.", "--hexin", "ds.hex", "--e1", "0x7", "--mapfile", "build.map", "--s1", "nosym")]
        [InlineData("Error-- Region addresses could not be parsed.", "--hexin", "ds.hex", "--e1", "0x7", "--s1", "start")]
        [InlineData("Error-- CRC range not within a specified target memory range", "--hexin", "ds.hex", "--s1", "0x17FFF", "--e1", "0x18003")]
        [InlineData("Error-- Specified CRC size not supported.", "--hexin", "ds.hex", "--e1", "0x7", "-c", "16")]
        [InlineData("Checksum mismatch on line 1", "--hexin", "bad.hex", "--e1", "0x7")]
        public void InvalidInputPrintsErrorAndWritesNoFile(string message, params string[] args)
        {
            string dir = ProgramRunner.NewWorkDir();
            File.WriteAllLines(Path.Combine(dir, "build.map"), new[] { "appcode 0x000000 0x000010" });
            File.WriteAllLines(Path.Combine(dir, "bad.hex"), new[] { ":100000000102030004050600070809000A0B0C00A3", ":00000001FF" });
            string[] filesBefore = Directory.GetFiles(dir);

            string output = ProgramRunner.Run(dir, args);

            Assert.Contains(message, output);
            Assert.DoesNotContain("Success!", output);
            // Directory listing is compared before and after, so any written file fails the test.
            Assert.Equal(filesBefore, Directory.GetFiles(dir));
        }

        [Fact]
        public void HelpAndVersionPrintParserOutput()
        {
            string dir = ProgramRunner.NewWorkDir();

            string help = ProgramRunner.Run(dir, "--help");
            string version = ProgramRunner.Run(dir, "--version");

            Assert.Contains("--hexin", help);
            Assert.Contains("Store CRC of third memory region in Reverse Byte", help);
            Assert.StartsWith("ComputeCRC 1.0.0", version);
        }
    }
}
