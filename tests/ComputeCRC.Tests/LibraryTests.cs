/*
 * Exercises the diagnostics library directly: reading and writing Intel HEX files into memory
 * regions, word access on PIC32 and dsPIC30 regions, and the address-pair helpers that compare,
 * trim, align and locate ranges. Every test builds fresh region lists through the helpers below,
 * and any HEX file it touches is a copy in its own work folder from ProgramRunner.NewWorkDir, so
 * no state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Archangel.Diagnostics;
using Archangel.Diagnostics.IntelHex;
using Archangel.Diagnostics.Mem;
using Archangel.Diagnostics.Targets;
using Xunit;

namespace ComputeCRC.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Builds the six-region PIC32MZ2048EFH144 map; a new list on each call, so one test's
        /// imported data never reaches another.
        /// </summary>
        private static List<MemRegion> PIC32Regions()
        {
            PIC32.CreatePIC32memRegionsByDevID(PIC32.PIC32devID.PIC32MZ2048EFH144, out List<MemRegion> regions);
            return regions;
        }

        /// <summary>
        /// One dsPIC30 program flash region at address 0 spanning 0x100 addresses, which the word
        /// tests turn into 0x200 data bytes.
        /// </summary>
        private static List<MemRegion> DsPIC30ProgramRegion()
        {
            return new List<MemRegion> { new MemRegionPIC24dsPIC30("ProgramFlash", 0, 0x100, MemRegionPIC24dsPIC30.RegionTypes.ProgramFlashMemory) };
        }

        /// <summary>
        /// Ends are inclusive throughout these tests: the pair 0x0..0xF covers sixteen addresses.
        /// </summary>
        private static AddressPair Pair(UInt32 start, UInt32 end)
        {
            return new AddressPair { StartAddress = start, EndAddress = end };
        }

        [Fact]
        public void PIC32HexImportedAndExportedReadsBackTheSame()
        {
            string dir = ProgramRunner.NewWorkDir();
            List<MemRegion> regions = PIC32Regions();
            List<string> withStartRecord = File.ReadAllLines(Path.Combine(dir, "p32.hex")).ToList();
            // Inserts an Intel HEX record of type 05 just before the final end-of-file record; the
            // later equality check shows the import accepts it and the export does not write it
            // back.
            withStartRecord.Insert(withStartRecord.Count - 1, ":040000059D0000005A");
            File.WriteAllLines(Path.Combine(dir, "start.hex"), withStartRecord);

            I32Hex.ImportFile(Path.Combine(dir, "start.hex"), regions);
            I32Hex.ExportFile(Path.Combine(dir, "out.hex"), regions);

            // The export writes lowercase hex digits, so the original lines are lowercased before
            // comparing.
            string[] expected = File.ReadAllLines(Path.Combine(dir, "p32.hex")).Select(line => line.ToLower()).ToArray();
            Assert.Equal(expected, File.ReadAllLines(Path.Combine(dir, "out.hex")));
            // An empty pair list is rejected with ArgumentException, as is a pair at 0x1E000000
            // that lies in none of the regions.
            Assert.Throws<ArgumentException>(() => I32Hex.ExportFile(Path.Combine(dir, "none.hex"), new List<AddressPair>(), regions));
            Assert.Throws<ArgumentException>(() => I32Hex.ExportFile(Path.Combine(dir, "none.hex"), new List<AddressPair> { Pair(0x1E000000, 0x1E00000F) }, regions));
            // Neither rejected export may leave a file behind.
            Assert.False(File.Exists(Path.Combine(dir, "none.hex")));
        }

        /// <summary>
        /// Each case fails on a single fault: the checksum F3 where F2 is correct, a byte count of
        /// 5 with four data bytes, an upper address 0x1E00 that puts the data outside every PIC32
        /// region, and a data record after the end-of-file record.
        /// </summary>
        [Theory]
        [InlineData("Checksum mismatch on line 2", ":020000041D00DD", ":0400000001020304F3", ":00000001FF")]
        [InlineData("Incorrect number of bytes on line 2", ":020000041D00DD", ":0500000001020304F1", ":00000001FF")]
        [InlineData("Address out of bounds of specified memory regions. Line 2", ":020000041E00DC", ":0400000001020304F2", ":00000001FF")]
        [InlineData("Additional HEX data found on line 3", ":020000041D00DD", ":00000001FF", ":0400000001020304F2")]
        public void ImportRejectsInvalidRecords(string message, params string[] lines)
        {
            string file = Path.Combine(ProgramRunner.NewWorkDir(), "invalid.hex");
            File.WriteAllLines(file, lines);

            // ThrowsAny because the cases raise different exception types; only the start of the
            // message is compared.
            Exception exception = Assert.ThrowsAny<Exception>(() => I32Hex.ImportFile(file, PIC32Regions()));

            Assert.StartsWith(message, exception.Message);
        }

        [Fact]
        public void Word32RoundTripsLittleEndianOnWordBoundaries()
        {
            // The last region of the map is program flash at 0x1D000000, so address 0x1D000010 is
            // byte 0x10 of its data.
            MemRegion region = PIC32Regions().Last();

            region.Set32bitWord(0xCAFEBABE, 0x1D000010);

            Assert.Equal(0xCAFEBABEu, region.Get32bitWord(0x1D000010));
            // The word is stored least significant byte first.
            Assert.Equal(new byte[] { 0xBE, 0xBA, 0xFE, 0xCA }, region.Data.Skip(0x10).Take(4).ToArray());
            // Addresses 0x1D000012 and 0x1D000013 are not on a four-byte boundary, so both the
            // read and the write throw.
            Assert.Throws<ArgumentException>(() => region.Get32bitWord(0x1D000012));
            Assert.Throws<ArgumentException>(() => region.Set32bitWord(1, 0x1D000013));
            Assert.False(region.IsRegionClear());
            region.ClearRegionData();
            Assert.True(region.IsRegionClear());
        }

        [Fact]
        public void DsPIC30DataIsAddressedInWords()
        {
            MemRegion region = DsPIC30ProgramRegion()[0];

            // On this region one address covers two data bytes, so address 6 lands at byte 12 and
            // four bytes fill bytes 12 to 15.
            region.SetData(6, new byte[] { 1, 2, 3, 0 }, 4);
            // Addresses 0x10 and 0x11 mark bytes 0x20 to 0x23 as imported.
            region.SetImportedStateAcrossAddrSpanToTrue(0x10, 0x11);

            Assert.Equal(new byte[] { 1, 2, 3, 0 }, region.GetData(6, 4));
            Assert.Equal(0x00030201u, region.Get32bitWord(6));
            Assert.Equal(new byte[] { 1, 2, 3, 0 }, region.Data.Skip(12).Take(4).ToArray());
            // Only the bytes written by SetData and the span marked above may show as imported
            // among the 0x200 flags.
            Assert.Equal(Enumerable.Range(0, 0x200).Select(i => (i >= 12 && i < 16) || (i >= 0x20 && i < 0x24)), region.IsDataImportedatAddress);
            // Address 0xFF is byte 0x1FE, so four bytes would run past the end of the data.
            Assert.Throws<ArgumentOutOfRangeException>(() => region.SetData(0xFF, new byte[] { 1, 2, 3, 0 }, 4));
            // A span whose start is above its end throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => region.SetImportedStateAcrossAddrSpanToTrue(0x11, 0x10));
        }

        [Fact]
        public void VerifyRegionDataComparesEveryByteOfAWordRange()
        {
            List<MemRegion> first = DsPIC30ProgramRegion();
            List<MemRegion> second = DsPIC30ProgramRegion();
            // The two regions differ only at addresses 6 and 7.
            second[0].SetData(6, new byte[] { 1, 2, 3, 0 }, 4);

            Assert.False(MemRegionHelper.VerifyRegionData(Pair(0x0, 0x7), first, second));
            // Addresses 0 to 5 are identical, so this range verifies.
            Assert.True(MemRegionHelper.VerifyRegionData(Pair(0x0, 0x5), first, second));
            // Both regions hold the same data here, yet this fails because end 0x100 is one past
            // the region's last address 0xFF.
            Assert.False(MemRegionHelper.VerifyRegionData(Pair(0xF0, 0x100), first, second));
            // The list form fails when any one of its pairs fails.
            Assert.False(MemRegionHelper.VerifyRegionData(new List<AddressPair> { Pair(0x0, 0x5), Pair(0x6, 0x7) }, first, second));
        }

        [Fact]
        public void RestrictedRangesAreCutOut()
        {
            List<AddressPair> whole = new List<AddressPair> { Pair(0x0, 0x100) };

            // A restricted range inside the pair splits it in two, dropping exactly 0x10..0x1F.
            Assert.Equal(new[] { Pair(0x0, 0xF), Pair(0x20, 0x100) }, MemRegionHelper.RemRestrictedAddrsFromAddrPairs(whole, Pair(0x10, 0x1F)));
            // Overlapping the end trims the pair to 0xEF; overlapping the start moves it to 0x11;
            // covering it whole leaves nothing; a disjoint range changes nothing.
            Assert.Equal(new[] { Pair(0x0, 0xEF) }, MemRegionHelper.RemRestrictedAddrsFromAddrPairs(whole, Pair(0xF0, 0x200)));
            Assert.Equal(new[] { Pair(0x11, 0x100) }, MemRegionHelper.RemRestrictedAddrsFromAddrPairs(whole, Pair(0x0, 0x10)));
            Assert.Empty(MemRegionHelper.RemRestrictedAddrsFromAddrPairs(whole, Pair(0x0, 0x100)));
            Assert.Equal(whole, MemRegionHelper.RemRestrictedAddrsFromAddrPairs(whole, Pair(0x200, 0x300)));
        }

        [Fact]
        public void AlignAddressPairsWidensToWholeBlocks()
        {
            // Start rounds down and end rounds up to 16-byte blocks: 0x1003..0x1005 becomes
            // 0x1000..0x100F.
            Assert.Equal(new[] { Pair(0x1000, 0x100F) }, MemRegionHelper.AlignAddressPairsTo(Pair(0x1003, 0x1005), 16));
            // A pair already on block edges comes back unchanged.
            Assert.Equal(new[] { Pair(0x1000, 0x101F) }, MemRegionHelper.AlignAddressPairsTo(Pair(0x1000, 0x101F), 16));
        }

        [Fact]
        public void UsedAreasRegionLookupAndClearingFollowTheImport()
        {
            string dir = ProgramRunner.NewWorkDir();
            List<MemRegion> pic32 = PIC32Regions();
            List<MemRegion> dsPIC30 = DsPIC30ProgramRegion();
            // An eight-address region whose imported data runs up to its very last address, to
            // check that a used area ending at the region end is still reported.
            MemRegion fullToItsEnd = new MemRegionPIC24dsPIC30("Flash", 0, 8, MemRegionPIC24dsPIC30.RegionTypes.ProgramFlashMemory);
            fullToItsEnd.SetImportedStateAcrossAddrSpanToTrue(0x0, 0x7);

            I32Hex.ImportFile(Path.Combine(dir, "p32.hex"), pic32);
            I32Hex.ImportFile(Path.Combine(dir, "ds.hex"), dsPIC30);

            // The sample PIC32 file fills one run of 0x40 bytes from the start of program flash.
            Assert.Equal(new[] { Pair(0x1D000000, 0x1D00003F) }, MemRegionHelper.GetListOfAllUsedMemoryAreas(pic32));
            Assert.Equal(new[] { Pair(0x0, 0xF) }, MemRegionHelper.GetListOfAllUsedMemoryAreas(dsPIC30));
            Assert.Equal(new[] { Pair(0x0, 0x7) }, MemRegionHelper.GetListOfAllUsedMemoryAreas(fullToItsEnd));
            // Index 5 is program flash; 0x1FC10100 falls in the third region, which starts at
            // 0x1FC10000.
            Assert.Equal(5, MemRegionHelper.DetermineMemoryRegion(0x1D000000, 0x1D00003F, pic32));
            Assert.Equal(2, MemRegionHelper.DetermineMemoryRegion(0x1FC10100, 0x1FC10103, pic32));
            // This span starts in the region below 0x1FC10000 and ends inside the next one, so no
            // single region holds it and -1 is returned.
            Assert.Equal(-1, MemRegionHelper.DetermineMemoryRegion(0x1FC0FFFC, 0x1FC10003, pic32));
            // 0x1E000000 lies in no region.
            Assert.Equal(-1, MemRegionHelper.DetermineMemoryRegion(0x1E000000, 0x1E000003, pic32));
            MemRegionHelper.ClearAllMemoryRegions(pic32);
            Assert.All(pic32, region => Assert.True(region.IsRegionClear()));
            Assert.Empty(MemRegionHelper.GetListOfAllUsedMemoryAreas(pic32));
            // Clearing a null list throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => MemRegionHelper.ClearAllMemoryRegions(null));
        }

        [Theory]
        [InlineData(PIC32.PIC32devID.PIC32MZ0512EFE064, 0x80000u)]
        [InlineData(PIC32.PIC32devID.PIC32MZ1024EFH100, 0x100000u)]
        [InlineData(PIC32.PIC32devID.PIC32MZ2048EFH144, 0x200000u)]
        public void DeviceMapHasBootRegionsThenProgramFlash(PIC32.PIC32devID part, UInt32 flashSize)
        {
            PIC32.CreatePIC32memRegionsByDevID(part, out List<MemRegion> regions);

            // Every device listed has the same five boot regions followed by program flash; only
            // the flash size differs.
            Assert.Equal(new UInt32[] { 0x1FC00000, 0x1FC0FF00, 0x1FC10000, 0x1FC20000, 0x1FC30000, 0x1D000000 }, regions.Select(region => region.StartAddress));
            Assert.Equal(flashSize, regions[5].Size);
            // The upper half of flash starts at flash start plus half the size: 0x1D000000 +
            // 0x80000 / 2 = 0x1D040000 for the smallest part.
            Assert.Equal(0x1D000000 + flashSize / 2, ((MemRegionPIC32)regions[5]).UpperFlashRegion.StartAddress);
        }

        [Fact]
        public void UnknownDeviceHasNoRegionsAndAddressesMapToPhysical()
        {
            PIC32.CreatePIC32memRegionsByDevID(PIC32.PIC32devID.unknown, out List<MemRegion> regions);

            Assert.Empty(regions);
            // Both examples drop the top three address bits: 0x9D000000 becomes 0x1D000000 and
            // 0xBFC00000 becomes 0x1FC00000.
            Assert.Equal(0x1D000000u, PIC32.ConvertToPhysicalAddress(0x9D000000));
            Assert.Equal(0x1FC00000u, PIC32.ConvertToPhysicalAddress(0xBFC00000));
        }

        [Theory]
        [InlineData(PIC32.Subfamily.PIC322MXv1, 1024u, 128u)]
        [InlineData(PIC32.Subfamily.PIC32MXv2, 4096u, 512u)]
        [InlineData(PIC32.Subfamily.PIC32MK, 4096u, 512u)]
        [InlineData(PIC32.Subfamily.PIC32MZ, 16384u, 2048u)]
        public void PIC32PageAndRowSizesFollowSubfamily(PIC32.Subfamily subfamily, UInt32 pageSize, UInt32 rowSize)
        {
            MemRegionPIC32 region = new MemRegionPIC32("Flash", 0x1D000000, 0x1000, MemRegionPIC32.RegionTypes.ProgramFlashMemory, subfamily);

            Assert.Equal(pageSize, region.PageSizeInBytes);
            // Each mask clears the offset inside a page or row, e.g. a 4096-byte page gives
            // ~0xFFF.
            Assert.Equal(~(pageSize - 1), region.PageMask);
            Assert.Equal(rowSize, region.RowSizeInBytes);
            Assert.Equal(~(rowSize - 1), region.RowMask);
            // An unaligned start address is refused when the region is built.
            Assert.Throws<ArgumentException>(() => new MemRegionPIC32("Flash", 0x1D000002, 0x1000, MemRegionPIC32.RegionTypes.ProgramFlashMemory, subfamily));
        }

        [Fact]
        public void DsPIC30RegionTypesFillErasedWordsWithPadBytes()
        {
            MemRegionPIC24dsPIC30 flash = new MemRegionPIC24dsPIC30("Flash", 0, 4, MemRegionPIC24dsPIC30.RegionTypes.ProgramFlashMemory);
            MemRegionPIC24dsPIC30 eeprom = new MemRegionPIC24dsPIC30("EEPROM", 0x7FF000, 4, MemRegionPIC24dsPIC30.RegionTypes.InternalEEPROM);
            MemRegionPIC24dsPIC30 unitID = new MemRegionPIC24dsPIC30("UnitID", 0x8005C0, 4, MemRegionPIC24dsPIC30.RegionTypes.UnitID);

            // Each 24-bit flash word is three 0xFF bytes and one 0x00 pad byte in a four-byte
            // slot.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0x00, 0xFF, 0xFF, 0xFF, 0x00 }, flash.Data);
            Assert.Equal(DataWidth.TwentyFourBit, flash.DataWidth);
            // EEPROM words are 16 bits: two 0xFF bytes then two 0x00 pad bytes per slot.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0x00, 0x00, 0xFF, 0xFF, 0x00, 0x00 }, eeprom.Data);
            Assert.Equal(DataWidth.SixteenBit, eeprom.DataWidth);
            Assert.NotEqual(0, unitID.MaxReadBlocksPerPacket);
        }
    }
}
