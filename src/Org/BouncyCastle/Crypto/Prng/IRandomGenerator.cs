/*
 * Declares a random byte source that takes extra seed material and fills byte arrays.
 */
namespace Org.BouncyCastle.Crypto.Prng
{
	public interface IRandomGenerator
	{
		void AddSeedMaterial(byte[] seed);
		void AddSeedMaterial(long seed);
		void NextBytes(byte[] bytes);
		void NextBytes(byte[] bytes, int start, int len);
	}
}
