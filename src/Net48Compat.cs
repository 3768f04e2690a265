using System;
using System.Security.Cryptography;

namespace CynoTra;

/// <summary>
/// The helpers the sources call by their .NET Framework 4.8 era names, each forwarding to the
/// framework's own API.
/// </summary>
public static class Net48Compat
{
    public static double Clamp(double value, double min, double max) => Math.Clamp(value, min, max);

    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);

    /// <summary>
    /// A null source contains nothing.
    /// </summary>
    public static bool Contains(string? source, string value, StringComparison comparison)
        => source != null && source.Contains(value, comparison);

    public static bool EndsWith(string s, char c) => s.EndsWith(c);

    public static byte[] Sha256Hash(byte[] data) => SHA256.HashData(data);

    /// <summary>
    /// Upper case, as content_hash has always been stored; dedupe compares against stored hashes.
    /// </summary>
    public static string ToHexString(byte[] bytes) => Convert.ToHexString(bytes);

    public static long TickCount64 => Environment.TickCount64;

    public static int CurrentProcessId => Environment.ProcessId;

    public static string? CurrentProcessPath => Environment.ProcessPath;
}
