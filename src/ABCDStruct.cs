/*
 * Holds four unsigned 32-bit words, A through D, as plain public fields.
 */
namespace TalroNix.OnePassword
{
	struct ABCDStruct
	{
		public uint A;
		public uint B;
		public uint C;
		public uint D;
	}
}
