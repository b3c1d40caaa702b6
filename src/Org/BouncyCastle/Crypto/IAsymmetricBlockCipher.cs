namespace Org.BouncyCastle.Crypto
{
	/// <remarks>
	/// base interface that a public/private key block cipher needs
	/// to conform to.
	/// </remarks>
	public interface IAsymmetricBlockCipher
	{
		/// <summary>The name of the algorithm this cipher implements.</summary>
		string AlgorithmName { get; }

		/// <summary>
		/// Initialise the cipher.
		/// </summary>
		/// <param name="forEncryption">
		/// If true the cipher is initialised for encryption,
		/// if false for decryption.
		/// </param>
		/// <param name="parameters">The key and other data required by the cipher.</param>
		void Init(bool forEncryption, ICipherParameters parameters);

		/// <summary>The maximum size, in bytes, an input block may be.</summary>
		int GetInputBlockSize();

		/// <summary>The maximum size, in bytes, an output block will be.</summary>
		int GetOutputBlockSize();

		/// <summary>Process a block.</summary>
		/// <param name="inBuf">The input buffer.</param>
		/// <param name="inOff">The offset into inBuf where the data starts.</param>
		/// <param name="inLen">The length of the data to be processed.</param>
		/// <exception cref="Org.BouncyCastle.Crypto.DataLengthException">If the input block is wrong size, or doesn't decrypt/encrypt properly.</exception>
		/// <returns>the resulting byte array of the cryption.</returns>
		byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
	}
}
