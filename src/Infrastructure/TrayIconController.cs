using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Threading;
using CynoTra.Models;
using CynoTra.Services;
using CynoTra.Views;
using CynoTra.Views.Controllers;
using Forms = System.Windows.Forms;

namespace CynoTra.Infrastructure;

/// <summary>
/// The notification-area icon and its menu. A left click shows the panel; the menu reaches the
/// main window's public actions, the auto-capture switch, the data folder and quit. Texts follow
/// the language; the icon is the default one or a pet icon set through SetCustomIcon.
/// </summary>
public sealed class TrayIconController : IDisposable
{
    private const string AppTitle = "CynoTra";
    /// <summary>NotifyIcon.Text throws beyond 127 characters.</summary>
    private const int MaxTooltipLength = 127;

    private readonly MainWindow _mainWindow;
    private readonly ClipboardCoordinatorService _clipboardCoordinator;
    private readonly IAppSettingsStore _settingsStore;
    private readonly IClipLibraryService _library;
    private readonly Action _exit;
    private readonly Dispatcher _dispatcher;
    private readonly Forms.NotifyIcon _notifyIcon;
    private readonly Forms.ContextMenuStrip _menu;
    private readonly Icon _defaultIcon;
    private readonly List<(Forms.ToolStripMenuItem Item, string Key)> _localizedItems = new();
    private readonly List<(Forms.ToolStripMenuItem Item, WindowDisplayMode Mode)> _modeItems = new();
    private readonly Forms.ToolStripMenuItem _autoCaptureItem;
    private Icon? _customIcon;
    private string? _customTooltipName;

