using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO.Ports;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Archangel.Diagnostics.Mem;

namespace Archangel.Diagnostics.IntelHex
{
    /// <summary>
    /// Reads and writes Intel HEX records with 32-bit addressing via extended linear address
    /// records. Segment records are rejected.
    /// </summary>
    public static class I32Hex
    {
        private enum RecordTypes : byte
        {
            Data,
            EndOfFile,
            ExtendedSegmentAddress,
            StartSegmentAddress,
            ExtendedLinearAddress,
            StartLinearAddress
        }

        /// <summary>
        /// Opens and parses a .hex file. All data is imported into the memory regions.
        /// </summary>
        /// <param name="inHEXFile">The path of the .hex file.</param>
        /// <param name="memRegions">List of memory regions to import into.</param>
        public static void ImportFile(string inHEXFile, List<MemRegion> memRegions)
        {
            // Verify list isn't empty
            if (memRegions.Count < 1)
            {
                // Only checks that the list is non-empty. Every later address division uses the
                // first region's BytesPerAddress, so all regions are expected to share it.
                throw new ArgumentException("memRegions must contain at least one MemRegion");
            }

            // Open the file and read the lines into an array
            string[] fileLines;
            

            try
            {
                fileLines = File.ReadAllLines(inHEXFile);
            }
            catch (Exception ex)
            {
                throw new Exception("Exception when reading from file:\n\n" + ex.Message);
            }
            

            // Parse all lines
            UInt32 extendedLinearAddress = 0;
            // Lines not starting with ':' are skipped but still counted, so reported line numbers
            // match the file.
            bool endOfFileFound = false;
            uint lineCount = 1;

            foreach (string curLineOriginalStr in fileLines)
            {
                
                // Ignore 0 length lines and not start character
                if (curLineOriginalStr.Length <= 0 || curLineOriginalStr[0] != ':')
                {
                    lineCount++;
                    continue;
                }
                
                // Check if there are additional bytes after end of line, this distinctly signifies the EOF
                if(endOfFileFound)
                {
                    // Any record after the end-of-file record is an error, even if it is otherwise
                    // valid.
                    throw new FormatException("Additional HEX data found on line " + lineCount.ToString() + 
                        " after End of File record. HEX file is invalid/corrupted.");
                }

                // Convert bytes to strings and check for the number of bytes. If uneven there is a problem
                if (((curLineOriginalStr.Length - 1) % 2) != 0)
                {
                    throw new FormatException("Uneven number of byte characters on line " + lineCount.ToString() + 
                        ". HEX file is invalid/corrupted.");
                }

                // Verify we have at least 5 bytes for minimum line size (data length[1], data address[2], 
                // record type[1], checksum[1])
                int numOfLineBytes = (curLineOriginalStr.Length - 1) / 2;
                byte[] curLineBytes = new byte[numOfLineBytes];
                // The 5-byte minimum is length, two address bytes, type and checksum.
                if (curLineBytes.Length < 5)
                {
                    throw new FormatException("Unexpected number of line bytes on line " + lineCount.ToString() + 
                        ". HEX file is invalid/corrupted.");
                }

                // Proceed to parse line
                for (int curLineIndex = 0; curLineIndex < numOfLineBytes; curLineIndex++)
                {
                    try
                    {
                        curLineBytes[curLineIndex] = byte.Parse(
                            curLineOriginalStr.Substring(1 + (curLineIndex * 2), 2), System.Globalization.NumberStyles.HexNumber);
                    }
                    catch (FormatException)
                    {
                        throw new FormatException("Unexpected character on line " + lineCount.ToString() + 
                            ". HEX file is invalid/corrupted.");
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Error encountered parsing line " + lineCount.ToString() +
                            ". HEX file is invalid/corrupted.\n\n" + ex.Message);
                    }
                }

                // Check if this records passes the checksum
                if ((curLineBytes.Sum(x => x) & 0xFF) != 0)
                {
                    // Format errors are thrown as OperationCanceledException so that callers treat
                    // them like a cancelled stream.
                    throw new OperationCanceledException("Checksum mismatch on line " + lineCount.ToString() + 
                        ". HEX file is invalid/corrupted.");
                }

                // Parse the line data
                ushort dataBytesLen = curLineBytes[0];

                // For this program we will reference all addresses as 32-bit
                uint dataAddress = 
                    (((extendedLinearAddress << 16) & 0xFFFF0000) | ((uint)(curLineBytes[1] << 8) & 0x0000FF00) | 
                    (uint)(curLineBytes[2] & 0xFF)) / memRegions.ElementAt(0).BytesPerAddress;
                
                RecordTypes recordType = (RecordTypes)curLineBytes[3];
                int dataSectionLen = (curLineBytes.Length - 5);
                byte[] dataBytes = new byte[dataSectionLen];

                // Verify the expected number of bytes are present
                if (dataBytesLen != dataSectionLen)
                {
                    throw new OperationCanceledException("Incorrect number of bytes on line " + lineCount.ToString() + 
                        ". HEX file is invalid/corrupted.");
                }

                // Copy the data section of bytes
                Array.Copy(curLineBytes, 4, dataBytes, 0, dataSectionLen);

                switch (recordType)
                {
                    case RecordTypes.Data:
                        // Counted in address units and inclusive. Sixteen bytes at 2 bytes per
                        // address cover 8 addresses.
                        uint dataEndAddress = (uint)(dataAddress + dataBytesLen / memRegions.ElementAt(0).BytesPerAddress - 1);

                        // Determine which memory region this is being imported into
                        sbyte determinedRegion = MemRegionHelper.DetermineMemoryRegion(dataAddress, dataEndAddress, memRegions);
                        // The whole record must fall inside one region. A record that crosses a
                        // region boundary is rejected.
                        if (determinedRegion < 0)
                        {
                            // Throw an OperationCanceled exception to flag the parent function to end the stream
                            throw new OperationCanceledException("Address out of bounds of specified memory regions. Line " + lineCount.ToString() + 
                                ". HEX file is invalid/corrupted.");
                        }

                        // Store data
                        memRegions.ElementAt(determinedRegion).SetData(dataAddress, dataBytes, dataBytesLen);
                        break;
                    case RecordTypes.EndOfFile:
                        // Note the file for the EOF
                        endOfFileFound = true;
                        break;
                    case RecordTypes.ExtendedLinearAddress:
                        // Upper 16 bits of the address for the following data records
                        if (dataBytesLen != 2)
                        {
                            throw new OperationCanceledException("Incorrect number of bytes on line " + lineCount.ToString() + 
                                ". HEX file is invalid/corrupted.");
                        }

                        // Re-parses the two data bytes from the text at character 9 (after ':',
                        // length, address and type). The value equals dataBytes[0..1] read
                        // big-endian.
                        extendedLinearAddress = UInt32.Parse(curLineOriginalStr.Substring(9, 4),
                            System.Globalization.NumberStyles.HexNumber);
                        break;
                    case RecordTypes.StartLinearAddress:
                        // The program's entry point holds no memory data, so nothing is stored
                        break;
                    default:
                        throw new OperationCanceledException("Unexpected record type on line " + lineCount.ToString() + 
                            ". HEX file is invalid/corrupted.");
                }

                // record number
                lineCount++;
            }
            
        }
        
