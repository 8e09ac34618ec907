/*
 * Common contract for the algorithm classes: the string overloads work on text forms and the byte
 * overloads on raw bytes.
 */
namespace Encryption
{
    public interface IEncryptUtil
    {
        string Encrypt(string data);

        byte[] Encrypt(byte[] data);

        string Decrypt(string data);

        byte[] Decrypt(byte[] data);
    }
}
