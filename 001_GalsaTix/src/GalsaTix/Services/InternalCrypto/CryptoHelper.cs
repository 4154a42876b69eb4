namespace GalsaTix.Services.InternalCrypto
{
    /// <summary>
    /// Settings for a block cipher that GalsaTixManager.GetCrypto names.
    /// </summary>
    public class CryptoHelper
    {
        public byte[] IV { get; set; }
    }
}
