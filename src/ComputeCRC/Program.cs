/*
 * Reads an Intel HEX firmware image, computes a 32-bit CRC over one to three address ranges,
 * writes each CRC into the image just past its range, and saves a new HEX file. Main hands the
 * parsed command line to Main_PostParse, which checks every option, resolves region addresses
 * (optionally through a MAP file) and fills the static fields. It then calls
 * ImportExportHEXandComputeCRC. That method builds the target's memory regions, imports the HEX
 * file, lets ComputeCRCsAndWriteToMemRegion patch the CRCs in, and exports only the ranges that
 * hold data. Every step reports failure by printing a message or throwing an Exception whose
 * message reaches the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Archangel.Diagnostics;
using Archangel.Diagnostics.IntelHex;
using Archangel.Diagnostics.Mem;
using Archangel.Diagnostics.Targets;
using CommandLine;
using static Archangel.Diagnostics.Targets.PIC32;
using CRCmodule;

namespace ComputeCRC
{
    /// <summary>
    /// All settings live in static fields filled by Main_PostParse and read by the later methods,
    /// so the methods only work in the order Main_PostParse calls them.
    /// </summary>
    class Program
    {
        // Entirely arbitrary. Until there is a need for another target this will suffice.
        enum UCtrlTargetTypes { dsPIC30F = 1, PIC32 = 2 };

        /// <summary>
        /// Set once from the -t option; it selects the memory layout, the CRC byte layout and the
        /// ".end" arithmetic in ParseRegionAddress.
        /// </summary>
        static UCtrlTargetTypes targetType;

        /// <summary>
        /// Only parsed and used when the target is PIC32; for dsPIC30F it keeps its default value.
        /// </summary>
        static PIC32devID pic32deviceID;

        /// <summary>
        /// mapFile stays null unless a MAP file was named or -m was given; ParseRegionAddress
        /// checks it to decide whether symbolic addresses are allowed.
        /// </summary>
        static string hexFileIn, hexFileOut, mapFile = null;

        /// <summary>
        /// Filled before any region address is parsed, because ParseRegionAddress searches these
        /// lines for symbol names.
        /// </summary>
        static string[] mapFileLines;

        /// <summary>
        /// One flag per CRC region, indexed by region number minus one; true selects the reversed
        /// byte layout when the CRC is stored.
        /// </summary>
        static bool[] storeCRCrevOrder = new bool[3];

        /// <summary>
        /// CRCsize comes straight from -c, and CRCkey and CRCseed are parsed from "0x"-prefixed hex
        /// text; only a size of 32 gets past ComputeCRCsAndWriteToMemRegion.
        /// </summary>
        static UInt32 CRCsize, CRCkey, CRCseed;

        /// <summary>
        /// One entry per requested CRC region. Its addresses are changed in place later: converted
        /// to physical addresses for PIC32, and the end rounded up to an odd address during CRC
        /// computation.
        /// </summary>
        public class CRCregionsClass
        {
            public UInt32 crcNum;
            public AddressPair addresses;
            public bool isCRCstoredInRevOrder;
        };
        /// <summary>
        /// Holds region 1 and then regions 2 and 3 when given, in that order, which is also the
        /// order the CRCs are computed and printed.
        /// </summary>
        static List<CRCregionsClass> crcRegionsClassList = new List<CRCregionsClass>();


        /// <summary>
        /// Option values are kept as strings so that each one can be checked by hand and given its
        /// own error message in Main_PostParse.
        /// </summary>
        public class CmdOptions
        {
            [Option(HelpText = "Name of HEX file to be loaded. Specify with valid file extension.", Required = true)]
            public string HexIn { get; set; }

            [Option(HelpText = "Name of the HEX file to be saved after CRC calculation has completed. If not specified, the file will be saved as {HexIn}.wCRC.hex", Required = false)]
            public string HexOut { get; set; }

            /// <summary>
            /// Enum.Parse takes either the name or the number, so "PIC32" and "2" select the same
            /// target; the name match is case sensitive.
            /// </summary>
            [Option('t', HelpText = "Target type (case sensitive, numerical value can be entered instead of name): dsPIC30F (1), PIC32 (2)", Required = false, Default ="1")]
            public string targetType { get; set; }

            /// <summary>
            /// Must name a PIC32devID member, by name or number, other than unknown; the default
            /// "0" is only checked when the target is PIC32.
            /// </summary>
            [Option("uc",  HelpText = "Microcontroller part number. Required for PIC32.", Required = false, Default = "0")]
            public string ucPartNum { get; set; }

            /// <summary>
            /// Each address accepts "0", a "0x" hex value, or a MAP file symbol with an optional
            /// ".end", "+offset" or "-offset" suffix, resolved by ParseRegionAddress.
            /// </summary>
            [Option("s1", HelpText = "Starting address of first memory region", Required = false, Default = "0")]
            public string zRegion1_StartAddr { get; set; }

            [Option("e1", HelpText = "Ending address of first memory region", Required = true)]
            public string zRegion1_EndAddr { get; set; }

            [Option("s2", HelpText = "Starting address of second memory region (optional)", Required = false)]
            public string zRegion2_StartAddr { get; set; }

            [Option("e2", HelpText = "Ending address of second memory region (optional)", Required = false)]
            public string zRegion2_EndAddr { get; set; }

            [Option("s3", HelpText = "Starting address of third memory region (optional)", Required = false)]
            public string zRegion3_StartAddr { get; set; }

            [Option("e3", HelpText = "Ending address of third memory region (optional)", Required = false)]
            public string zRegion3_EndAddr { get; set; }

            /// <summary>
            /// Ignored when --mapfile is given, since the explicit name is checked first.
            /// </summary>
            [Option('m', HelpText = "Extract addresses from MAP file using literals (where specified). Default MAP filename is the loaded HEX filename with the file extension changed to .map." , Required = false)]
            public bool useMap { get; set; }

            [Option(HelpText = "MAP filename. -m is redundant when this is specified. ", Required = false)]
            public string mapfile { get; set; }

            [Option('c', HelpText = "CRC size in bits", Required = false, Default = 32)]
            public int CRCsize { get; set; }

            /// <summary>
            /// Both the key and the seed must start with lowercase "0x" followed by at least one
            /// hex digit; other formats are rejected.
            /// </summary>
            [Option('k', HelpText = "CRC key", Required = false, Default = "0x04C11DB7")]
            public string CRCkey { get; set; }

            [Option("seed", HelpText = "CRC seed", Required = false, Default = "0x0")]
            public string CRCseed { get; set; }

            [Option("r1", HelpText = "Store CRC of first memory region in Reverse Byte Order: false = 0, true = 1", Required = false, Default = "0")]
            public string storeCRCrevOrder1 { get; set; }

            [Option("r2", HelpText = "Store CRC of second memory region in Reverse Byte Order: false = 0, true = 1", Required = false, Default = "0")]
            public string storeCRCrevOrder2 { get; set; }

            [Option("r3", HelpText = "Store CRC of third memory region in Reverse Byte Order: false = 0, true = 1", Required = false, Default = "0")]
            public string storeCRCrevOrder3 { get; set; }
        }

        /// <summary>
        /// Main_PostParse runs only when parsing succeeds; on bad arguments the parser prints its
        /// own help and nothing else happens.
        /// </summary>
        static void Main(string[] args)
        {
            Parser.Default.ParseArguments<CmdOptions>(args)
                .WithParsed(opts => Main_PostParse(opts));
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure prints a message and returns, so no
        /// file is written unless every option is valid.
        /// </summary>
        static void Main_PostParse(CmdOptions opts)
        {
            System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            string assemblyTitle = ((System.Reflection.AssemblyTitleAttribute)(executingAssembly.GetCustomAttribute(typeof(System.Reflection.AssemblyTitleAttribute)))).Title;
            string version = ((System.Reflection.AssemblyFileVersionAttribute)(executingAssembly.GetCustomAttribute(typeof(System.Reflection.AssemblyFileVersionAttribute)))).Version;
            string copyright = ((System.Reflection.AssemblyCopyrightAttribute)(executingAssembly.GetCustomAttribute(typeof(System.Reflection.AssemblyCopyrightAttribute)))).Copyright;
            Console.WriteLine(assemblyTitle + " v" + version);
            Console.WriteLine(copyright + "\n");

            try
            {
                // A number that is not a member, such as "5", still parses into the enum, so the
                // IsDefined check below is what rejects it; text that is neither a name nor a
                // number throws and lands in the catch.
                targetType = (UCtrlTargetTypes)Enum.Parse(typeof(UCtrlTargetTypes), opts.targetType);

                if (!(Enum.IsDefined(typeof(UCtrlTargetTypes), targetType)))
                {
                    Console.WriteLine("Error-- Specified target type \"" + targetType.ToString() + "\" is invalid.\nExiting...\n");
                    return;
                }
            }
            catch
            {
                Console.WriteLine("Error-- Specified target type \"" + opts.targetType + "\" is invalid.\nExiting...\n");
                return;
            }

            if (UCtrlTargetTypes.PIC32 == targetType)
            {
                try
                {
                    // Parsed the same way as the target type, and "unknown" is rejected explicitly
                    // even though it is a defined member.
                    pic32deviceID = (PIC32devID)Enum.Parse(typeof(PIC32devID), opts.ucPartNum);

                    if (!Enum.IsDefined(typeof(PIC32devID), pic32deviceID) || pic32deviceID == PIC32devID.unknown)
                    {
                        Console.WriteLine("Error-- Specified microcontroller \"" + pic32deviceID.ToString() + "\" is invalid.\nExiting...\n");
                        return;
                    }
                }
                catch
                {
                    Console.WriteLine("Error-- Specified microcontroller  \"" + opts.ucPartNum + "\" is invalid.\nExiting...\n");
                    return;
                }
            }

            hexFileIn = opts.HexIn;

            CRCsize = (UInt32)opts.CRCsize;

            // Example: "0x04C11DB7" passes the prefix test, the digits "04C11DB7" are parsed as
            // hex and give 0x04C11DB7; "0x" alone, "04C11DB7" or "0X04C11DB7" reach the format
            // error instead.
            if ((opts.CRCkey.Length > 2) && (opts.CRCkey.Substring(0, 2) == "0x"))
            {
                try
                {
                    // Parsing throws for non-hex digits or a value above 0xFFFFFFFF, which is
                    // turned into the parse error message.
                    CRCkey = UInt32.Parse(opts.CRCkey.Substring(2, opts.CRCkey.Length - 2), System.Globalization.NumberStyles.HexNumber);
                }
                catch
                {
                    Console.WriteLine("Error-- Unable to parse CRC key specified: " + opts.CRCkey + "\n");
                    return;
                }
            }
            else
            {
                Console.WriteLine("Error-- Format of CRC key invalid: " + opts.CRCkey + "\n");
                return;
            }

            // The seed follows the same rules as the key; the default "0x0" gives a seed of zero.
            if ((opts.CRCseed.Length > 2) && (opts.CRCseed.Substring(0, 2) == "0x"))
            {
                try
                {
                    CRCseed = UInt32.Parse(opts.CRCseed.Substring(2, opts.CRCseed.Length - 2), System.Globalization.NumberStyles.HexNumber);
                }
                catch
                {
                    Console.WriteLine("Error-- Unable to parse CRC seed specified: " + opts.CRCseed + "\n");
                    return;
                }
            }
            else
            {
                Console.WriteLine("Error-- Format of CRC seed invalid: " + opts.CRCseed + "\n");
                return;
            }

            // Check #1
            if (opts.storeCRCrevOrder1.Length == 1 && char.IsAsciiDigit(opts.storeCRCrevOrder1[0]))
            {
                // The digit check above guarantees this parse succeeds; only 0 and 1 are accepted,
                // so "2" reaches the error branch and "10" fails the length check.
                UInt32 storeCRCrevOrder1 = UInt32.Parse(opts.storeCRCrevOrder1.Substring(0, 1));
                
                if (storeCRCrevOrder1 <= 1)
                { storeCRCrevOrder[0] = (1 == storeCRCrevOrder1) ? true : false; }
                else
                {
                    Console.WriteLine("Error-- Specified CRC #1 storage order \"" + storeCRCrevOrder1.ToString() + "\" is invalid.\nExiting...\n");
                    return;
                }
            }
            else
            {
                Console.WriteLine("Error-- Specified CRC #1 storage order is invalid.\nExiting...\n");
                return;
            }

            // Check #2
            if (opts.storeCRCrevOrder2.Length == 1 && char.IsAsciiDigit(opts.storeCRCrevOrder2[0]))
            {
                UInt32 storeCRCrevOrder2 = UInt32.Parse(opts.storeCRCrevOrder2.Substring(0, 1));

                if (storeCRCrevOrder2 <= 1)
                { storeCRCrevOrder[1] = (1 == storeCRCrevOrder2) ? true : false; }
                else
                {
                    Console.WriteLine("Error-- Specified CRC #2 storage order \"" + storeCRCrevOrder2.ToString() + "\" is invalid.\nExiting...\n");
                    return;
                }
            }
            else
            {
                Console.WriteLine("Error-- Specified CRC #2 storage order is invalid.\nExiting...\n");
                return;
            }

            // Check #3
            if (opts.storeCRCrevOrder3.Length == 1 && char.IsAsciiDigit(opts.storeCRCrevOrder3[0]))
            {
                UInt32 storeCRCrevOrder3 = UInt32.Parse(opts.storeCRCrevOrder3.Substring(0, 1));

                if (storeCRCrevOrder3 <= 1)
                { storeCRCrevOrder[2] = (1 == storeCRCrevOrder3) ? true : false; }
                else
                {
                    Console.WriteLine("Error-- Specified CRC #3 storage order \"" + storeCRCrevOrder3.ToString() + "\" is invalid.\nExiting...\n");
                    return;
                }
            }
            else
            {
                Console.WriteLine("Error-- Specified CRC #3 storage order is invalid.\nExiting...\n");
                return;
            }

            if (!File.Exists(opts.HexIn))
            {
                Console.WriteLine("Error-- HEX file not found. Verify file name and path.\nExiting...");
                return;
            }

            // An explicit MAP file name takes priority; otherwise -m derives the name from the HEX
            // file, e.g. "build/app.hex" becomes "build/app.map".
            if (opts.mapfile != null)
            {
                mapFile = opts.mapfile;

                if (!File.Exists(mapFile))
                {
                    Console.WriteLine("Error-- MAP file not found. Verify file name and path.\nExiting...");
                    return;
                }
            }
            else if (opts.useMap)
            {
                mapFile = Path.ChangeExtension(hexFileIn, ".map");

                if (!File.Exists(mapFile))
                {
                    Console.WriteLine("Error-- MAP file not found. Verify file name and path.\nExiting...");
                    return;
                }
            }
            
            // Generate filename for saving CRC computed HEX file, if user didn't specify one.                                
            try
            {
                if (opts.HexOut != null)
                {  
                     hexFileOut = opts.HexOut;
                     
                     // The directory must already exist; it is never created. A bare file name
                     // is saved in the current directory, the directory of its full path.
                     if (Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(hexFileOut))))
                     {
                        // Only the exact extensions ".hex" and ".HEX" are kept, so "out.bin"
                        // becomes "out.bin.hex" and "out.Hex" becomes "out.Hex.hex".
                        string ext = Path.GetExtension(hexFileOut);
                        if (ext != ".hex" && ext != ".HEX")
                        { 
                            hexFileOut = hexFileOut + ".hex";
                        }
                    }
                    else
                    {
                        Console.WriteLine("Error-- The directory for the specified save file location does not exist.\nExiting...");
                        return;
                    }
                }
                else
                {
                    string hexFileInDirectory = Path.GetDirectoryName(hexFileIn);
                    // Example: an input of "build/app.hex" gives a default output of
                    // "build/app.wCRC.hex", so the input file is not overwritten.
                    string hexFileOutName = Path.GetFileNameWithoutExtension(hexFileIn) + ".wCRC.hex";

                    // A bare input file name has an empty directory, so the output name is left
                    // bare and resolves against the current directory.
                    if (hexFileInDirectory == "")
                    { hexFileOut = hexFileOutName; }
                    else
                    { hexFileOut = Path.Combine(hexFileInDirectory, hexFileOutName); }

                }
            }
            catch
            {
                Console.WriteLine("Error-- Save file name could not be created or location is invalid.\nExiting...");
                return;
            }
            
            
            try
            {           
                // Must run before the region addresses below are parsed, since symbol lookups read
                // mapFileLines.
                if (mapFile!= null)
                { mapFileLines = File.ReadAllLines(mapFile); }
            }
            catch
            {
                Console.WriteLine("Error-- Map file could not be read.\nExiting...");
                return;
            }
            
            try
            {
                // Entry Region #1
                ParseRegionAddress((opts.zRegion1_StartAddr), out uint startAddr1);
                // Any exception from parsing, including a missing end address when only a start
                // was given, ends in the catch below, which prints one generic message.
                ParseRegionAddress((opts.zRegion1_EndAddr), out uint endAddr1);

                // Heuristic check on entered values
                if (startAddr1 >= endAddr1)
                {
                    Console.WriteLine("Section starting address cannot be equivalent or greater than ending address.\nExiting...");
                    return;
                }

                // The start must be strictly below the end, so a one-address region such as 0x100
                // to 0x100 is rejected.
                crcRegionsClassList.Add(new CRCregionsClass { crcNum = 1, isCRCstoredInRevOrder = storeCRCrevOrder[0], addresses = new AddressPair { StartAddress = startAddr1, EndAddress = endAddr1 }  });


                // Entry Region #2
                if (opts.zRegion2_StartAddr != null)
                {
                    // Regions 2 and 3 are only added when their start address is given; an end
                    // address given without a start is ignored.
                    ParseRegionAddress((opts.zRegion2_StartAddr), out uint startAddr2);
                    ParseRegionAddress((opts.zRegion2_EndAddr), out uint endAddr2);

                    // Heuristic check on entered values
                    if (startAddr2 >= endAddr2)
                    {
                        Console.WriteLine("Section starting address cannot be equivalent or greater than ending address.\nExiting...");
                        return;
                    }

                    crcRegionsClassList.Add(new CRCregionsClass { crcNum = 2, isCRCstoredInRevOrder = storeCRCrevOrder[1], addresses = new AddressPair { StartAddress = startAddr2, EndAddress = endAddr2 } });
                }

                // Entry Region #3
                if (opts.zRegion3_StartAddr != null)
                {
                    ParseRegionAddress((opts.zRegion3_StartAddr), out uint startAddr3);
                    ParseRegionAddress((opts.zRegion3_EndAddr), out uint endAddr3);

                    // Heuristic check on entered values
                    if (startAddr3 >= endAddr3)
                    {
                        Console.WriteLine("Section starting address cannot be equivalent or greater than ending address.\nExiting...");
                        return;
                    }

                    crcRegionsClassList.Add(new CRCregionsClass { crcNum = 3, isCRCstoredInRevOrder = storeCRCrevOrder[2], addresses = new AddressPair { StartAddress = startAddr3, EndAddress = endAddr3 } });
                }


            }
            catch
            {
                Console.WriteLine("Error-- Region addresses could not be parsed.\nExiting...");
                return;
            }

            


            Console.WriteLine("Target Processor Type: " + targetType.ToString());

            if (UCtrlTargetTypes.PIC32 == targetType)
            {
                Console.WriteLine("Target Microcontroller Part Number: " + pic32deviceID.ToString());
            }

            Console.WriteLine("\nHex File: " + Path.GetFullPath(hexFileIn));
            
            if (mapFile != null) 
            { Console.WriteLine("Map File: " + Path.GetFullPath(mapFile) + "\n"); }

            // The validated entries are updated in place, so the printed addresses and all later
            // steps use the converted PIC32 addresses.
            foreach (CRCregionsClass x in crcRegionsClassList)
            {
                if (targetType == UCtrlTargetTypes.PIC32)
                {
                    // Convert PIC32 region addresses to physical addresses.
                    x.addresses.StartAddress = Archangel.Diagnostics.Targets.PIC32.ConvertToPhysicalAddress(x.addresses.StartAddress);
                    // The start-below-end check above was done on the addresses as entered, before
                    // this conversion.
                    x.addresses.EndAddress = Archangel.Diagnostics.Targets.PIC32.ConvertToPhysicalAddress(x.addresses.EndAddress);
                }

                Console.WriteLine("Region " + x.crcNum.ToString() + " Start Address: 0x" + x.addresses.StartAddress.ToString("X"));
                Console.WriteLine("Region " + x.crcNum.ToString() + " End Address:   0x" + x.addresses.EndAddress.ToString("X") + "\n");
            }

            Console.WriteLine("CRC size: " + CRCsize.ToString() + " bits");
            // The key is zero-padded to CRCsize/4 hex digits, e.g. "X8" for 32 bits, so 0x04C11DB7
            // prints as 0x04C11DB7 rather than 0x4C11DB7.
            Console.WriteLine("CRC key:  0x" + CRCkey.ToString("X" + (CRCsize / 4).ToString()));
            Console.WriteLine("CRC seed: 0x" + CRCseed.ToString("X" + (CRCsize / 4).ToString()));

            // Any exception thrown below, including the wrapped ones with their "Exiting..." text,
            // is reported here as its message only.
            try
            { ImportExportHEXandComputeCRC();}
            catch(Exception e)
            { Console.WriteLine(e.Message); }
        }

        /// <summary>
        /// Runs after Main_PostParse has filled the static fields; the regions built here receive
        /// the imported data, the CRC bytes and then feed the export.
        /// </summary>
        static void ImportExportHEXandComputeCRC()
        {

            // Build the relevant Memory Region definitions for the selected target type
            List<MemRegion> targetMemRegions = new List<MemRegion>();

            // For dsPIC30F the four regions are fixed here; for PIC32 the region list is built
            // from the device ID chosen on the command line.
            switch (targetType) 
            {
                case UCtrlTargetTypes.dsPIC30F:

                    targetMemRegions.Add(new MemRegionPIC24dsPIC30("ProgramFlash_Physical", (MemRegionPIC24dsPIC30.pic24dsPIC30address)0, 0x018000, MemRegionPIC24dsPIC30.RegionTypes.ProgramFlashMemory));
                    targetMemRegions.Add(new MemRegionPIC24dsPIC30("InternalEEPROM_Physical", (MemRegionPIC24dsPIC30.pic24dsPIC30address)0x7FF000, 0x001000, MemRegionPIC24dsPIC30.RegionTypes.InternalEEPROM));
                    // The trailing word array is passed to the config register region as its
                    // values.
                    targetMemRegions.Add(new MemRegionPIC24dsPIC30("ConfigRegisters_Physical", (MemRegionPIC24dsPIC30.pic24dsPIC30address)0xF80000, 0x000010, MemRegionPIC24dsPIC30.RegionTypes.ConfigRegisters, new ushort[] { 0xC71F, 0x803F, 0x87B3, 0x000F, 0x330F, 0x0007, 0xC003 })); // Config Word values
                    targetMemRegions.Add(new MemRegionPIC24dsPIC30("UnitID_Physical", (MemRegionPIC24dsPIC30.pic24dsPIC30address)0x8005C0, 0x000040, MemRegionPIC24dsPIC30.RegionTypes.UnitID)); 

                    break;
                case UCtrlTargetTypes.PIC32:

                    Archangel.Diagnostics.Targets.PIC32.CreatePIC32memRegionsByDevID(pic32deviceID, out targetMemRegions);
                 
                    break;
                default:
                    throw new Exception("Processor Type selected invalid or not supported.\nExiting...");
            }

            // Import HEX file
            Console.WriteLine("\nOpening HEX file...");
            try
            {
                // Import fills the Data and imported-address flags of the regions in this list,
                // which the CRC step and the range scan below read.
                I32Hex.ImportFile(hexFileIn, targetMemRegions);
                Console.WriteLine("HEX file successfullly imported...\n");
            }
            catch(Exception e)
            { throw new Exception(e.Message + "\nError-- Problem encountered during HEX file import.\nNo output HEX file was created.\nExiting..."); }


            // Compute CRCs
            try
            {ComputeCRCsAndWriteToMemRegion(targetMemRegions);}
            catch (Exception e)
            { throw new Exception(e.Message + "CRCs could not be computed. \nNo output HEX file was created.\nExiting..."); }


            // Export new HEX file
            Console.WriteLine("\nSaving hexfile: " + Path.GetFullPath(hexFileOut));


            // Collected per memory region as address ranges of contiguous imported bytes; only
            // these ranges are written to the output file.
            List<AddressPair> allValidRanges = new List<AddressPair> { };

            foreach (MemRegion x in targetMemRegions)
            {
                // The scan below reads this array, so marking the CRC regions in it makes them
                // part of the exported ranges.
                bool[] dataLocationsThatAreImported = x.IsDataImportedatAddress;

                foreach (CRCregionsClass y in crcRegionsClassList)
                {

                    // A CRC region is only marked when it lies wholly inside this memory region,
                    // the same test ComputeCRCsAndWriteToMemRegion uses.
                    if (y.addresses.StartAddress >= x.StartAddress && y.addresses.EndAddress <= x.EndAddress)
                    {
                        // Force all addresses in CRC region(s) to be marked as imported since the address-based HEX file format
                        // skips over regions that are tagged as blank when it is exported. Even though missing regions are interpreted
                        // as 0xFF in PIC device bootloaders, it would be expected that CRC values should be exported in blank regions in an existing CRC patched file.                                              
                        uint startAddrInd = (y.addresses.StartAddress - x.StartAddress) * x.BytesPerAddress;
                        // Byte indices follow from address offsets times bytes per address.
                        // Example: memory region start 0, two bytes per address, CRC region 0x100
                        // to 0x1FF gives indices 0x200 to 0x3FF.
                        uint endAddrInd = (y.addresses.EndAddress - x.StartAddress + 1) * x.BytesPerAddress - 1;
                        for (uint j = startAddrInd; j <= endAddrInd; j++)
                        {
                            dataLocationsThatAreImported[j] = true;
                        }
                    }
                }


                // State for finding runs of true flags: dataEventFound tells whether a run is
                // open, and dataEventAddr holds the byte index where it began.
                bool dataEventFound = false;
                uint dataEventAddr = 0;

                // A run closes on the first false flag or at the last index, so a run that reaches
                // the end of the array is still recorded.
                for (uint r = 0; r < dataLocationsThatAreImported.Length; r++)
                {
                    if (dataLocationsThatAreImported[r] == true && dataEventFound == false)
                    {
                        dataEventAddr = r;
                        dataEventFound = true;
                    }
                    // The first test above runs before this one, so a lone true flag at the last
                    // index opens and closes a run in the same pass.
                    if (r == (dataLocationsThatAreImported.Length - 1) || dataLocationsThatAreImported[r] == false)
                    {
                        if (dataEventFound == true)
                        {
                            uint endOfImportedData;

                            // End of an imported data region: add range.
                            if (r % 2 != 1)
                            { endOfImportedData = r - 1; }
                            else
                            { endOfImportedData = r; }

                            // The end index is aligned before this: when the run closes at an even
                            // r, the byte before r is the last one; at an odd r, r itself is
                            // included. Example: flags true at 0 to 5 and false at 6 give an end
                            // of 5; true at 0 to 6 and false at 7 give an end of 7.
                            dataEventFound = false;

                            uint validDataStartAddr = x.StartAddress + (dataEventAddr / (x.BytesPerAddress));
                            // Byte indices map back to addresses. Example: two bytes per address,
                            // region start 0x1000, bytes 0 to 5 give addresses 0x1000 to 0x1002.
                            uint validDataEndAddr = (x.StartAddress + ((endOfImportedData + 1) / (x.BytesPerAddress))) - 1;

                            allValidRanges.Add(new AddressPair { StartAddress = validDataStartAddr, EndAddress = validDataEndAddr });
                        }

                    }
                }
            }

            try
            {
                // An ArgumentException is only wrapped and rethrown, while any other failure goes
                // through the cleanup below.
                I32Hex.ExportFile(hexFileOut, allValidRanges, targetMemRegions);
                Console.WriteLine("Success!\nExiting...");
            }
            catch (ArgumentException e)
            { throw new Exception(e.Message + "\nError-- Problem encountered during hex file export\nNo output HEX file was created.\nExiting..."); }
            catch (Exception e)
            {
                // Both branches below throw on purpose to end the run with a status message; the
                // catch filter only handles IO and access errors, so those status exceptions pass
                // on to Main_PostParse.
                Console.WriteLine(e.Message + "\nError-- Problem encountered during hex file export. If file was created it will attempted to be deleted.\nSave HEX File Failed.\n");

                try
                {
                    bool fileDeleted = false;

                    if (File.Exists(hexFileOut))
                    {
                        File.Delete(hexFileOut);
                        fileDeleted = true;
                    }
                        

                    if (fileDeleted)
                        throw new Exception("HEX file was deleted.\nExiting...");
                    else
                        throw new Exception("HEX file does not exist, so deletion is unneccessary.\nExiting...");


                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Reached only when File.Exists or File.Delete fails with an IO or access
                    // error.
                    throw new  Exception("HEX File could not be deleted.\nExiting...");
                }
            }

        }

        /// <summary>
        /// Each CRC region must lie wholly inside one memory region; its CRC is written into that
        /// region's data just after the region end, to be exported later.
        /// </summary>
        static void ComputeCRCsAndWriteToMemRegion(List<MemRegion> memRegions)
        {
            // Only 32-bit CRCs are handled, since the table, the calculation and both byte layouts
            // below are built for four bytes.
            if (CRCsize != 32)
            {
                throw new Exception("Error-- Specified CRC size not supported.\nNo output HEX file was created.\nExiting...");
            }

            Console.WriteLine("Calculating CRCs...");

            // The table is built once from the key and then used for every region in the loop.
            CRC.v_Generate32BitCRCTable(CRCkey);

            foreach (CRCregionsClass crcClass in crcRegionsClassList)
            {
                bool valueWithinValidAddressRange = false;

                foreach (MemRegion x in memRegions)
                {
                    // The first memory region that fully contains the CRC region wins; the break
                    // at the end of this branch stops the search there.
                    if (crcClass.addresses.StartAddress >= x.StartAddress && crcClass.addresses.EndAddress <= x.EndAddress)
                    {
                        valueWithinValidAddressRange = true;

                        // Example: an end address of 0x1FFE becomes 0x1FFF. This changes the entry
                        // itself, so the CRC location and the later export marking both use the
                        // new end.
                        if (crcClass.addresses.EndAddress % 2 == 0) 
                        {
                            crcClass.addresses.EndAddress = crcClass.addresses.EndAddress + 1;
                            Console.WriteLine("WARNING: Even address specified for section " + crcClass.crcNum.ToString() + " ending address,\nrounding up to next address to remain on instruction boundary.");
                        }

                        // Same address-to-index mapping as the export marking: with two bytes per
                        // address and region start 0, addresses 0x100 to 0x1FF cover bytes 0x200
                        // to 0x3FF.
                        UInt32 startAddr = (crcClass.addresses.StartAddress - x.StartAddress)*x.BytesPerAddress;
                        UInt32 endAddr = (crcClass.addresses.EndAddress - x.StartAddress + 1)*x.BytesPerAddress - 1;
                        // Only set for dsPIC30F in a region whose DataWidth is sixteen bits.
                        Boolean crcCalcIncludesDummyByte = ((UCtrlTargetTypes.dsPIC30F == targetType) && (DataWidth.SixteenBit == x.DataWidth)) ? true : false;

                        // Create the block of data to calculate the CRC with
                        byte[] buffer = x.Data;
                        // The calculation reads the region's data array between the two byte
                        // indices, inclusive, starting from CRCseed.
                        UInt32 calculatedCRC = CRC.ui_Calculate32BitCRC(ref buffer, startAddr, endAddr, CRCseed, crcCalcIncludesDummyByte);

                        Console.WriteLine("CRC for region " + crcClass.crcNum.ToString() + ": 0x" + calculatedCRC.ToString("X"));

                        switch (targetType)
                        {
                            case UCtrlTargetTypes.dsPIC30F:
                                // The 32-bit CRC is split into its low and high 16-bit halves, and
                                // each half is cast to the address type so its bytes can be read
                                // by name.
                                MemRegionPIC24dsPIC30.pic24dsPIC30address lowerBytes = (MemRegionPIC24dsPIC30.pic24dsPIC30address)(calculatedCRC & 0xFFFF);
                                MemRegionPIC24dsPIC30.pic24dsPIC30address upperBytes = (MemRegionPIC24dsPIC30.pic24dsPIC30address)((calculatedCRC >> 16) & 0xFFFF);

                                // The normal layout writes eight bytes at EndAddress + 1: low half
                                // bytes, a zero, high half bytes, a zero; the reversed layout puts
                                // the high half first and fills with zeros.
                                if (!crcClass.isCRCstoredInRevOrder)
                                { x.SetData(crcClass.addresses.EndAddress + 1, new byte[] { lowerBytes.LowByte, lowerBytes.MidByte, lowerBytes.HighByte, 0, upperBytes.LowByte, upperBytes.MidByte, upperBytes.HighByte, 0 }, 8); }
                                else
                                { x.SetData(crcClass.addresses.EndAddress + 1, new byte[] { upperBytes.MidByte, upperBytes.LowByte, 0, 0, lowerBytes.MidByte, lowerBytes.LowByte, 0, 0 }, 8); }
                                    break;

                            case UCtrlTargetTypes.PIC32:

                                // On a little-endian host the first reverse gives most significant
                                // byte first; example: 0x12345678 becomes 12 34 56 78, and the
                                // reverse-order flag turns it back into 78 56 34 12.
                                byte[] CRCbytes = BitConverter.GetBytes(calculatedCRC);
                                if (BitConverter.IsLittleEndian){ Array.Reverse(CRCbytes);}
                                if (crcClass.isCRCstoredInRevOrder) { Array.Reverse(CRCbytes); }
                                x.SetData((crcClass.addresses.EndAddress + 1), CRCbytes, ((uint)CRCbytes.Length));

                                break;
                            default:
                                throw new Exception("Processor Type selected invalid or not supported.\nExiting...");
                        }

                        // Stops at the first memory region that contained this CRC region, so a
                        // region is never processed twice.
                        break;
                    }
                }

                // Thrown when the loop above found no memory region containing the whole range,
                // including ranges that cross a region boundary.
                if (!valueWithinValidAddressRange)
                    throw new Exception("Error-- CRC range not within a specified target memory range or crosses memory range boundary.\nNo output HEX file was created.\nExiting...");


            }
        }

        /// <summary>
        /// Turns one address option into a number: "0", a "0x" hex literal, or a MAP file symbol
        /// with an optional modifier. It throws with a message on any other input.
        /// </summary>
        static void ParseRegionAddress(string addrAsString, out UInt32 address)
        {

            address = 0;

            // A plain "0" is accepted without a prefix so that the default start address of region
            // 1 parses.
            if (addrAsString.Length == 1 && addrAsString.Substring(0, 1) == "0")
            {
                address = 0;
                return;
            }

            // Example: "0x1D000000" parses to 0x1D000000; a bare "1000" is treated as a symbol
            // when a MAP file is loaded, otherwise it is rejected.
            if (addrAsString.Length > 2 && addrAsString.Substring(0, 2) == "0x")
            {
                try
                {
                    address = UInt32.Parse(addrAsString.Substring(2, addrAsString.Length - 2), System.Globalization.NumberStyles.HexNumber);
                }
                catch
                {
                    throw new Exception("Error-- Unable to parse address specifier: " + addrAsString + "\n");
                }
            }
            else if (mapFile != null)
            {

                // Extract address from MAP file
                bool addrFound = false;

                char[] delimitor = { '.', '-', '+' };
                // The lookahead splits before each '.', '-' or '+' and keeps the sign with its
                // part, so "sym+0x10" becomes "sym" and "+0x10", and "sym.end" becomes "sym" and
                // ".end".
                string[] splitString = Regex.Split(addrAsString, @"(?=\.|\-|\+)");
                // A leading delimiter produces an empty first piece, which is dropped here so
                // splitString[0] is the symbol name.
                splitString = splitString.Where(x => !string.IsNullOrEmpty(x)).ToArray();

                // Symbol names shorter than three characters are never looked up, so they end in
                // the not-found error below.
                if (splitString[0].Length >= 3)
                {
                    for (int i = 0; i < mapFileLines.Length; i++)
                    {
                        // Find matching literal from MAP file
                        if (mapFileLines[i].Contains(splitString[0]))
                        {
                            // Extract address
                            try
                            {
                                delimitor = new char[] { ' ' };
                                // Contains is only a quick filter; the line is split on spaces,
                                // and its first token must equal the name exactly, so a longer
                                // symbol that contains the name is skipped.
                                string[] partsOfLine = mapFileLines[i].Split(delimitor, StringSplitOptions.RemoveEmptyEntries);

                                // A matching line needs at least three tokens: the name, a "0x"
                                // start address and the length used by ".end".
                                if (partsOfLine[0] == splitString[0] && partsOfLine.Length >= 3)
                                {
                                    if (partsOfLine[1].Length > 2 && partsOfLine[1].Substring(0, 2) == "0x")
                                    {
                                        // Once the address is read the lookup ends, even if a
                                        // modifier changes it below; a second token without "0x"
                                        // leaves the search on later lines.
                                        address = UInt32.Parse(partsOfLine[1].Substring(2, partsOfLine[1].Length - 2), System.Globalization.NumberStyles.HexNumber);

                                        // Check for format modifier
                                        if (splitString.Length > 1)
                                        {
                                            // Only the first modifier is applied: "sym+0x10-4"
                                            // splits into three parts and only "+0x10" is used.
                                            switch (splitString[1].Substring(0, 1))
                                            {
                                                case ".":
                                                    // Only the exact text ".end" changes the address;
                                                    // any other dot suffix, or a length token without
                                                    // "0x", keeps the symbol's start address.
                                                    if (splitString[1] == ".end" && partsOfLine[2].Length > 2 && partsOfLine[2].Substring(0, 2) == "0x")
                                                    {
                                                        switch (targetType)
                                                        {
                                                            case UCtrlTargetTypes.dsPIC30F:

                                                                // Calculate nearest even number for automatic position of CRC in Flash.
                                                                UInt32 crcSizeInBytes = CRCsize / 8;
                                                                
                                                                // CRC bytes are rounded up to an even count; with
                                                                // the 32-bit size this stays 4.
                                                                if (crcSizeInBytes % 2 != 0) //Check for odd byte size CRC
                                                                    crcSizeInBytes++;

                                                                // Example: start 0x100 and length 0x200 give 0x100 +
                                                                // 0x200 - 4 - 1 = 0x2FB, which leaves the last four
                                                                // addresses of the section for the CRC.
                                                                address = (address + UInt32.Parse(partsOfLine[2].Substring(2, partsOfLine[2].Length - 2), System.Globalization.NumberStyles.HexNumber) - crcSizeInBytes - 1);

                                                                break;
                                                            case UCtrlTargetTypes.PIC32:

                                                                UInt32 bytesRequiredForCRC;

                                                                if (32 == CRCsize)
                                                                { bytesRequiredForCRC = 4; }
                                                                else
                                                                { throw new Exception("Error-- Unexpected CRC size specified\nNo output HEX file was created.\n"); }

                                                                // Same arithmetic as for dsPIC30F with a fixed four
                                                                // bytes: start 0x9D000000 and length 0x1000 give
                                                                // 0x9D000FFB.
                                                                address = (address + UInt32.Parse(partsOfLine[2].Substring(2, partsOfLine[2].Length - 2), System.Globalization.NumberStyles.HexNumber) - bytesRequiredForCRC - 1);
                                                                break;
                                                            default:
                                                                throw new Exception("Error-- \".end\" modifier not implemented for specified processor type.\n");

                                                        }

                                                    }

                                                    break;

                                                case "-":
                                                    // The offset is hex with a "0x" prefix, otherwise
                                                    // decimal: "-0x10" subtracts 16 and "-16" subtracts
                                                    // 16 too.
                                                    string offsetMinus = splitString[1].Substring(1, splitString[1].Length - 1);

                                                    if (offsetMinus.Length > 2 && offsetMinus.Substring(0, 2) == "0x")
                                                    { address = (address - UInt32.Parse(offsetMinus.Substring(2, offsetMinus.Length - 2), System.Globalization.NumberStyles.HexNumber)); }
                                                    else
                                                    { address = (address - UInt32.Parse(offsetMinus, System.Globalization.NumberStyles.Integer)); }

                                                    break;

                                                case "+":
                                                    string offsetAdd = splitString[1].Substring(1, splitString[1].Length - 1);

                                                    if (offsetAdd.Length > 2 && offsetAdd.Substring(0, 2) == "0x")
                                                    { address = (address + UInt32.Parse(offsetAdd.Substring(2, offsetAdd.Length - 2), System.Globalization.NumberStyles.HexNumber)); }
                                                    else
                                                    { address = (address + UInt32.Parse(offsetAdd, System.Globalization.NumberStyles.Integer)); }

                                                    break;
                                                default:
                                                    throw new Exception("Error-- Unsupported format modifier specified\n");
                                            }


                                        }

                                        // Ends the search at the first line whose first token
                                        // matches and whose address parsed, so duplicate symbol
                                        // lines later in the file are ignored.
                                        addrFound = true;
                                        break;
                                    }
                                }
                            }
                            catch (Exception e)
                            { throw new Exception(e.Message + "\nError-- Unexpected character in address specifier: " + addrAsString + "\n"); }

                        }
                    }
                }



                // Reached when no line matched, the name was too short, or no matching line had a
                // "0x" address.
                if (!addrFound)
                { throw new Exception("Error-- Unable to parse address specifier: " + addrAsString + "\n"); }

            }
            else
            {
                // Without a MAP file, only "0" and "0x" hex literals are valid addresses.
                throw new Exception("Error-- \"" + addrAsString + "\" is an invalid address specifier.\n");
            }
        }
    }
}
