/*
 * Maps an algorithm choice to a new IEncryptUtil instance on each call, using default
 * constructors, so AES and DES get their built-in keys.
 */
namespace Encryption
{
    public enum EncryptAlgorithms
    {
        RSA=0,
        AES=1,
        SHA=2,
        DES=3
    }

    public static class EncryptManager
    {
        /// <summary>
        /// RSA has no case of its own; both RSA and any undefined value, such as
        /// (EncryptAlgorithms)7, fall to default.
        /// </summary>
        public static IEncryptUtil GetEncryptUtil(EncryptAlgorithms algorithm = EncryptAlgorithms.RSA)
        {
            switch(algorithm)
            {
                case EncryptAlgorithms.AES:
                    return new AES();
                case EncryptAlgorithms.SHA:
                    return new SHA();
                case EncryptAlgorithms.DES:
                    return new DES();
                default:
                    return new RSA();
            }
        }
    }
}
