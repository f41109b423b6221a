using System.IO;

using Amazon.Runtime;

namespace Amazon.Util
{
    /// <summary>
    /// Contract to provide different cryptographic functions.
    /// </summary>
    public interface ICryptoUtil
    {
        /// <summary>
        /// Computes the Keyed-Hashed Message Authentication Code (HMAC)
        /// hash of a given data using the provided key. The convenience
        /// method turns the input data to bytes prior to the hash
        /// computation.
        /// </summary>        
        string HMACSign(string data, string key, SigningAlgorithm algorithmName);

        /// <summary>
        /// Computes the Keyed-Hashed Message Authentication Code (HMAC) hash for 
        /// the given byte array by using the specifiec hash signing algorithm.
        /// </summary>
        /// <param name="data">The input data to sign.</param>
        /// <param name="key">The secret key.</param>
        /// <param name="algorithmName">The signing algorithm to use to encode the hash result.</param>
        /// <returns>The HMAC signature in string format.</returns>
        string HMACSign(byte[] data, string key, SigningAlgorithm algorithmName);

        /// <summary>
        /// Computes the SHA1 hash on the specified bytes.
        /// </summary>
        /// <param name="data">The bytes to hash</param>
        /// <returns>The SHA1 hash of the data</returns>
        byte[] ComputeSHA1Hash(byte[] data);

        /// <summary>
        /// Computes the SHA256 hash on the specified bytes.
        /// </summary>
        /// <param name="data">The bytes to hash</param>
        /// <returns>The SHA256 hash of the data</returns>
        byte[] ComputeSHA256Hash(byte[] data);

        /// <summary>
        /// Computes the SHA256 hash object for the given stream. The caller
        /// is responsible for resetting the stream, if necessary.
        /// </summary>
        /// <param name="steam">The stream of data.</param>
        /// <returns>The SHA256 hash object for the given stream.</returns>
        byte[] ComputeSHA256Hash(Stream steam);
        
        /// <summary>
        /// Computes the MD5 hash on the specified bytes.
        /// </summary>
        /// <param name="data">The bytes to hash</param>
        /// <returns>The MD5 hash of the data</returns>
        byte[] ComputeMD5Hash(byte[] data);

        /// <summary>
        /// Computes the MD5 hash object for the given stream. The caller
        /// is responsible for resetting the stream, if necessary.
        /// </summary>
        /// <param name="steam">The stream of data.</param>
        /// <returns>The MD5 hash object for the given stream.</returns>
        byte[] ComputeMD5Hash(Stream steam);

        /// <summary>
        /// Binary counterpart of HMACSign: data, key and result are all raw bytes. The result can
        /// be passed straight back in as the key of a further HMACSignBinary call, with no string
        /// encoding in between. algorithmName picks the hash, so the result length follows from it.
        /// For example, SHA-256 always gives 32 bytes.
        /// </summary>
        byte[] HMACSignBinary(byte[] data, byte[] key, SigningAlgorithm algorithmName);
    }
}
