/*
 * Authenticated AES contract with a key size, encrypting with a nonce and decrypting with a nonce
 * and authentication tag.
 */
namespace TalroNix.OnePassword {
    public interface IAuthenticatedAes {
        uint KeySize { get; }

        byte[] DecryptAndAuthenticate(byte[] data, byte[] nonce, byte[] authenticationTag);
        byte[] EncryptAndAuthenticate(byte[] data, byte[] nonce);
    }
}
