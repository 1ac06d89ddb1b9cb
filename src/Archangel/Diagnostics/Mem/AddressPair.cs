/*
 * A plain value pair of 32-bit start and end addresses.
 */
namespace Archangel.Diagnostics.Mem
{
	public struct AddressPair
	{
		public uint StartAddress { get; set; }

		public uint EndAddress { get; set; }
	}
}
