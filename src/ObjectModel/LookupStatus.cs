/*
 * Lookup result: zero unknown, one success, higher values specific failures.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public enum LookupStatus {
		Unknown= 0,
		Ok= 1,
		UnknownUser= 2,
		UnknownDevice= 3,
		DeviceDeleted= 4,
	}
}
