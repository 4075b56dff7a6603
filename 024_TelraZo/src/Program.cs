/*
 * Starts the Anvil host and defines the shared SHA-256 hashing helper.
 */
using System.Security.Cryptography;
using System.Text;
using TelraZo;

await RunAnvilAsync(args);

public partial class Program
{
    /// <summary>
    /// Yields 64 uppercase hex characters.
    /// </summary>
    internal static string HashSecret(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
