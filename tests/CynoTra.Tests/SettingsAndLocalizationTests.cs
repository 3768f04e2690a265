/*
 * Checks that CoreServices starts with default settings, and that Update normalises and clamps
 * values, raises SettingsChanged with the current object and keeps them after Reopen. It also
 * checks that AppLocalization translates in Chinese and English, falls back on unknown keys and
 * cultures, and raises LanguageChanged only when the language really changes.
 */
using System.Collections.Generic;
using CynoTra.Models;
using CynoTra.Services;
using Xunit;

namespace CynoTra.Tests;

public class SettingsAndLocalizationTests
{
    [Fact]
    public void NewDatabaseHasDefaultsAndUpdatesPersist()
    {
        using var app = new CoreServices();
        Assert.Equal((WindowDisplayMode.Standard, DockEdge.None, "zh-CN"), (app.Settings.Current.DisplayMode, app.Settings.Current.DefaultDockEdge, app.Settings.Current.Language));

        AppSettings? raised = null;
        app.Settings.SettingsChanged += (_, s) => raised = s;
        app.Settings.Update(s =>
        {
            s.DisplayMode = WindowDisplayMode.CompactVertical;
            // The padded, mixed-case tag is expected back after reopening as "en-US": trimmed and
            // case-normalised.
            s.Language = " EN-us ";
            s.WindowOpacity = 0.1;
            s.EdgeStripThickness = 99;
            s.ScreenshotCacheMaxMb = 1;
            s.LastLeft = double.NaN;
        });
        // The event argument must be the very instance exposed as Current, not a copy.
        Assert.Same(app.Settings.Current, raised);

        // Values read after Reopen show what was written, not only the in-memory object.
        app.Reopen();
        var loaded = app.Settings.Current;
        Assert.Equal(WindowDisplayMode.CompactVertical, loaded.DisplayMode);
        Assert.Equal("en-US", loaded.Language);
        // Out-of-range inputs come back clamped: opacity 0.1 to 0.25, strip 99 to 28, cache 1 to
        // 10 MB.
        Assert.Equal((0.25, 28, 10), (loaded.WindowOpacity, loaded.EdgeStripThickness, loaded.ScreenshotCacheMaxMb));
        // A NaN position is stored as no position at all.
        Assert.Null(loaded.LastLeft);
    }

    [Fact]
    public void TranslatesInBothLanguagesAndAnnouncesRealChanges()
    {
        var changes = new List<string>();
        void OnChanged(object? sender, string lang) => changes.Add(lang);
        // Set before subscribing so that this reset is not recorded in changes.
        AppLocalization.SetLanguage("zh-CN");
        AppLocalization.LanguageChanged += OnChanged;
        try
        {
            Assert.Equal("提示", AppLocalization.T(AppLocalization.StrKey.PromptTitle));
            AppLocalization.SetLanguage("en-us");
            // Same language in another case; the final assertion expects only one "en-US" event
            // for both calls.
            AppLocalization.SetLanguage("en-US");
            Assert.Equal("Notice", AppLocalization.T("Str_PromptTitle"));
            Assert.Equal("5m ago", AppLocalization.F("Str_TimeMinAgo", 5));
            Assert.Equal("Str_NoSuchKey", AppLocalization.T("Str_NoSuchKey"));
            // An unsupported culture falls back to Chinese, which counts as a change and is
            // announced.
            AppLocalization.SetLanguage("fr-FR");
            Assert.Equal("5 分钟前", AppLocalization.F("Str_TimeMinAgo", 5));
            Assert.Equal(new[] { "en-US", "zh-CN" }, changes);
        }
        finally
        {
            AppLocalization.LanguageChanged -= OnChanged;
            // The language is static state, so it is restored for other tests.
            AppLocalization.SetLanguage("zh-CN");
        }
    }
}
