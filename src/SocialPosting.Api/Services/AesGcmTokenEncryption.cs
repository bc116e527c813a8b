/*
 * Protects stored tokens with AES-GCM. Encrypt writes a random 12-byte nonce, the ciphertext and a
 * 16-byte tag into one array and base64-encodes it, and Decrypt splits that layout back apart.
 * Both methods read the key from configuration on every call, so a changed setting takes effect on
 * the next call.
 */
using System.Security.Cryptography;
using System.Text;

namespace SocialPosting.Api.Services;

/// <summary>
/// AES-256-GCM token protection. Cipher text is base64(nonce | ciphertext | tag).
/// Key: TokenEncryption:Key (base64 of 32 bytes), read when first needed so the app starts without it.
/// </summary>
public class AesGcmTokenEncryption : ITokenEncryption
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly IConfiguration _cfg;

    public AesGcmTokenEncryption(IConfiguration cfg)
    {
        _cfg = cfg;
    }

    public string Encrypt(string plain)
    {
        var plainBytes = Encoding.UTF8.GetBytes(plain);
        // A 5-byte token gives 12 + 5 + 16 = 33 bytes, which is 44 base64 characters.
        var output = new byte[NonceSize + plainBytes.Length + TagSize];
        var nonce = output.AsSpan(0, NonceSize);
        // A fresh nonce per call means the same token encrypts to different text each time.
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(ReadKey(), TagSize);
        aes.Encrypt(nonce, plainBytes, output.AsSpan(NonceSize, plainBytes.Length), output.AsSpan(NonceSize + plainBytes.Length));
        return Convert.ToBase64String(output);
    }

    public string Decrypt(string cipher)
    {
        var key = ReadKey();
        var data = Convert.FromBase64String(cipher);
        // Input shorter than 28 bytes makes this length negative, and the allocation throws. A
        // changed nonce, ciphertext or tag makes Decrypt throw rather than return text.
        var plainBytes = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize, plainBytes.Length), data.AsSpan(NonceSize + plainBytes.Length), plainBytes);
        return Encoding.UTF8.GetString(plainBytes);
    }

    private byte[] ReadKey()
    {
        byte[]? key = null;
        // A missing setting and text that is not base64 both end at the same exception below.
        try { key = Convert.FromBase64String(_cfg["TokenEncryption:Key"] ?? ""); }
        catch (FormatException) { }
        if (key is null || key.Length != 32)
            throw new InvalidOperationException("Token encryption not configured. Set TokenEncryption:Key (base64 of 32 bytes) in appsettings.Development.json or environment variables.");
        return key;
    }
}