        /// <summary>
        /// Exports the contents of the memory regions to a .hex file. All memory areas holding imported data
        /// are exported to the .hex file.
        /// </summary>
        /// <param name="outHEXFile"></param>
        /// <param name="memRegions"></param>
        public static void ExportFile(string outHEXFile, List<MemRegion> memRegions)
        {
            // Get all used regions
            List<AddressPair> listOfAllUsedMemoryAreas = MemRegionHelper.GetListOfAllUsedMemoryAreas(memRegions);
            ExportFile(outHEXFile, listOfAllUsedMemoryAreas, memRegions);
        }
        /// <summary>
        /// The ranges are in region address units. They are converted to byte addresses and written
        /// as data records of up to 16 bytes each.
        /// </summary>
        public static void ExportFile(string outHEXFile, 
            List<AddressPair> startANDendAddresses, List<MemRegion> memRegions)
        {
            if(startANDendAddresses.Count == 0)
            {
                throw new ArgumentException(string.Format("No address ranges provided for exporting."));
            }

            // Create collection of hex file lines
            StringCollection hexLines = new StringCollection();
            string curLnStr;

            // Cycle through all addresses and find memory regions and flash data for them
            foreach(AddressPair addrPair in startANDendAddresses)
            {
                sbyte determinedRegion = 
                    MemRegionHelper.DetermineMemoryRegion(addrPair.StartAddress, addrPair.EndAddress, memRegions);

                if(determinedRegion < 0)
                {
                    throw new ArgumentException(string.Format("Unsupported memory address detected in startANDendAddresses."));
                }

                // The output hex file needs to have byte addressing. Convert the addresses  as I32 hex files are specified in bytes and all memory regions
                // will have all fabricated 32-bit addressing when imported.
                var currentMemRegion = memRegions.ElementAt(determinedRegion);

                // Convert the word addresses into byte addresses
                uint addressStartIndex = addrPair.StartAddress * memRegions.ElementAt(determinedRegion).BytesPerAddress;
                uint addressEndIndex = (addrPair.EndAddress + 1) * memRegions.ElementAt(determinedRegion).BytesPerAddress - 1;

                uint addrToCheckForMSW = addressStartIndex;
                // An extended linear address record is always written at the start of each range,
                // even if it repeats the previous one. This keeps each range self-contained.
                uint currExtendedLinearAddress = ((addrToCheckForMSW >> 16) & 0xFFFF);
                byte[] tempStrBytes = new byte[]
                    {
                        (byte)((currExtendedLinearAddress >> 8) & 0xFF),
                        (byte)(currExtendedLinearAddress & 0xFF)
                    };

                // First thing we do is print out our extended linear address
                curLnStr = FormatLine(RecordTypes.ExtendedLinearAddress, 0, tempStrBytes);
                hexLines.Add(curLnStr);

                for (; addrToCheckForMSW <= addressEndIndex; )
                {
                    // Program upper address to add if necessary - defaults to 0x0000
                    if (((addrToCheckForMSW >> 16) & 0xFFFF) != currExtendedLinearAddress)
                    {
                        currExtendedLinearAddress = (addrToCheckForMSW >> 16) & 0xFFFF;
                        tempStrBytes = new byte[]
                        {
                            (byte)((currExtendedLinearAddress >> 8) & 0xFF),
                            (byte)(currExtendedLinearAddress & 0xFF)
                        };

                        // print out ext address
                        curLnStr = FormatLine(RecordTypes.ExtendedLinearAddress, 0, tempStrBytes);
                        hexLines.Add(curLnStr);
                    }

                    byte length;
                    // The final record of a range can be shorter than 16 bytes. For example, 37
                    // bytes become records of 16, 16 and 5.
                    if ((addressEndIndex - addrToCheckForMSW) + 1 < 16)
                    {
                        length = (byte)((addressEndIndex - addrToCheckForMSW) + 1);
                    }
                    else
                    {
                        length = 16;
                    }

                    // GetData takes a region address and a length. Here the length is a byte
                    // count, so with BytesPerAddress above 1 it is passed as a byte count.
                    tempStrBytes = currentMemRegion.GetData((addrToCheckForMSW / memRegions.ElementAt(determinedRegion).BytesPerAddress), length);
                    // Only the low 16 bits of the byte address go into the record. The upper bits
                    // come from the preceding extended record.
                    curLnStr = FormatLine(RecordTypes.Data, addrToCheckForMSW, tempStrBytes);
                    hexLines.Add(curLnStr);

                    addrToCheckForMSW += length;
                }
            }

            // Add EOF
            curLnStr = FormatLine(RecordTypes.EndOfFile, 0, null);
            hexLines.Add(curLnStr);

            // Export hex file
            using (StreamWriter outfile = new StreamWriter(outHEXFile))
            {
                try
                {
                    foreach (string s in hexLines)
                    {
                        outfile.WriteLine(s);
                    }
                }
                catch (IOException ex)
                {
                    throw new IOException("IOException when writing to file:\n\n" + ex.Message);
                }
                catch (Exception ex)
                {
                    throw new Exception("Exception when writing to file:\n\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Create a line in the .hex file from a data packet.
        /// </summary>
        /// <param name="recordType"></param>
        /// <param name="address"></param>
        /// <param name="dataBytes"></param>
        /// <returns></returns>
        private static string FormatLine(RecordTypes recordType, uint address, byte[] dataBytes)
        {
            // Output is written in lowercase hex. The import parser accepts either case.
            string outStr = null;

            // If no data is included then exit
            if (dataBytes == null || dataBytes.Length == 0)
            {
                // Handle record without data section
                byte[] sumBytes = new byte[] { 0x00,
                    (byte)((address >> 8) & 0xFF),
                    (byte)((address >> 0) & 0xFF),
                    (byte)recordType,
                };

                uint checksum;
                checksum = (uint)sumBytes.Sum(d => d);
                checksum = (checksum & 0xFF);
                // The checksum is the two's complement of the byte sum, so the record sums to
                // zero. For EOF, 00 00 00 01 gives FF.
                checksum = ((~checksum + 0x01) & 0xFF);

                // return outstr
                outStr = (":" + BitConverter.ToString(sumBytes).Replace(
                    "-", string.Empty) + checksum.ToString("X2")).ToLower();
                return outStr;
            }
            
            // Handle data section
            uint length = (uint)dataBytes.Length;
            // The length must fit in one byte. ExportFile never passes more than 16.
            byte[] dataSectionSumBytes = new byte[] { (byte)length,
                    (byte)((address >> 8) & 0xFF),
                    (byte)((address >> 0) & 0xFF),
                    (byte)recordType,
                };

            uint dataSectionChecksum = (uint)(dataSectionSumBytes.Sum(d => (int)d)) + (uint)(dataBytes.Sum(d => (int)d));
            dataSectionChecksum = (byte)((~dataSectionChecksum + 0x01) & 0xFF);

            // return outstr
            outStr = (":" + BitConverter.ToString(dataSectionSumBytes).Replace(
                "-", string.Empty) + BitConverter.ToString(dataBytes).Replace(
                    "-", string.Empty) + dataSectionChecksum.ToString("X2")).ToLower();

            return outStr;
        }
    }
}
