using System;
using System.Runtime.InteropServices;
using CynoTra.Infrastructure;

namespace CynoTra.Native;

/// <summary>Gives memory back to the system after large, short-lived allocations such as screen captures.</summary>
public static class Win32MemoryHelper
{
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("psapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EmptyWorkingSet(IntPtr process);

    /// <summary>
    /// Trims the working set; aggressive first runs a full collection so freed capture buffers
    /// are really released. Never throws.
    /// </summary>
    public static void TrimWorkingSet(bool aggressive)
    {
        try
        {
            if (aggressive)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            EmptyWorkingSet(GetCurrentProcess());
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Win32MemoryHelper.TrimWorkingSet", ex);
        }
    }
}