    /// <summary>
    /// Built on the UI thread. exit runs the program's exit sequence (Str_TrayExit).
    /// </summary>
    public TrayIconController(
        MainWindow mainWindow,
        ClipboardCoordinatorService clipboardCoordinator,
        IAppSettingsStore settingsStore,
        IClipLibraryService library,
        Action exit)
    {
        _mainWindow = mainWindow;
        _clipboardCoordinator = clipboardCoordinator;
        _settingsStore = settingsStore;
        _library = library;
        _exit = exit;
        _dispatcher = mainWindow.Dispatcher;

        _menu = new Forms.ContextMenuStrip();
        AddItem(_menu.Items, "Str_TrayShowHide", () => _mainWindow.ToggleShowOrExpand());
        _menu.Items.Add(new Forms.ToolStripSeparator());
        AddItem(_menu.Items, "Str_TraySaveClip", () => _mainWindow.CaptureCurrentClipboardIntoActiveView());
        var screenshotItem = AddItem(_menu.Items, "Str_TrayScreenshot", null);
        screenshotItem.Click += async (_, _) =>
        {
            try
            {
                await _mainWindow.StartScreenshotAsync();
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Tray.Str_TrayScreenshot", ex);
            }
        };
        AddItem(_menu.Items, "Str_TrayUnpinAll", () => _mainWindow.UnpinAllExternalWindows());

        var modeMenu = AddItem(_menu.Items, "Str_TrayDisplayMode", null);
        AddModeItem(modeMenu, "Str_ModeStandard", WindowDisplayMode.Standard);
        AddModeItem(modeMenu, "Str_ModeHorizontal", WindowDisplayMode.CompactHorizontal);
        AddModeItem(modeMenu, "Str_ModeVertical", WindowDisplayMode.CompactVertical);
        // The check mark is read from settings each time, so a mode changed elsewhere shows.
        modeMenu.DropDownOpening += (_, _) =>
        {
            foreach (var (item, mode) in _modeItems)
            {
                item.Checked = _settingsStore.Current.DisplayMode == mode;
            }
        };

        _menu.Items.Add(new Forms.ToolStripSeparator());
        _autoCaptureItem = AddItem(_menu.Items, "Str_TrayAutoCapture",
            () => _clipboardCoordinator.IsAutoCaptureEnabled = !_clipboardCoordinator.IsAutoCaptureEnabled);
        _autoCaptureItem.Checked = _clipboardCoordinator.IsAutoCaptureEnabled;
        AddItem(_menu.Items, "Str_TraySettings", () => _mainWindow.OpenSettingsDialog());
        AddItem(_menu.Items, "Str_TrayOpenDataDir", OpenDataFolder);
        _menu.Items.Add(new Forms.ToolStripSeparator());
        AddItem(_menu.Items, "Str_TrayExit", () => _exit());

        _defaultIcon = LoadDefaultIcon() ?? SystemIcons.Application;
        _notifyIcon = new Forms.NotifyIcon
        {
            Icon = _defaultIcon,
            ContextMenuStrip = _menu
        };
        _notifyIcon.MouseClick += OnNotifyIconMouseClick;
        ApplyTexts();
        _notifyIcon.Visible = true;

        _clipboardCoordinator.AutoCaptureChanged += OnAutoCaptureChanged;
        AppLocalization.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Shows a pet icon with the pet's name in the tooltip; (null, null) restores the default icon
    /// and tooltip. The previous custom icon is disposed, the default one never.
    /// </summary>
    public void SetCustomIcon(Icon? icon, string? tooltipName)
    {
        var previous = _customIcon;
        _customIcon = icon;
        _customTooltipName = tooltipName;
        _notifyIcon.Icon = icon ?? _defaultIcon;
        // Disposed only after the tray holds the new icon.
        if (previous != null && !ReferenceEquals(previous, icon))
        {
            previous.Dispose();
        }

        ApplyTooltip();
    }

    /// <summary>Removes the icon from the notification area.</summary>
    public void Dispose()
    {
        AppLocalization.LanguageChanged -= OnLanguageChanged;
        _clipboardCoordinator.AutoCaptureChanged -= OnAutoCaptureChanged;
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _menu.Dispose();
        _customIcon?.Dispose();
        _customIcon = null;
        _defaultIcon.Dispose();
    }

    private Forms.ToolStripMenuItem AddItem(Forms.ToolStripItemCollection items, string key, Action? onClick)
    {
        var item = new Forms.ToolStripMenuItem();
        if (onClick != null)
        {
            item.Click += (_, _) =>
            {
                // A WinForms callback has no WPF dispatcher handler above it.
                try
                {
                    onClick();
                }
                catch (Exception ex)
                {
                    AppLogger.LogError("Tray." + key, ex);
                }
            };
        }

        items.Add(item);
        _localizedItems.Add((item, key));
        return item;
    }

    private void AddModeItem(Forms.ToolStripMenuItem parent, string key, WindowDisplayMode mode)
    {
        var item = AddItem(parent.DropDownItems, key, () => _mainWindow.SetDisplayMode(mode));
        _modeItems.Add((item, mode));
    }

    private void ApplyTexts()
    {
        foreach (var (item, key) in _localizedItems)
        {
            item.Text = AppLocalization.T(key);
        }

        ApplyTooltip();
    }

    private void ApplyTooltip()
    {
        var text = string.IsNullOrWhiteSpace(_customTooltipName) ? AppTitle : AppTitle + " · " + _customTooltipName;
        _notifyIcon.Text = text.Length > MaxTooltipLength ? text.Substring(0, MaxTooltipLength) : text;
    }

    private void OnNotifyIconMouseClick(object? sender, Forms.MouseEventArgs e)
    {
        // The right button opens the menu by itself.
        if (e.Button == Forms.MouseButtons.Left)
        {
            _mainWindow.ShowAndExpand();
        }
    }

    private void OnAutoCaptureChanged(object? sender, bool enabled)
    {
        // Raised on whatever thread changed the settings; the menu belongs to the UI thread.
        _dispatcher.BeginInvoke(new Action(() => _autoCaptureItem.Checked = enabled));
    }

    private void OnLanguageChanged(object? sender, string language)
    {
        if (_dispatcher.CheckAccess())
        {
            ApplyTexts();
        }
        else
        {
            _dispatcher.BeginInvoke(new Action(ApplyTexts));
        }
    }

    private void OpenDataFolder()
    {
        var dir = Path.GetDirectoryName(_library.DatabasePath);
        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + dir + "\"",
                UseShellExecute = true
            });
        }
    }

    private static Icon? LoadDefaultIcon()
    {
        try
        {
            var info = System.Windows.Application.GetResourceStream(new Uri(AppIconCoordinator.DefaultIconPackUri, UriKind.Absolute));
            if (info == null)
            {
                return null;
            }

            // Icon reads the whole stream, so it can be closed at once.
            using var stream = info.Stream;
            return new Icon(stream, Forms.SystemInformation.SmallIconSize);
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Tray.LoadDefaultIcon", ex);
            return null;
        }
    }
}
