namespace Archangel.Diagnostics
{
	/// <summary>
	/// Byte order of a target's memory. Endian_Invalid is the value of a region that never set one.
	/// </summary>
	public enum Endianness
	{
		Endian_Invalid,
		LittleEndian,
		BigEndian
	}

	/// <summary>
	/// Width of one data word of a memory region; each value is that width in bytes.
	/// </summary>
	public enum DataWidth
	{
		SixteenBit = 2,
		TwentyFourBit = 3,
		ThirtyTwoBit = 4
	}
}
