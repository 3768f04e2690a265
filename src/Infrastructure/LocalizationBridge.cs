/*
 * Copies the current language's strings from AppLocalization into one merged WPF application
 * resource dictionary and swaps it whenever the language changes. Initialize subscribes to the
 * change event, sets the language, then applies it. Later changes are marshalled to the UI thread,
 * and _activeDict tracks which dictionary to replace.
 */
using System;
using System.Windows;
using CynoTra.Services;

namespace CynoTra.Infrastructure;

public static class LocalizationBridge
{
    private static ResourceDictionary? _activeDict;

    public static void Initialize(string? language)
    {
      // Unsubscribing first keeps repeated Initialize calls from registering the handler twice.
      AppLocalization.LanguageChanged -= OnLanguageChanged;
      AppLocalization.LanguageChanged += OnLanguageChanged;
      AppLocalization.SetLanguage(language);
      ApplyToApplicationResources(AppLocalization.CurrentLanguage);
    }

    private static void OnLanguageChanged(object? sender, string lang)
    {
      var app = Application.Current;
      if (app is null) return;

      if (app.Dispatcher.CheckAccess())
      {
          ApplyToApplicationResources(lang);
      }
      else
      {
          app.Dispatcher.Invoke(() => ApplyToApplicationResources(lang));
      }
    }

    private static void ApplyToApplicationResources(string lang)
    {
      var app = Application.Current;
      if (app is null) return;

      var newDict = new ResourceDictionary();
      foreach (var (key, value) in AppLocalization.GetStringsFor(lang))
      {
          newDict[key] = value;
      }

      var merged = app.Resources.MergedDictionaries;
      
      // Find and replace the active localization dictionary, or just add it.
      if (_activeDict is not null)
      {
        // If the tracked dictionary is no longer in the merged list, a new one is appended
        // instead.
        var index = merged.IndexOf(_activeDict);
        if (index >= 0)
        {
          merged[index] = newDict;
          _activeDict = newDict;
          return;
        }
      }

      merged.Add(newDict);
      _activeDict = newDict;
    }
}
