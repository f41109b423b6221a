using Amazon.Runtime;
using System.IO;

namespace Amazon.Util
{
    /// <summary>
    /// Shared interface to consolidate SDK interactions with hashing and cryptography
    /// </summary>
    /// <remarks>
    /// Must mirror the definition of <code>Amazon.Util.CryptoUtil</code> 
    /// Note that in general we want to hold the principle that all AWS SDKs 
    /// should be consistent with respect to the interface and documentation.
    /// However, at the time of this writing, we do not officially support the 
    /// async operations on this interface, and hence including.
    /// </remarks>
    public interface ICryptoUtil
    {
        /// <summary>
        /// The string and byte[] data overloads share one signing contract and return text.
        /// HMACSignBinary instead takes raw key bytes and returns raw bytes.
        /// </summary>
        string HMACSign(string data, string key, SigningAlgorithm algorithmName);

        string HMACSign(byte[] data, string key, SigningAlgorithm algorithmName);

        byte[] ComputeSHA1Hash(byte[] data);

        byte[] ComputeSHA256Hash(byte[] data);

        byte[] ComputeSHA256Hash(Stream steam);

        byte[] ComputeMD5Hash(byte[] data);

        byte[] ComputeMD5Hash(Stream steam);

        byte[] HMACSignBinary(byte[] data, byte[] key, SigningAlgorithm algorithmName);
    }
}
