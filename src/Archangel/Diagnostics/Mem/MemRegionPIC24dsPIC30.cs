/*
 * Describes one memory region of a word-addressed target where each address holds two bytes, so an
 * instruction of four stored bytes spans two addresses. A small 24-bit address struct converts to
 * and from uint and splits into three bytes. The constructor sets data width and read and write
 * block sizes by region type. It then fills the byte buffer with 0xFF, zeroes the unused bytes of
 * each four-byte group, and leaves one import flag per byte for MemRegionHelper to scan.
 */
using System;
using System.Linq;
using Archangel.Diagnostics.Targets;

namespace Archangel.Diagnostics.Mem
{
    public class MemRegionPIC24dsPIC30 : MemRegion
    {
        /// <summary>
        /// Wraps a target address limited to 24 bits; the implicit conversions let a plain uint be
        /// passed wherever this type is expected, e.g. 0x12345678 becomes 0x345678.
        /// </summary>
        public struct pic24dsPIC30address
        {
            public UInt32 Address { get; set; }

            public pic24dsPIC30address(UInt32 value)
            {
                // only keep 24 bits
                Address = value & 0xFFFFFF;
            }

            public pic24dsPIC30address(byte highByte, byte midByte, byte lowByte)
            {
                Address = (((UInt32)highByte << 16) & 0xFF0000) |
                            (((UInt32)midByte << 8) & 0x00FF00) |
                            (((UInt32)lowByte << 0) & 0x0000FF);
            }

            public static implicit operator pic24dsPIC30address(uint x)
        {
            return new pic24dsPIC30address(x & 0xFFFFFF);
        }

            public static implicit operator uint(pic24dsPIC30address x)
            {
                return x.Address;
            }

            /// <summary>
            /// Each byte setter masks the value into its own lane and leaves the other two bytes
            /// unchanged, e.g. setting HighByte to 0x01 on 0x00ABCD gives 0x01ABCD.
            /// </summary>
            public byte HighByte
            {
                get { return (byte)((Address >> 16) & 0xFF); }
                set { Address = (Address & 0xFF00FFFF) | (((UInt32)value << 16) & 0xFF0000); }
            }

            public byte MidByte
            {
                get { return (byte)((Address >> 8) & 0xFF); }
                set { Address = (Address & 0xFFFF00FF) | (((UInt32)value << 8) & 0xFF00); }
            }

            public byte LowByte
            {
                get { return (byte)(Address & 0xFF); }
                set { Address = (Address & 0xFFFFFF00) | ((UInt32)value & 0xFF); }
            }

            /// <summary>
            /// Each address covers two bytes, matching BytesPerAddress below, so address 0x100 is
            /// byte 0x200.
            /// </summary>
            public UInt32 AsByteAddr()
            {
                return Address * 2;
            }

            /// <summary>
            /// Gives the byte index inside a region starting at memoryOffset, e.g. address 0x110 in
            /// a region at 0x100 is byte 0x20; memoryOffset must not exceed Address, since the
            /// unsigned subtraction would wrap.
            /// </summary>
            public UInt32 AsByteOffset(UInt32 memoryOffset)
            {
                return (Address - memoryOffset) * 2;
            }
        }

        /// <summary>
        /// Four stored bytes per instruction, i.e. two addresses; the fill loops below step through
        /// Data in groups of this size.
        /// </summary>
        public const ushort InstructionSizeInBytes = 4;

        public enum RegionTypes
        {
            ProgramFlashMemory,
            InternalEEPROM,
            ConfigRegisters,
            UnitID
        }

        /// <summary>
        /// All set once in the constructor by region type; ConfigRegistersMasks is assigned only
        /// for ConfigRegisters and stays null otherwise, and the default branch leaves every block
        /// size at zero.
        /// </summary>
        public readonly RegionTypes RegionType;
        public readonly ushort BytesPerWriteBlock;
        public readonly ushort BytesPerReadBlock;
        public readonly ushort BytesPerEraseBlock;
        public readonly ushort MaxWriteBlocksPerPacket;
        public readonly ushort MaxReadBlocksPerPacket;
        public readonly ushort[] ConfigRegistersMasks;

        public MemRegionPIC24dsPIC30(string regionName, pic24dsPIC30address regionStartAddress, uint regionLength, RegionTypes memRegionType) :
            this(regionName, regionStartAddress, regionLength, memRegionType, null)
        {
        }

