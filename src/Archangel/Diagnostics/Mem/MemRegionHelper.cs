using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Archangel.Diagnostics.Mem
{
    /// <summary>
    /// Address ranges here are always inclusive at both ends, and every region's StartAddress and
    /// EndAddress are in that region's own address units, not bytes.
    /// </summary>
    public static class MemRegionHelper
    {
        /// <summary>
        /// A simple function that determines which index of the supplied List<MemRegion> contains the address
        /// provided.
        /// </summary>
        /// <param name="addressLow">
        /// Required memory address used to determine which index of the List<MemRegion> contains the memory space
        /// provided by this address.
        /// </param>
        /// <returns>
        /// The index of the List<MemRegion> List that contains the include the specified address, otherwise -1 is
        /// returned to indicate no memory regions are found to include the specified address.
        /// </returns>
        public static sbyte DetermineMemoryRegion(uint addressLow, uint addressHigh, List<MemRegion> memoryRegions)
        {
            // The return type is sbyte, so only the first 127 regions can be reported; a list with
            // more regions would overflow the cast below.
            sbyte determinedRegion = -1;

            // find memory region that contains address
            for (int i = 0; i < memoryRegions.Count; i++)
            {
                // The whole range must fit inside one region. A range that crosses from one region
                // into the next matches neither and gives -1. The non-short-circuit & evaluates
                // both sides, which has no effect on the result.
                if ((addressLow >= memoryRegions.ElementAt(i).StartAddress) &
                    (addressHigh <= memoryRegions.ElementAt(i).EndAddress))
                {
                    determinedRegion = (sbyte)i;
                    // The first matching region wins, so overlapping regions resolve to the lower
                    // index.
                    break;
                }
            }
            return determinedRegion;
        }
        public static void ClearAllMemoryRegions(List<MemRegion> memRegions)
        {
            if (memRegions == null)
            {
                throw new ArgumentNullException("memRegions cannot be null");
            }

            foreach (MemRegion mr in memRegions)
            {
                mr.ClearRegionData();
            }
        }
        /// <summary>
        /// Ranges are appended region by region in list order, so the output is sorted only if the
        /// regions are.
        /// </summary>
        public static List<AddressPair> GetListOfAllUsedMemoryAreas(List<MemRegion> memRegions)
        {
            List<AddressPair> addrs = new List<AddressPair>();

            foreach (MemRegion mr in memRegions)
	        {
                addrs.AddRange(GetListOfAllUsedMemoryAreas(mr));
	        }

            return addrs;
        }
        /// <summary>
        /// Scans the per-byte import flags and turns each run of set flags into an address range.
        /// The range is widened at its top to the data width and converted from byte index to
        /// region address units.
        /// </summary>
        public static List<AddressPair> GetListOfAllUsedMemoryAreas(MemRegion memRegion)
        {
            List<AddressPair> addrs = new List<AddressPair>();

            bool[] addrStatus = memRegion.IsDataImportedatAddress;
            bool addrRangeFound = false;
            uint startAddr = 0;

            // A run that reaches the last byte is closed at i = Length, one past it, and is not
            // widened beyond the region.
            for (uint i = 0; i <= addrStatus.Length; i++)
            {
                if ((i < addrStatus.Length) && (addrStatus[i]) && (addrRangeFound == false))
                {
                    startAddr = i;
                    addrRangeFound = true;
                }
                else if ((addrStatus.Length == i) || (addrStatus[i] == false))
                {
                    if (addrRangeFound)
                    {
                        // Align addresses to the data width
                        uint remainder = i % (uint)memRegion.DataWidth;
                        uint numTopBytesToAdd;
                        uint endAddr;

                        // Rounds the exclusive end index up to a multiple of the data width. For
                        // example, with a 4-byte width a run ending before index 6 gives endAddr
                        // 7, so the last partial word is included whole.
                        if ((remainder != 0) && (i < addrStatus.Length))
                        {
                            numTopBytesToAdd = (uint)memRegion.DataWidth - remainder;
                            endAddr = (i + numTopBytesToAdd) - 1;
                        }
                        else
                        {
                            endAddr = i - 1;
                        }

                        addrRangeFound = false;

                        // Byte index to address units. With BytesPerAddress 2, start index 8 in a
                        // region starting at 0x100 gives 0x104.
                        uint startAddrConvert = memRegion.StartAddress + (startAddr / memRegion.BytesPerAddress);
                        // Converts the exclusive byte end and then steps back one address. Byte
                        // indices 8..15 with BytesPerAddress 2 give addresses 4..7 relative to the
                        // region start.
                        uint endAddrConvert = memRegion.StartAddress + (endAddr + 1) / memRegion.BytesPerAddress - 1;
                        addrs.Add(new AddressPair()
                        {
                            StartAddress = startAddrConvert,
                            EndAddress = endAddrConvert
                        });
                    }
                }                
            }

            return addrs;
        }
        /// <summary>
        /// All ranges are checked even after a mismatch, because the result is combined with &amp;=
        /// instead of returning early. Cancellation is only tested between ranges.
        /// </summary>
        public static bool VerifyRegionData(List<AddressPair> addrsToVerify, List<MemRegion> memRegions1, List<MemRegion> memRegions2, CancellationToken? ct = null)
        {
            bool allCompareResults = true;

            foreach (AddressPair addrPair in addrsToVerify)
            {
                if (ct != null)
                {
                    ct.Value.ThrowIfCancellationRequested();
                }

                allCompareResults &= VerifyRegionData(addrPair, memRegions1, memRegions2);
            }

            return allCompareResults;
        }
        /// <summary>
        /// Returns false, rather than throwing, when the range is not wholly inside one region of
        /// either list.
        /// </summary>
        public static bool VerifyRegionData(AddressPair addrsToVerify, List<MemRegion> memRegions1, List<MemRegion> memRegions2)
        {
            // Get memory region 1
            sbyte memRegionIndex1 = MemRegionHelper.DetermineMemoryRegion(addrsToVerify.StartAddress, addrsToVerify.EndAddress, memRegions1);
            sbyte memRegionIndex2 = MemRegionHelper.DetermineMemoryRegion(addrsToVerify.StartAddress, addrsToVerify.EndAddress, memRegions2);

            if(memRegionIndex1 < 0 || memRegionIndex2 < 0)
            {
                // If either matched region is invalid return false
                return false;
            }

            // The length is a byte count: the inclusive address range times BytesPerAddress. The
            // same address is read from both lists, so both lists must use the same addressing.
            byte[] bytes1 = memRegions1[memRegionIndex1].GetData(addrsToVerify.StartAddress, 
                (addrsToVerify.EndAddress - addrsToVerify.StartAddress + 1) * memRegions1[memRegionIndex1].BytesPerAddress);
            byte[] bytes2 = memRegions2[memRegionIndex2].GetData(addrsToVerify.StartAddress, 
                (addrsToVerify.EndAddress - addrsToVerify.StartAddress + 1) * memRegions2[memRegionIndex2].BytesPerAddress);

            if (bytes1.SequenceEqual(bytes2) == false)           
            {
                // Bytes don't match
                return false;
            }

            return true;
        }
        public static List<AddressPair> RemRestrictedAddrsFromAddrPairs(List<AddressPair> addrPairList, AddressPair restrictedAddr)
        {
            List<AddressPair> restrictedAddrList = new List<AddressPair>();
            restrictedAddrList.Add(restrictedAddr);

            return RemRestrictedAddrsFromAddrPairs(addrPairList, restrictedAddrList);
        }
        /// <summary>
        /// Each restricted range filters the output of the previous one. A single input range can
        /// therefore be split several times, and the order of restricted ranges does not change the
        /// final set.
        /// </summary>
        public static List<AddressPair> RemRestrictedAddrsFromAddrPairs(List<AddressPair> addrPairList, List<AddressPair> restrAddrPairs)
        {
            // If restrAddrPairs is empty, the caller's own list instance is returned, not a copy.
            List<AddressPair> rtnAddrs = addrPairList;

            foreach (AddressPair rap in restrAddrPairs)
            {
                List<AddressPair> iterationApList = rtnAddrs;
                rtnAddrs = new List<AddressPair>();

                // A range lying fully inside the restricted range matches none of the cases below
                // and is dropped.
                foreach (AddressPair ap in iterationApList)
                {
                    // Determine if this address pair specifies any restricted addresses
                    if ((ap.StartAddress <= rap.EndAddress) &&
                        (ap.EndAddress >= rap.StartAddress))
                    {
                        // Does the address pair specify any memory outside the range of our
                        // restricted address, and if so, remove it
                        if ((ap.StartAddress < rap.StartAddress) ||
                            (ap.EndAddress > rap.EndAddress))
                        {
                            // Check three different configurations of the address range
                            
                            // So restricted address range falls at the end of the address pair range
                            if ((ap.StartAddress < rap.StartAddress) &&
                                (ap.EndAddress <= rap.EndAddress))
                            {
                                uint startAddr = ap.StartAddress;
                                // This branch also fires for a restricted range in the centre. The
                                // centre case below then adds the same lower piece again, so a
                                // centred restriction produces a duplicate lower range.
                                uint endAddr = rap.StartAddress - 1;

                                rtnAddrs.Add(new AddressPair()
                                {
                                    StartAddress = startAddr,
                                    EndAddress = endAddr
                                });
                            }

                            // So restricted address range falls at the beginning of the address pair range
                            if ((ap.StartAddress >= rap.StartAddress) &&
                                (ap.EndAddress > rap.EndAddress))
                            {
                                // This branch also fires when ap starts exactly at
                                // rap.StartAddress, which leaves only the upper remainder.
                                uint startAddr = rap.EndAddress + 1;
                                uint endAddr = ap.EndAddress;

                                rtnAddrs.Add(new AddressPair()
                                {
                                    StartAddress = startAddr,
                                    EndAddress = endAddr
                                });
                            }

                            // So restricted address range falls in the center of the address pair range
                            if ((ap.StartAddress < rap.StartAddress) &&
                                (ap.EndAddress > rap.EndAddress))
                            {
                                uint startAddr = ap.StartAddress;
                                uint endAddr = rap.StartAddress - 1;

                                rtnAddrs.Add(new AddressPair()
                                {
                                    StartAddress = startAddr,
                                    EndAddress = endAddr
                                });

                                startAddr = rap.EndAddress + 1;
                                endAddr = ap.EndAddress;

                                rtnAddrs.Add(new AddressPair()
                                {
                                    StartAddress = startAddr,
                                    EndAddress = endAddr
                                });
                            }

                        }
                    }
                    else
                    {
                        // This address pair does not specify any restricted address ranges, add it to the
                        // list.
                        rtnAddrs.Add(ap);
                    }

                }
            }

            return rtnAddrs;
        }
        /// <summary>
        /// The end is rounded up to one byte below the next multiple of algnVal, and the start is
        /// rounded down. An algnVal of 0 throws DivideByZeroException.
        /// </summary>
        public static List<AddressPair> AlignAddressPairsTo(AddressPair addrPairToAlign, uint algnVal)
        {
            List<AddressPair> addrPairs = new List<AddressPair>();
            addrPairs.Add(addrPairToAlign);

            return AlignAddressPairsTo(addrPairs, algnVal);
        }
        public static List<AddressPair> AlignAddressPairsTo(List<AddressPair> addrsToAlign, uint algnVal)
        {
            List<AddressPair> outputAddrPairs = new List<AddressPair>();

            foreach (AddressPair addrPair in addrsToAlign)
            {
                AddressPair opAddrPair = new AddressPair()
                {
                    StartAddress = addrPair.StartAddress,
                    EndAddress = addrPair.EndAddress
                };

                if ((addrPair.StartAddress % algnVal) != 0)
                {
                    opAddrPair.StartAddress -= (addrPair.StartAddress % algnVal);
                }

                if (((addrPair.EndAddress + 1) % algnVal) != 0)
                {
                    // Sets the end to the last address of its alignment block. With algnVal 16 and
                    // end 0x1005, this subtracts 5 - 15 (wrapping), which gives 0x100F.
                    opAddrPair.EndAddress -= 
                        (addrPair.EndAddress % algnVal) - (algnVal - 1);
                }

                outputAddrPairs.Add(opAddrPair);
            }

            return outputAddrPairs;
        }
    }
}
