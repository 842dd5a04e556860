namespace Allabex.Smev3Producer.Addin
{
    /// <summary>
    /// String keys for choosing the crypto library.
    /// </summary>
    public class SmevCryptoLib
    {
        /// <summary>
        /// Использование библиотеки CryptoPro
        /// </summary>
        public const string CRYPTOPRO = "CRYPTOPRO";
        /// <summary>
        /// Использование библиотеки WinCrypto
        /// </summary>
        public const string WINCRYPTO = "WINCRYPTO";
    }
}
