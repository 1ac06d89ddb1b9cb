/*
 * Models a block of memory addressed by 32-bit addresses, where each address covers
 * BytesPerAddress bytes of one flat byte buffer, kept alongside a parallel flag array marking
 * which bytes were imported. The constructor fixes name, start, size and inclusive end, but leaves
 * the buffer, flags, byte width, data width and endianness for a derived class to assign before
 * any data method runs. SetData and GetData turn an address into a byte offset and copy raw bytes.
 * The 32-bit word helpers check alignment, adjust byte order and then go through those two
 * methods.
 */
namespace Archangel.Diagnostics.Mem
{
	using System;
	using System.Linq;
	using System.Text;

	public abstract class MemRegion
	{
		public Endianness TargetEndianness { get; protected set; }
		public DataWidth DataWidth { get; protected set; }
		public byte[] Data { get; protected set; }
		/// <summary>
		/// One flag per byte of Data, indexed the same way.
		/// </summary>
		public bool[] IsDataImportedatAddress { get; protected set; }

		public readonly string Name;

		public readonly UInt32 StartAddress;

		public readonly UInt32 Size;

		/// <summary>
		/// Inclusive last address of the region.
		/// </summary>
		public readonly UInt32 EndAddress;

		public MemRegion(string regionName, uint regionStartAddress, uint regionSize)
		{
			// The check is done in 64-bit arithmetic so that start plus size never exceeds 2^32
			// and EndAddress cannot wrap; start 0xFFFFFF00 allows size 0x100 at most, giving
			// EndAddress 0xFFFFFFFF.
			if (regionSize > (0x100000000 - regionStartAddress))
			{
				throw new System.ArgumentException(string.Format("Specified region parameters exceed 32-bit region address limit"));
			}

			this.Name = regionName;
			this.StartAddress = regionStartAddress;
			this.Size = regionSize;
			this.EndAddress = StartAddress + Size - 1;
			this.NumBytesImported = 0;
		}

		/// <summary>
		/// The address is in address units while the count is in bytes, so the end check divides by
		/// BytesPerAddress. For example, with 2 bytes per address, start 0x1000, address 0x1004 and
		/// 8 bytes, the last address is 0x1007 and the byte offset is 8.
		/// </summary>
		public void SetData(uint address, byte[] dataToWrite, uint numBytesToWrite)
		{
			if ((address < (this.StartAddress)) || ((address + numBytesToWrite/BytesPerAddress - 1) > this.EndAddress))
			{
				throw new System.ArgumentOutOfRangeException(string.Format("Specified data range exceeds memory region boundaries"));
			}

			if (numBytesToWrite > dataToWrite.Length)
			{
				throw new System.ArgumentOutOfRangeException(string.Format("Num bytes specified to write exceeds buffer size"));
			}

			uint startAppDataOffset = (address - StartAddress) * BytesPerAddress;

			Array.Copy(dataToWrite, 0, Data, startAppDataOffset, numBytesToWrite);

			// Each written byte is flagged, and the count is added to NumBytesImported even when
			// those bytes were already flagged.
			for (int dataIterator = 0; dataIterator < numBytesToWrite; dataIterator++)
			{
				this.IsDataImportedatAddress[startAppDataOffset + dataIterator] = true;
			}

			this.NumBytesImported += numBytesToWrite;
		}

		/// <summary>
		/// Flags the inclusive address span as imported without touching Data or NumBytesImported.
		/// With 2 bytes per address, start 0x1000 and span 0x1002 to 0x1003, flags 4 to 7 are set.
		/// </summary>
		public void SetImportedStateAcrossAddrSpanToTrue(uint sectionStartAddr, uint sectionEndAddr)
		{
			if ((sectionStartAddr < (this.StartAddress)) || (sectionEndAddr > this.EndAddress))
			{
				throw new System.ArgumentOutOfRangeException(string.Format("Specified data range exceeds memory region boundaries"));
			}

			if (sectionEndAddr < sectionStartAddr)
			{
				throw new System.ArgumentOutOfRangeException(string.Format("Section end address must be after start address"));
			}

			uint sectionBeginningOffset = (sectionStartAddr - this.StartAddress) * this.BytesPerAddress;
			uint numBytesInSection = ((1 + sectionEndAddr) - sectionStartAddr) * this.BytesPerAddress;

			// set the relevant elements of the IsDataImportedAtAddress bool[] to true
			for (int sectionDataIterator = 0; sectionDataIterator < numBytesInSection; sectionDataIterator++)
			{
				this.IsDataImportedatAddress[sectionBeginningOffset + sectionDataIterator] = true;
			}
		}


