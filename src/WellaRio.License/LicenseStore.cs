/*
 * Persists two short text values, the activation key and a purchase code, as files in one folder
 * through a shared Read/Write pair. On Windows the bytes are wrapped with DPAPI for the current
 * user; on other systems the UTF-8 bytes are written unchanged. A missing, unreadable or
 * undecryptable file reads back as null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Azm = A.Azm;

namespace WellaRio.License;

/// <summary>
/// Keeps the activation key and purchase code in the given folder.
/// Windows: DPAPI-protected. Other OSes: stored as-is.
/// </summary>
public sealed class LicenseStore
{
    /// <summary>
    /// Unprotect must be given the same entropy as Protect, otherwise decryption throws and Read
    /// returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(Azm.aV.A);

    private readonly string _folder;

    public LicenseStore(string folder) => _folder = folder;

    private string KeyPath => Path.Combine(_folder, Azm.aW.A);

    private string PurchaseCodePath => Path.Combine(_folder, Azm.aX.A);

    public string? LoadKey() => Read(KeyPath);

    public void SaveKey(string key) => Write(KeyPath, key);

    public void DeleteKey() => Delete(KeyPath);

    public string? LoadPurchaseCode() => Read(PurchaseCodePath);

    public void SavePurchaseCode(string code) => Write(PurchaseCodePath, code);

    public void DeletePurchaseCode() => Delete(PurchaseCodePath);

    private static void Delete(string path)
    {
        // A missing file is ignored, so RemoveKey works even when nothing was ever saved.
        if (File.Exists(path)) File.Delete(path);
    }

    private string? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var raw = Unprotect(File.ReadAllBytes(path));
            return Encoding.UTF8.GetString(raw);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            // Another user's file, or tampering — treat as no key. Do NOT throw: a
            // bad license shouldn't stop the app from starting.
            return null;
        }
    }

    private void Write(string path, string key)
    {
        Directory.CreateDirectory(_folder);
        // Writing to a side file and then moving it over the target means that an interrupted
        // write leaves the previous file intact instead of a truncated one.
        var tmp = path + Azm.aY.A;
        File.WriteAllBytes(tmp, Protect(Encoding.UTF8.GetBytes(key)));
        File.Move(tmp, path, overwrite: true);
    }

    private static byte[] Protect(byte[] data) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser)
            : data;

    private static byte[] Unprotect(byte[] data) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser)
            : data;
}
