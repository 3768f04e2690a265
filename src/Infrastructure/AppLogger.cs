/*
 * Appends timestamped error entries to a log file in the application base directory, serializing
 * writes with a lock and swallowing any failure.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace CynoTra.Infrastructure;

public static class AppLogger
{
  private static readonly object WriteLock = new();

  public static void LogError(string context, Exception? ex)
  {
    try
    {
      var logPath = Path.Combine(AppContext.BaseDirectory, "502clip-error.log");
      // A null exception yields an entry with only the timestamp and context.
      var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{context}] {ex}{Environment.NewLine}{Environment.NewLine}";
      lock (WriteLock)
      {
        File.AppendAllText(logPath, logMessage);
      }
    }
    catch
    {
      // Ignore logging failures
    }
  }
}
