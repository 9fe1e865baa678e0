using System.Security.Cryptography;
using System.Text;

namespace Brivinix.PasswordManager.Shared.Services;

public static class HashProvider
{
    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 text. Keys are only ever stored and compared in this
    /// form, so a key itself never leaves the browser.
    /// </summary>
    public static string ComputeSha256(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