		public byte[] GetData(uint address, uint byteCount)
		{
			if ((address < (this.StartAddress)) || ((address + byteCount/BytesPerAddress - 1) > this.EndAddress))
			{
				throw new System.ArgumentException(string.Format("Specified data range exceeds memory region boundaries"));
			}

			// The caller gets a new array, so changing it leaves Data as it was.
			byte[] retData = new byte[byteCount];
			uint startDataOffset = (address - StartAddress) * BytesPerAddress;

			Array.Copy(this.Data, startDataOffset, retData, 0, byteCount);
			return retData;
		}

		public void ClearRegionData()
		{
			Array.Clear(this.Data, 0, this.Data.Length);
			var numBytes = this.IsDataImportedatAddress.Length;
			// The flags are replaced by a fresh all-false array of the same length, and
			// NumBytesImported is left unchanged.
			this.IsDataImportedatAddress = new bool[numBytes];
		}

		public bool IsRegionClear()
		{
			// This depends only on the flags, not on whether Data holds zeros.
			return this.IsDataImportedatAddress.All(x => !x);
		}

		public byte BytesPerAddress { get; protected set; }

		public uint NumBytesImported { get; protected set; }

		public UInt32 Get32bitWord(UInt32 address)
		{
			int minimumAddressIncrement;

			// The required alignment is counted in address units: with 32-bit or 24-bit width it
			// is 4 divided by BytesPerAddress, giving 1 for 4 bytes per address and 4 for 1 byte
			// per address.
			if (this.DataWidth == DataWidth.SixteenBit)
			{
				minimumAddressIncrement = 2;
			}
			else if (this.DataWidth == DataWidth.ThirtyTwoBit || this.DataWidth == DataWidth.TwentyFourBit)
			{
				minimumAddressIncrement = 4 / this.BytesPerAddress;
			}
			else
			{
				throw new NotImplementedException(string.Format("Specified dataWidth of MemRegion is unimplemented", this.DataWidth));
			}

			// verify address is on word boundary
			if (address % minimumAddressIncrement != 0)
			{
				throw new System.ArgumentException(string.Format("Address must fall on a 32-bit word boundary", this.StartAddress));
			}

			byte[] data = this.GetData(address, 4);

			// The bytes are reversed when the target is BigEndian on a little-endian host, or
			// Endian_Invalid on a big-endian host, and then BitConverter reads them in host order.
			bool isBigEndian = ((this.TargetEndianness == Endianness.Endian_Invalid) && (!BitConverter.IsLittleEndian)) || ((this.TargetEndianness == Endianness.BigEndian) && (BitConverter.IsLittleEndian));

			if (isBigEndian)
			{
				Array.Reverse(data);
			}

			return BitConverter.ToUInt32(data, 0);
		}

		public void Set32bitWord(uint valToWrite, uint address)
		{
			int minimumAddressIncrement;

			if (this.DataWidth == DataWidth.SixteenBit)
			{
				minimumAddressIncrement = 2;
			}
			else if (this.DataWidth == DataWidth.ThirtyTwoBit || this.DataWidth == DataWidth.TwentyFourBit)
			{
				minimumAddressIncrement = 4 / this.BytesPerAddress;
			}
			else
			{
				throw new NotImplementedException(string.Format("Specified dataWidth of MemRegion is unimplemented", this.DataWidth));
			}

			// verify address is on word boundary
			if (address % minimumAddressIncrement != 0)
			{
				throw new System.ArgumentException(string.Format("Address must fall on a 32-bit word boundary", this.StartAddress));
			}

			// GetBytes yields host order, and the same reversal rule as in Get32bitWord applies
			// before the four bytes go through SetData.
			byte[] valBytes = BitConverter.GetBytes(valToWrite);

			bool isBigEndian = ((this.TargetEndianness == Endianness.Endian_Invalid) && (!BitConverter.IsLittleEndian)) || ((this.TargetEndianness == Endianness.BigEndian) && (BitConverter.IsLittleEndian));

			if (isBigEndian)
			{
				Array.Reverse(valBytes);
			}

			this.SetData(address, valBytes, 4);
		}
	}
}
