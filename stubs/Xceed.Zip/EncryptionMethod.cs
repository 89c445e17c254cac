// Stand-in for the commercial Xceed Real-Time Zip for .NET library: it offers the small part of
// that library's API the project uses and lets SharpZipLib do the actual encryption.

namespace Xceed.Zip
{
    /// <summary>
    /// How a password-protected entry is encrypted: Compatible is the classic zip encryption,
    /// the others are WinZip AES with a 128, 192 or 256-bit key.
    /// </summary>
    public enum EncryptionMethod
    {
        Compatible,
        Aes128,
        Aes192,
        Aes256
    }
}
