/*
 * Derives a repeatable machine id from the Windows registry machine GUID, or otherwise from the
 * machine name. The id is computed once, when the type is first used, and reused for the rest of
 * the process.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Azm = A.Azm;

namespace WellaRio.License;

/// <summary>Stable per-machine identifier.</summary>
public static class MachineId
{
    private static readonly string Cached = Compute();

    public static string Current => Cached;

    private static string Compute()
    {
        string seed;
        try
        {
            seed = OperatingSystem.IsWindows()
                ? WindowsMachineGuid() ?? Environment.MachineName
                : Environment.MachineName;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            seed = Environment.MachineName;
        }
        return Format(seed);
    }

    public static string Format(string seed)
    {
        // Because the seed is trimmed and upper-cased, case and spacing do not change the id. The
        // first 8 hash bytes give 16 uppercase hex characters, which are split into four groups of
        // 4.
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Azm.aS.C + seed.Trim().ToUpperInvariant()))[..8]);
        return hex[..4] + Azm.aJ.C + hex[4..8] + Azm.aJ.C + hex[8..12] + Azm.aJ.C + hex[12..16];
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? WindowsMachineGuid()
    {
        // The 64-bit registry view is opened explicitly, so a 32-bit process reads the same value
        // as a 64-bit one.
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                   .OpenSubKey(Azm.aT.C);
        return key?.GetValue(Azm.aU.C) as string;
    }
}
