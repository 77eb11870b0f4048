/*
 * Keeps a login account with its password as a salted PBKDF2 hash. HashPassword draws a fresh
 * 16-byte salt on every call, and VerifyPassword re-derives with the stored salt and compares in
 * fixed time.
 */
using System.Security.Cryptography;

namespace OrderFlow.Domain;

public class UserAccount
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    /// <summary>Salt and PBKDF2-SHA256 hash of the password, Base64, as "salt.hash".</summary>
    public string PasswordHash { get; set; } = "";
    /// <summary>"manager" or "customer".</summary>
    public string Role { get; set; } = "";
    public int? CustomerId { get; set; }

    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(salt) + "." + Convert.ToBase64String(Derive(password, salt));
    }

    public bool VerifyPassword(string password)
    {
        // Splitting at the dot gives the salt and then the hash, the layout HashPassword writes.
        var parts = PasswordHash.Split('.');
        return CryptographicOperations.FixedTimeEquals(
            Derive(password, Convert.FromBase64String(parts[0])), Convert.FromBase64String(parts[1]));
    }

    /// <summary>
    /// 100,000 SHA-256 iterations giving 32 bytes; changing any of these stops existing hashes from
    /// verifying.
    /// </summary>
    private static byte[] Derive(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}
