/*
 * Describes a byte-addressed flash region of a 32-bit target, with every byte set to 0xFF and one
 * import flag per byte. The constructor rejects a start or size that is not a multiple of four. It
 * then takes page and row sizes from the subfamily and erase capabilities from the region type.
 * Program flash is also split into equal lower and upper halves.
 */
using System;
using System.Linq;
using Archangel.Diagnostics.Targets;
using static Archangel.Diagnostics.Targets.PIC32;

namespace Archangel.Diagnostics.Mem
{
    public class MemRegionPIC32 : MemRegion
    {
        public enum RegionTypes
        {
            ProgramFlashMemory,
            BootFlashMemory,
        }
        public readonly RegionTypes RegionType;
        public readonly bool IsPageEraseSupported;
        public readonly bool IsLowerProgramEraseSupported;
        public readonly bool IsUpperProgramEraseSupported;
        public readonly bool IsFullProgramEraseSupported;
        public readonly AddressPair LowerFlashRegion;
        public readonly AddressPair UpperFlashRegion;

        public readonly uint PageSizeInBytes;
        public readonly uint PageMask;
        public readonly uint RowSizeInBytes;
        public readonly uint RowMask;
        public readonly uint QuadWordSizeInBytes;
        public readonly uint QuadWordMask;
        public readonly uint WordSizeInBytes;
        public readonly AddressPair LastAddrRangeToProgram;

        public MemRegionPIC32(string regionName, uint regionStartAddress, uint regionSize, RegionTypes memRegionType, Subfamily pic32Family) :
            base(regionName, regionStartAddress, regionSize)
        {
            TargetEndianness = Endianness.LittleEndian;
            BytesPerAddress = 1;
            this.DataWidth = DataWidth.ThirtyTwoBit;
            this.Data = Enumerable.Repeat((byte)0xFF, (int)this.Size * this.BytesPerAddress).ToArray();
            this.IsDataImportedatAddress = new bool[this.Size * this.BytesPerAddress];

            // Check for mis-alignment
            if ((StartAddress % 4) != 0)
            {
                // Both checks run after the buffers are allocated; a start such as 0x1D000002
                // fails because instructions are four bytes.
                throw new ArgumentException(string.Format("regionStartAddress ({0}) does not fall on an instruction boundary", StartAddress));
            }

            if ((Size % 4) != 0)
            {
                throw new ArgumentException(string.Format("regionSize ({0}) must be an exact multiple of instruction size", Size));
            }

            RegionType = memRegionType;

            // Setup parameters by family.
            switch (pic32Family)
            {
                // Each mask is the complement of its block size minus one and clears the offset
                // inside a block, e.g. 0x1D000A34 & 0xFFFFFC00 gives page start 0x1D000800.
                case Subfamily.PIC322MXv1:
                    PageSizeInBytes = 1024; // Page is 256 32-bit instructions
                    PageMask = 0xFFFFFC00;
                    RowSizeInBytes = 128; // Row is 32 32-bit instructions
                    RowMask = 0xFFFFFF80;
                    break;
                case Subfamily.PIC32MXv2:
                case Subfamily.PIC32MK:
                    PageSizeInBytes = 4096; // Page is 1024 32-bit instructions
                    PageMask = 0xFFFFF000;
                    RowSizeInBytes = 512; // Row is 128 32-bit instructions
                    RowMask = 0xFFFFFE00;
                    break;
                // Unlisted subfamilies share the largest page and row sizes with PIC32MZ.
                case Subfamily.PIC32MZ:
                default:
                    PageSizeInBytes = 16384; // Page is 1024 128-bit (4096 32-bit) instructions
                    PageMask = 0xFFFFC000;
                    RowSizeInBytes = 2048; // Rows is 128 128-bit (512 32-bit) instructions
                    RowMask = 0xFFFFF800;
                    break;
            }
            // These sizes are the same for every subfamily.
            QuadWordSizeInBytes = 16; // QW is 4 32-bit instructions
            QuadWordMask = 0xFFFFFFF0;
            WordSizeInBytes = 4;  // Word is one 32-bit instruction

            // Specific memory region setups
            switch (RegionType)
            {
                case RegionTypes.ProgramFlashMemory:
                    this.IsPageEraseSupported = true;
                    this.IsLowerProgramEraseSupported = true;
                    this.IsUpperProgramEraseSupported = true;
                    this.IsFullProgramEraseSupported = true;

                    // Size is a multiple of four, so halving is exact: start 0x1D000000 with size
                    // 0x80000 gives lower 0x1D000000–0x1D03FFFF and upper 0x1D040000–0x1D07FFFF.
                    this.LowerFlashRegion.StartAddress = regionStartAddress;
                    this.LowerFlashRegion.EndAddress = regionStartAddress + regionSize / 2 - 1;
                    this.UpperFlashRegion.StartAddress = regionStartAddress + regionSize / 2;
                    this.UpperFlashRegion.EndAddress = regionStartAddress + regionSize - 1;

                    // A fixed 16-byte range, one quad word, set regardless of regionStartAddress.
                    this.LastAddrRangeToProgram.StartAddress = 0x1D000000;
                    this.LastAddrRangeToProgram.EndAddress = 0x1D00000F;
                    break;

                // Only page erase is allowed, and the lower, upper and last-range address pairs
                // are not assigned for boot flash.
                case RegionTypes.BootFlashMemory:
                    this.IsPageEraseSupported = true;
                    this.IsLowerProgramEraseSupported = false;
                    this.IsUpperProgramEraseSupported = false;
                    this.IsFullProgramEraseSupported = false;
                    break;

                // Any other region type leaves every erase flag false.
                default:
                    break;
            }
        }
    }
}
