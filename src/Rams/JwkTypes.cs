/*
 * JSON Web Key types: octet sequence, elliptic curve or RSA, else unknown.
 */
namespace TalroNix.OnePassword.Rams {
	public enum JwkTypes {
		Unknown,
		Oct,
		Ec,
		Rsa,
	}
}
