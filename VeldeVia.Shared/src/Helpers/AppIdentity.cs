using System.Security.Cryptography;

namespace VeldeVia.Shared.Helpers;

/// <summary>
/// This machine's App ID: the 10-digit id a viewer types to reach this host. It is made once and
/// kept in the machine identity file, so it stays the same from run to run.
/// </summary>
public static class AppIdentity
{
    private static readonly object Gate = new();

    public static string IdentityPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        ProductBinaries.DataFolder, "identity");

    public static string GetOrCreateAppId()
    {
        lock (Gate)
        {
            if (File.Exists(IdentityPath))
            {
                var stored = File.ReadAllText(IdentityPath).Trim();
                if (stored.Length == 10 && stored.All(char.IsAsciiDigit))
                {
                    return stored;
                }
            }

            // The first digit is never 0, so the id keeps its ten digits wherever it is read as a number.
            var id = RandomNumberGenerator.GetInt32(1, 10).ToString()
                + RandomNumberGenerator.GetInt32(0, 1_000_000_000).ToString("D9");
            Directory.CreateDirectory(Path.GetDirectoryName(IdentityPath)!);
            File.WriteAllText(IdentityPath, id);
            return id;
        }
    }
}
