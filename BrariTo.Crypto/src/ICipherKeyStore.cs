/*
 * Declares reading the cipher key as a string, plus a parameterless setter.
 */
namespace BrariTo.Crypto
{
	public interface ICipherKeyStore
	{
		string GetCipherKey();
		void SetCipherKey();
	}
}
