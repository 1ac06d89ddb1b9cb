using System;

namespace CRCmodule
{
    /// <summary>
    /// A table-driven MSB-first CRC-32 with no reflection and no final XOR. The table is shared
    /// static state and must be generated before any calculation.
    /// </summary>
    class CRC
    {
        /// <summary>
        /// The table starts as all zeros. Calculating before v_Generate32BitCRCTable gives a value
        /// that depends only on the initial remainder.
        /// </summary>
        static UInt32[] uiaCRCTable = new UInt32[256];

        /// <summary>
        /// This function generates a 32 bit CRC that is given size of 1 byte. To implement CRC32 algorithm in
        /// C/C++, 256 CRCs are required to generate. The given function generates CRCs that will be written to
        /// array and used contents of array to calculate 32 bits CRC of any message or file.
        /// </summary>
        /// <param name="uiCRCPolynomialKey">CRC 32 bit calculation key</param>
        public static void v_Generate32BitCRCTable(UInt32 uiCRCPolynomialKey)
        {
            UInt16 usIndex1 = 0;
            UInt16 usIndex2 = 0;
            UInt32 uiTemp = 0;

            // Generate 32 bit CRC for Number range between 0 to 255
            for (usIndex2 = 0; usIndex2 <= 255; usIndex2++)
            {
                // Clear Temp variable
                uiTemp = 0;

                // Load variable for Shift operation
                uiTemp = ((UInt32)usIndex2 << 24) ^ uiTemp;

                for (usIndex1 = 1; usIndex1 <= 8; usIndex1++)
                {
                    if ((uiTemp & 0x80000000) != 0)
                    {
                        uiTemp = (uiTemp << 1) ^ uiCRCPolynomialKey;
                    }
                    else
                    {
                        uiTemp = uiTemp << 1;
                    }
                }

                // Store CRC in array
                uiaCRCTable[usIndex2] = uiTemp & 0xFFFFFFFF;
            }
        }

        /// <summary>
        /// It calculate the 32 bit CRC value for the given message using the CRC-32 algorithm. 
        /// </summary>
        /// <param name="ucpaCRCCalculationMessage">pass the reference for message on which CRC32 has calculate</param>
        /// <param name="usStartPositionOfCRC">This parameter has to be set to indicate the start address of the
        /// flash to calculate the CRC</param>
        /// <param name="usStopPositionOfCRC">This parameter has to be set to indicate the end address of the flash
        /// to calculate the CRC</param>
        /// <param name="uiInitilizeCRCRemainder">This parameter has to be set to indicate the value to initialize
        /// the CRC</param>
        /// <returns>This function return the calculated 32 bit CRC value for the message.</returns>
        public static UInt32 ui_Calculate32BitCRC(ref byte[] ucpaCRCCalculationMessage, 
            uint usStartPositionOfCRC, uint usStopPositionOfCRC, uint uiInitilizeCRCRemainder,
            bool is16bitdsPIC30EEPROMmemRegion)
        {
            UInt32 usIndex1 = 0;
            UInt32 uiTemp = 0;
            UInt32 uiTempOut = uiInitilizeCRCRemainder;

            // Calculate 32 bit CRC for the given array
            for (usIndex1 = usStartPositionOfCRC; usIndex1 <= usStopPositionOfCRC; usIndex1++)
            {
                // for the 16 bit eeprom memory region only include data at (address % 4) == 0 and (address % 4) == 1
                if (!is16bitdsPIC30EEPROMmemRegion ||
                    (is16bitdsPIC30EEPROMmemRegion && ((usIndex1 % 4) == 0 || (usIndex1 % 4) == 1)))
                {
                    // Load into Temp variable
                    uiTemp = ((uiTempOut >> 24) ^ ucpaCRCCalculationMessage[usIndex1]) & 0xFF;

                    // Calculate CRC by using CRC 32 bit CRC table and load to CRC output variable
                    uiTempOut = ((uiTempOut << 8) ^ uiaCRCTable[uiTemp]) & 0xFFFFFFFF;
                }
            }

            return uiTempOut;
        }
    }
}
