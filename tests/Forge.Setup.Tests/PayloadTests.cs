/*
 * Checks AnvilProvisioningService.VerifyPayload against zip archives built on the fly. A complete
 * layout at the build's version yields one evidence entry per file, while a wrong version or a
 * missing file throws InvalidDataException.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using TelraZo.Setup;

namespace Forge.Setup.Tests;

public sealed class PayloadTests
{
    /// <summary>
    /// The four paths the verifier expects; order matters because the evidence is compared to this
    /// list in sequence.
    /// </summary>
    private static readonly string[] Layout = ["anvil/TelraZo.exe", "anvil/TelraZo.dll", "administration/Forge.Desktop.exe", "administration/Forge.Desktop.dll"];

    /// <summary>
    /// The Anvil payload's layout, each file a managed assembly of this build (a native apphost
    /// reads as version 0.0.0.0 off Windows).
    /// </summary>
    private static MemoryStream Payload(params string[] names)
    {
        // Each entry is a copy of this test assembly, so its version is BuildVersion; leaveOpen
        // keeps the stream usable after the archive is disposed and has written the zip's central
        // directory.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var name in names) archive.CreateEntryFromFile(typeof(PayloadTests).Assembly.Location, name);
        // Rewound so the verifier reads the archive from its start.
        zip.Position = 0;
        return zip;
    }

    private static Version BuildVersion => typeof(PayloadTests).Assembly.GetName().Version!;

    [Fact]
    public void APayloadOfTheInstallersVersionIsVerifiedFileByFile()
    {
        var evidence = AnvilProvisioningService.VerifyPayload(Payload(Layout), BuildVersion);

        // Convert.ToHexString gives upper-case hex, so the verifier's hashes are expected in that
        // form.
        var sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(typeof(PayloadTests).Assembly.Location)));
        Assert.Equal(Layout.Select(path => new PayloadFileEvidence(path, BuildVersion.ToString(), sha256)), evidence);
    }

    [Fact]
    public void APayloadOfAnotherVersionOrWithAFileMissingIsRefused()
    {
        var mismatch = Assert.Throws<InvalidDataException>(() => AnvilProvisioningService.VerifyPayload(Payload(Layout), new Version(9, 9, 9, 9)));
        Assert.Contains("version mismatch", mismatch.Message);
        // Layout[..3] drops the last path, which the error message must then name.
        var missing = Assert.Throws<InvalidDataException>(() => AnvilProvisioningService.VerifyPayload(Payload(Layout[..3]), BuildVersion));
        Assert.Contains("missing administration/Forge.Desktop.dll", missing.Message);
    }
}
