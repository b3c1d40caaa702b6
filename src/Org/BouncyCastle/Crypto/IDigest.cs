namespace Org.BouncyCastle.Crypto
{
	/// <remarks>Interface that a message digest conforms to.</remarks>
	public interface IDigest
	{
		/// <summary>The algorithm name.</summary>
		string AlgorithmName { get; }
		
		/// <summary>Return the size in bytes of the digest produced by this message digest.</summary>
		int GetDigestSize();
		
		/// <summary>Return the size in bytes of the internal buffer the digest applies it&#039;s compression
		/// function to.
		///</summary>
		int GetByteLength();
		
		/// <summary>Update the message digest with a single byte.</summary>
		/// <param name="input">the input byte to be entered.</param>
		void Update(byte input);
		
		/// <summary>Update the message digest with a block of bytes.</summary>
		/// <param name="input">the byte array containing the data.</param>
		/// <param name="inOff">the offset into the byte array where the data starts.</param>
		/// <param name="length">the length of the data.</param>
		void BlockUpdate(byte[] input, int inOff, int length);
		
		/// <summary>Close the digest, producing the final digest value.</summary>
		/// <remarks>
		/// The DoFinal call leaves the digest reset.
		/// </remarks>
		/// <param name="output">the array the digest is to be copied into.</param>
		/// <param name="outOff">the offset into the out array the digest is to start at.</param>
		int DoFinal(byte[] output, int outOff);
		
		/// <summary>
		/// Reset the digest back to it's initial state.
		///</summary>
		void Reset();
	}
}
