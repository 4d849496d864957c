/*
 * Keeps string values by key in three Windows stores: generic Credential Manager entries, a
 * current-user registry key, and one DPAPI-encrypted JSON dictionary file under ProgramData. Set
 * writes to all three, Remove deletes from all three, and Get returns the first store that has the
 * key. Registry and file errors are swallowed, so a store that can't be read just passes the
 * lookup on to the next. The machine-info class reports the OS machine name and an id read from
 * the registry.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using DataLens.Core.Licensing;

namespace DataLens.Platform.Licensing;

/// <summary>
/// Stores the license token in three places: a generic Credential Manager entry,
/// the current user's registry, and a machine-scope DPAPI file under ProgramData.
/// Writes go to all three; a read takes the first that has the value.
/// </summary>
public sealed class WindowsSecretStore : ISecretStore
{
    /// <summary>
    /// Every credential target is this prefix plus a colon and the key. CredGet, CredSet and Remove
    /// build it the same way, so changing it hides entries already written.
    /// </summary>
    private const string Service = "dev.elneria.DataLens.license";

    private const string RegPath = @"Software\Elneria\DataLens";

    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;

    private readonly string _file =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "Elneria", "DataLens", "license.dat");

    /// <summary>
    /// The field order and Unicode charset follow the native CREDENTIAL layout. CredRead returns a
    /// pointer to that layout and PtrToStructure copies it field by field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr cred);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref CREDENTIAL cred, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr cred);

    private static string? CredGet(string key)
    {
        // A failed read, such as a missing entry, returns null, so Get goes on to the registry.
        if (!CredRead(Service + ":" + key, CRED_TYPE_GENERIC, 0, out var p)) return null;
        try
        {
            var c = Marshal.PtrToStructure<CREDENTIAL>(p);
            // CredentialBlobSize counts bytes but the blob holds UTF-16 text. For example, "abc"
            // is stored as 6 bytes, and 6 / 2 reads it back as 3 characters.
            return Marshal.PtrToStringUni(c.CredentialBlob, (int)c.CredentialBlobSize / 2);
        }
        finally { CredFree(p); }
    }

    private static void CredSet(string key, string value)
    {
        var bytes = Encoding.Unicode.GetBytes(value);
        // This unmanaged buffer only has to live while CredWrite runs. The finally block frees it
        // whether or not the write succeeds.
        var blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var c = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = Service + ":" + key,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = "DataLens",
            };
            CredWrite(ref c, 0);
        }
        finally { Marshal.FreeHGlobal(blob); }
    }

    private static string? RegGet(string key)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath);
            // The `as string` cast makes a value of any non-string registry type read as null, the
            // same as a missing one.
            return k?.GetValue(key) as string;
        }
        catch { return null; }
    }

    private static void RegSet(string key, string value)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath);
            k!.SetValue(key, value);
        }
        catch { }
    }

    private static void RegDel(string key)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath, writable: true);
            k?.DeleteValue(key, throwOnMissingValue: false);
        }
        catch { }
    }

    private Dictionary<string, string> ReadFile()
    {
        try
        {
            // A missing file, a failed decryption, or JSON that won't parse all give an empty
            // dictionary instead of an exception.
            if (!File.Exists(_file)) return new();
            var blob = File.ReadAllBytes(_file);
            // With LocalMachine scope, the blob can be decrypted on this machine under any
            // account, but not on another machine.
            var plain = ProtectedData.Unprotect(blob, null, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(plain) ?? new();
        }
        catch { return new(); }
    }

    private void WriteFile(Dictionary<string, string> d)
    {
        try
        {
            // Creates the ProgramData folders on the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var plain = JsonSerializer.SerializeToUtf8Bytes(d);
            File.WriteAllBytes(_file, ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine));
        }
        catch { }
    }

    /// <summary>
    /// Stores are checked in the order credential, registry, file. A value in an earlier store
    /// hides a different value under the same key in a later one.
    /// </summary>
    public string? Get(string key)
        => CredGet(key)
        ?? RegGet(key)
        ?? ReadFile().GetValueOrDefault(key);

    public void Set(string key, string value)
    {
        CredSet(key, value);
        RegSet(key, value);
        // Read-modify-write: the whole dictionary is rewritten, so other keys in the file are
        // kept.
        var d = ReadFile();
        d[key] = value;
        WriteFile(d);
    }

    public void Remove(string key)
    {
        CredDelete(Service + ":" + key, CRED_TYPE_GENERIC, 0);
        RegDel(key);
        var d = ReadFile();
        // The file is rewritten only when the key was actually present.
        if (d.Remove(key)) WriteFile(d);
    }
}

/// <summary>
/// The machine name as reported by the OS, and the machine id from the
/// system's MachineGuid, falling back to the machine name.
/// </summary>
public sealed class WindowsMachineInfo : IMachineInfo
{
    public string MachineName => Environment.MachineName;

    /// <summary>
    /// Read once, when the instance is constructed.
    /// </summary>
    public string MachineId { get; } = ReadMachineId();

    private static string ReadMachineId()
    {
        try
        {
            // Registry64 opens the 64-bit hive, so a 32-bit process reads the same MachineGuid.
            using var k = Microsoft.Win32.RegistryKey
                .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                             Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing or empty value, or any exception, falls back to the machine name.
            if (k?.GetValue("MachineGuid") is string guid && guid.Length > 0)
                return guid;
        }
        catch { }
        return Environment.MachineName;
    }
}