        public MemRegionPIC24dsPIC30(string regionName, pic24dsPIC30address regionStartAddress, uint regionSize, RegionTypes memRegionType, ushort[] configurationRegisterMasks) :
            base(regionName, regionStartAddress, regionSize)
        {
            TargetEndianness = Endianness.LittleEndian;
            // The hex import and MemRegionHelper divide byte offsets by this value, so hex byte
            // address 0x400 maps to address 0x200.
            BytesPerAddress = 2; // In word-addressable memory map (target specific)

            RegionType = memRegionType;

            switch (RegionType)
            {
                case RegionTypes.ProgramFlashMemory:
                    this.DataWidth = DataWidth.TwentyFourBit;
                    BytesPerWriteBlock = 128;
                    MaxWriteBlocksPerPacket = 2;

                    BytesPerReadBlock = 4;
                    MaxReadBlocksPerPacket = 85;

                    // Set all program memory to 0xFF by default, the unused upper byte of each instruction is 0x00.
                    this.Data = Enumerable.Repeat((byte)0xFF, (int)this.Size * this.BytesPerAddress).ToArray();
                    // Data holds Size * 2 bytes, i.e. Size / 2 instructions; with Size 0x100 that
                    // is 512 bytes, and bytes 3, 7, ..., 511 are cleared.
                    for (uint i = 0; i < this.Size / this.BytesPerAddress; i++)
                    {
                        this.Data[(i * InstructionSizeInBytes) + 3] = 0x00;
                    }
                    // One flag per stored byte, all false until data is imported;
                    // MemRegionHelper.GetListOfAllUsedMemoryAreas turns runs of true flags back
                    // into address ranges.
                    this.IsDataImportedatAddress = new bool[this.Size * this.BytesPerAddress];
                    
                    break;

                case RegionTypes.InternalEEPROM: // Data EEPROM, 16-bit words
                    this.DataWidth = DataWidth.SixteenBit;
                    BytesPerWriteBlock = 4;
                    BytesPerReadBlock = 4;

                    MaxWriteBlocksPerPacket = 128;
                    MaxReadBlocksPerPacket = 128;

                    // Set all EEPROM to default 0xFF, upper 16 bits of each 4-byte word are 0x00
                    this.Data = Enumerable.Repeat((byte)0xFF, (int)this.Size * this.BytesPerAddress).ToArray();
                    // Only the low two bytes of each four-byte group carry data here, the same
                    // bytes that CRC.ui_Calculate32BitCRC includes when its EEPROM flag is set.
                    for (uint i = 0; i < this.Size / this.BytesPerAddress; i++)
                    {
                        this.Data[(i * InstructionSizeInBytes) + 2] = 0x00;
                        this.Data[(i * InstructionSizeInBytes) + 3] = 0x00;
                    }

                    this.IsDataImportedatAddress = new bool[this.Size * this.BytesPerAddress];
                    break;

                case RegionTypes.ConfigRegisters: // Device configuration registers
                    this.DataWidth = DataWidth.SixteenBit;
                    BytesPerWriteBlock = 4;
                    BytesPerReadBlock = 4;

                    MaxWriteBlocksPerPacket = 128;
                    MaxReadBlocksPerPacket = 128;

                    // Set all config region to 0xFF default, upper 16 bits of each 4-byte word are 0x00
                    this.Data = Enumerable.Repeat((byte)0xFF, (int)this.Size * this.BytesPerAddress).ToArray();
                    for (uint i = 0; i < this.Size / this.BytesPerAddress; i++)
                    {
                        this.Data[(i * InstructionSizeInBytes) + 2] = 0x00;
                        this.Data[(i * InstructionSizeInBytes) + 3] = 0x00;
                    }
                    this.IsDataImportedatAddress = new bool[this.Size * this.BytesPerAddress];

                    ConfigRegistersMasks = configurationRegisterMasks;
                    break;

                case RegionTypes.UnitID: // Read-only unit ID area, 16-bit words
                    this.DataWidth = DataWidth.SixteenBit;
                    BytesPerWriteBlock = 0;
                    BytesPerReadBlock = 2;

                    // Both write sizes are zero, so only reads are described for this region.
                    MaxWriteBlocksPerPacket = 0; // We don't write to the ID
                    MaxReadBlocksPerPacket = 128;

                    // Set all unit ID region to 0xFF default, upper 16 bits of each 4-byte word are 0x00
                    this.Data = Enumerable.Repeat((byte)0xFF, (int)this.Size * this.BytesPerAddress).ToArray();
                    for (uint i = 0; i < this.Size / this.BytesPerAddress; i++)
                    {
                        this.Data[(i * InstructionSizeInBytes) + 2] = 0x00;
                        this.Data[(i * InstructionSizeInBytes) + 3] = 0x00;
                    }
                    this.IsDataImportedatAddress = new bool[this.Size * this.BytesPerAddress];
                    break;

                // For other values this constructor assigns neither Data, the import flags nor
                // DataWidth.
                default:
                    break;
            }
        }
    }
}
