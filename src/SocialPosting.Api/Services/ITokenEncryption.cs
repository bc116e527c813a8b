/*
 * A string-to-string cipher: Decrypt takes the string form that Encrypt returns.
 */
namespace SocialPosting.Api.Services;

public interface ITokenEncryption
{
    string Encrypt(string plain);
    string Decrypt(string cipher);
}
