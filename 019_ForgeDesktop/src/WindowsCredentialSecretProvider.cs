/*
 * Stores and reads per-organization AI credentials in Windows Credential Manager as generic
 * credentials through advapi32. A secret reference must start with the organization's own prefix
 * and is then hashed into a target name scoped to that organization. Values are written and read
 * as UTF-16 without a terminator, with the byte length twice the character count.
 */
using Forge.AI.Abstractions;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Forge.Desktop;

public sealed class WindowsCredentialSecretProvider : ISecretProvider
{
    /// <summary>
    /// Win32 credential functions; the type 1 used throughout is CRED_TYPE_GENERIC, and a buffer
    /// returned by CredRead must be released with CredFree.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);
    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);
    [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
    private static extern void CredFree(IntPtr buffer);

    public Task<string> ResolveAsync(Guid organizationId, string secretReference, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ValidateReference(organizationId, secretReference);
        // A missing credential and any other read failure throw the same message, without the
        // Win32 error code.
        if (!CredRead(TargetName(organizationId, secretReference), 1, 0, out IntPtr buffer)) throw new InvalidOperationException("The organization's AI credential is not available in Windows Credential Manager.");
        try
        {
            var credential = Marshal.PtrToStructure<NativeCredential>(buffer);
            // The blob size is in bytes, so halving gives UTF-16 characters: a 24-byte blob yields
            // 12. The checked cast throws OverflowException for sizes above int.MaxValue.
            return Task.FromResult(Marshal.PtrToStringUni(credential.CredentialBlob, checked((int)credential.CredentialBlobSize) / 2) ?? throw new InvalidOperationException("The organization AI credential is empty."));
        }
        finally { CredFree(buffer); }
    }

    public Task StoreAsync(Guid organizationId, string secretReference, string value, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ValidateReference(organizationId, secretReference);
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A credential value is required.", nameof(value));
        // The value is copied into unmanaged UTF-16 memory, which the finally block zeroes before
        // freeing.
        IntPtr blob = Marshal.StringToCoTaskMemUni(value);
        try
        {
            // The size counts two bytes per character with no terminator, matching the read path;
            // Persist 2 is CRED_PERSIST_LOCAL_MACHINE.
            var credential = new NativeCredential {
                Type = 1, TargetName = TargetName(organizationId, secretReference), CredentialBlobSize = checked((uint)(value.Length * 2)), CredentialBlob = blob,
                Persist = 2, UserName = $"organization:{organizationId:N}", Comment = "Vellalio Forge organization AI credential"
            };
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows Credential Manager rejected the organization credential.");
            return Task.CompletedTask;
        }
        finally { Marshal.ZeroFreeCoTaskMemUnicode(blob); }
    }

    public bool Exists(Guid organizationId, string secretReference)
    {
        // A blank reference reports absent without validation, but a non-blank reference for
        // another organization still throws.
        if (string.IsNullOrWhiteSpace(secretReference)) return false;
        ValidateReference(organizationId, secretReference);
        if (!CredRead(TargetName(organizationId, secretReference), 1, 0, out IntPtr buffer)) return false;
        CredFree(buffer);
        return true;
    }

    public void Delete(Guid organizationId, string secretReference)
    {
        if (string.IsNullOrWhiteSpace(secretReference)) return;
        ValidateReference(organizationId, secretReference);
        CredDelete(TargetName(organizationId, secretReference), 1, 0);
    }

    public static string CreateReference(Guid organizationId) => $"secret:organization/{organizationId:N}/ai-provider";
    private static void ValidateReference(Guid organizationId, string secretReference)
    {
        string prefix = $"secret:organization/{organizationId:N}/";
        // Ordinal prefix match on the id in N format (32 hex digits, no dashes), so a reference
        // issued for one organization is refused for another.
        if (!secretReference.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidOperationException("The secret reference does not belong to the requested organization.");
    }
    /// <summary>
    /// The target is the organization id plus the lowercase hex SHA-256 of the reference's UTF-8
    /// bytes, always 64 hex characters, so a reference of any length maps to a fixed-size name.
    /// </summary>
    private static string TargetName(Guid organizationId, string reference) => $"VellalioForge/Organizations/{organizationId:N}/{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(reference))).ToLowerInvariant()}";

    /// <summary>
    /// The sequential layout mirrors the Win32 CREDENTIALW structure; field order and types must
    /// stay as they are, since CredRead results are marshalled into it and CredWrite reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags; public uint Type; public string? TargetName; public string? Comment; public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize; public IntPtr CredentialBlob; public uint Persist; public uint AttributeCount; public IntPtr Attributes; public string? TargetAlias; public string? UserName;
    }
}
