/*
 * Keeps the workstation's Hammer identity, per-Anvil device trust and per-user operator
 * credentials in the Windows Credential Manager as generic credentials persisted for the local
 * machine. Each value is stored as a UTF-16 credential blob under a fixed or derived target name.
 * Anvil-specific targets hash the URL's scheme, host and port, so any path on the same server maps
 * to the same entry. Saving a device credential also records that server as the last Anvil and
 * adds it to a newline-separated catalog, which ReadAnvilUrls reads back.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Forge.Hammer;

public sealed record HammerDeviceCredential(Guid HammerId, string Credential, string CertificateSha256);
public sealed record HammerOperatorCredential(Guid UserId, string DisplayName, string Email, string Credential);

public sealed class HammerDeviceTrustStore
{
    /// <summary>
    /// An unreadable or empty stored GUID is replaced by a fresh one, saved in hyphenated D form,
    /// so later calls return that same value.
    /// </summary>
    public Guid ReadOrCreateClientId()
    {
        if (Guid.TryParse(ReadSecret("Forge/Hammer/ClientId"), out var existing) && existing != Guid.Empty) return existing;
        var created = Guid.NewGuid();
        SaveSecret("Forge/Hammer/ClientId", created.ToString("D"), "Forge Hammer persistent workstation identity");
        return created;
    }

    public void Save(Uri anvilUrl, HammerDeviceCredential value)
    {
        var target = anvilUrl.GetLeftPart(UriPartial.Authority);
        // Stored as id|certificate hash|credential; Read splits into at most three parts, so a '|'
        // inside the credential survives.
        var secret = $"{value.HammerId:D}|{value.CertificateSha256}|{value.Credential}";
        SaveSecret(Target(anvilUrl), secret, "Forge Hammer device trust credential");
        // The catalog is rebuilt from ReadAnvilUrls, so stored entries that are not absolute https
        // URLs are dropped and duplicates are removed case-insensitively.
        SaveSecret("Forge/Hammer/LastAnvil", target, "Forge Hammer last Anvil address");      var known = ReadAnvilUrls().Append(target).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        SaveSecret("Forge/Hammer/AnvilCatalog", string.Join('\n', known), "Forge Hammer trusted Anvil connection catalog");
    }

    public string? ReadLastAnvilUrl() => ReadSecret("Forge/Hammer/LastAnvil");

    public IReadOnlyList<string> ReadAnvilUrls()
    {
        var urls = (ReadSecret("Forge/Hammer/AnvilCatalog") ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(value => Uri.TryCreate(value.TrimEnd('/') + "/", UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            .ToList();
        // The last-used Anvil is added without the https check applied to catalog entries.
        var last = ReadLastAnvilUrl();
        if (!string.IsNullOrWhiteSpace(last)) urls.Add(last);
        return urls.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Stored as id|name|email|credential under a target tied to this Anvil and the current Windows
    /// user.
    /// </summary>
    public void SaveOperator(Uri anvilUrl, HammerOperatorCredential value)
        => SaveSecret(OperatorTarget(anvilUrl), $"{value.UserId:D}|{value.DisplayName}|{value.Email}|{value.Credential}",
            "Forge Hammer Anvil user credential");

    public HammerOperatorCredential? ReadOperator(Uri anvilUrl)
    {
        var secret = ReadSecret(OperatorTarget(anvilUrl));
        if (secret == null) return null;
        // Only a four-part secret with a parsable id is accepted; limiting the split to four parts
        // keeps any '|' in the credential.
        var parts = secret.Split('|', 4);
        return parts.Length == 4 && Guid.TryParse(parts[0], out var id) ? new HammerOperatorCredential(id, parts[1], parts[2], parts[3]) : null;
    }

    private static void SaveSecret(string target, string secret, string comment)
    {
        // UTF-16 uses two bytes per char, which ReadSecret relies on when it halves the blob size.
        var blob = Encoding.Unicode.GetBytes(secret);
        var pointer = Marshal.AllocCoTaskMem(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, pointer, blob.Length);
            var credential = new NativeCredential
            {
                Type = CredentialTypeGeneric,
                TargetName = target,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = pointer,
                Persist = CredentialPersistLocalMachine,
                UserName = Environment.UserName,
                Comment = comment
            };
            // CredWrite failure throws, and the buffer is still freed in finally either way.
            if (!CredWrite(ref credential, 0)) throw new InvalidOperationException("Windows could not protect the Hammer device trust credential.");
        }
        finally { Marshal.FreeCoTaskMem(pointer); }
    }

    public HammerDeviceCredential? Read(Uri anvilUrl)
    {
        var secret = ReadSecret(Target(anvilUrl));
        if (secret == null) return null;
        var parts = secret.Split('|', 3);
        if (parts == null || parts.Length < 2 || !Guid.TryParse(parts[0], out var id)) return null;
        // A two-part secret is read as id|credential with an empty certificate hash; three parts
        // map back to the order Save writes.
        return parts.Length == 3 ? new HammerDeviceCredential(id, parts[2], parts[1]) : new HammerDeviceCredential(id, parts[1], string.Empty);
    }

    private static string? ReadSecret(string target)
    {
        // A missing target yields null; the buffer CredRead returns must be released with
        // CredFree, which happens in finally.
        if (!CredRead(target, CredentialTypeGeneric, 0, out var pointer)) return null;
        try
        {
            var native = Marshal.PtrToStructure<NativeCredential>(pointer);
            // Blob size is in bytes, so halving gives the char count: a 6-byte blob reads as 3
            // chars.
            return Marshal.PtrToStringUni(native.CredentialBlob, checked((int)native.CredentialBlobSize) / 2);
        }
        finally { CredFree(pointer); }
    }

    private static string Target(Uri url)
    {
        // Lower-casing makes the target ignore letter case in scheme and host; the SHA-256 hex
        // digest gives a 64-char name.
        var identity = url.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
        return "Forge/Hammer/Anvil/" + hash;
    }

    /// <summary>
    /// Each Windows user on the machine gets a separate operator entry under the same Anvil target.
    /// </summary>
    private static string OperatorTarget(Uri url) => Target(url) + "/Operator/" + Environment.UserName.ToLowerInvariant();

    private const uint CredentialTypeGeneric = 1;
    private const uint CredentialPersistLocalMachine = 2;

    /// <summary>
    /// Field order and types follow the Win32 CREDENTIALW layout; strings are marshalled as UTF-16
    /// pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags, Type;
        public string TargetName, Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist, AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias, UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);
    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr buffer);
}
