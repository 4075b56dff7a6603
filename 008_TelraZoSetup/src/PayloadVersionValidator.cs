/*
 * Checks an extracted payload before installation. For four fixed service and administration files
 * under the root, it requires each file to exist and to carry exactly the expected four-part file
 * version, then records its path, version and SHA-256 hash. The first missing or mismatched file
 * throws InvalidDataException, so callers get evidence for all four files in list order, or no
 * list at all.
 */
using System.Security.Cryptography;

namespace TelraZo.Setup;
/// <summary>Measured artifact identity embedded in setup release evidence.</summary>
public sealed record PayloadFileEvidence(
    string Path,
    string Version,
    string Sha256
);

/// <summary>Preflight ensuring the installer cannot deploy executables from another build.</summary>
public static class PayloadVersionValidator
{
    /// <summary>Validates extracted Service and Administration files against the installer version.</summary>
    public static IReadOnlyList<PayloadFileEvidence> Validate(string root, Version expected)
    {
        string[] executables = ["anvil/TelraZo.exe", "anvil/TelraZo.dll", "administration/Forge.Desktop.exe", "administration/Forge.Desktop.dll"];
        List<PayloadFileEvidence> evidence = [];
        foreach (string relative in executables)
        {
            string path = Path.Combine(root, relative);
            if (!File.Exists(path)) throw new InvalidDataException($"Installation payload is missing {relative}.");
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            Version actual = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            if (actual != expected) throw new InvalidDataException($"Installation payload version mismatch: {relative} is {actual}; installer requires {expected}.");
            using var stream = File.OpenRead(path);
            // The hash is streamed from the file and stored as 64 uppercase hex characters.
            evidence.Add(new(relative, actual.ToString(), Convert.ToHexString(SHA256.HashData(stream))));
        }
        return evidence;
    }
}
