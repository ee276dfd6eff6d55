using System.Security.Cryptography;

namespace VeldeVia.Client.Services;

/// <summary>The password a host reads out to the person who connects to it.</summary>
public static class SessionPassword
{
    /// <summary>Lowercase letters and digits, without those read alike (0/o, 1/l/i).</summary>
    public const string Alphabet = "abcdefghjkmnpqrstuvwxyz23456789";

    public static string Generate(int length) => RandomNumberGenerator.GetString(Alphabet, length);
}
