/*
 * Settings dialog that copies the current settings snapshot into its controls, previews language
 * and theme as soon as they are picked, and writes every field back in a single Update call when
 * Save is pressed. The constructor stores the services, records the starting language and theme,
 * and fills the controls while _isLoadingUi is set, so the selection handlers stay quiet during
 * loading. Save checks the text fields, stores the settings, applies language and theme, writes
 * the app group mappings to the library and trims the screenshot cache to its quota. If Save was
 * not reached, OnClosed switches language and theme back. Import, clearing, cache clearing and pet
 * changes take effect at once and set DataWasModified for the caller.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using CynoTra.Infrastructure;
using CynoTra.Models;
using CynoTra.Services;
using CynoTra.Views.Controllers;
using Microsoft.Win32;

namespace CynoTra.Views
{
    public partial class SettingsWindow : Window
    {
        private readonly IClipLibraryService _library;
        private readonly IAppSettingsStore _settingsStore;
        /// <summary>
        /// The last four services are optional. Every method that uses the cache or the pet catalog
        /// checks for null first, then either does nothing or shows zero stats. A null growth
        /// service only changes how pet names are built.
        /// </summary>
        private readonly IScreenshotCacheService? _screenshotCache;
        private readonly IGripPetCatalogService? _gripPetCatalog;
        private readonly IGripPetGrowthService? _gripPetGrowth;
        private readonly AppIconCoordinator? _appIconCoordinator;

        /// <summary>
        /// The grid edits these rows in place through ItemsSource. At Save they are read back to
        /// build the app-to-profile dictionary passed to the library.
        /// </summary>
        private readonly ObservableCollection<AppMappingRow> _appMappings = new ObservableCollection<AppMappingRow>();

        // 记录打开窗口时的界面语言，若用户取消则回退恢复
        private readonly string _originalLanguage;
        // 记录打开窗口时的主题，若用户取消则回退恢复
        private readonly string _originalTheme;

        /// <summary>标记是否在加载 UI 过程中，避免语言切换事件重复触发</summary>
        private bool _isLoadingUi;
        /// <summary>标记用户是否已点击保存。</summary>
        private bool _saved;

        /// <summary>用户保存后若对历史库做过导入替换/合并/清空等操作，为 true</summary>
        public bool DataWasModified { get; private set; }

        public SettingsWindow(
            IClipLibraryService library,
            IAppSettingsStore settingsStore,
            IScreenshotCacheService? screenshotCache = null,
            IGripPetCatalogService? gripPetCatalog = null,
            IGripPetGrowthService? gripPetGrowth = null,
            AppIconCoordinator? appIconCoordinator = null)
        {
            InitializeComponent();

            _library = library;
            _settingsStore = settingsStore;
            _screenshotCache = screenshotCache;
            _gripPetCatalog = gripPetCatalog;
            _gripPetGrowth = gripPetGrowth;
            _appIconCoordinator = appIconCoordinator;

            // Both values are normalized so that OnClosed restores a canonical code. This holds
            // even if the stored value was written in a different form.
            _originalLanguage = AppLocalization.NormalizeLanguage(settingsStore.Current.Language);
            _originalTheme = AppThemeService.NormalizeTheme(settingsStore.Current.Theme);

            ThemeBridge.ApplyTitleBar(this);
            AppIconCoordinator.ApplyCurrentToWindow(this);
            // This must run after InitializeComponent, because it reads and writes the named
            // controls that XAML creates.
            LoadUiFromSettings();
            LoadAboutInfo();
            // OnClosed checks _saved. Any way of closing without Save, including the title bar
            // button, reverts the previewed language and theme.
            Closed += OnClosed;
        }

        private void LoadAboutInfo()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var versionText = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
            AboutVersionBadge.Text = "v" + versionText;
            AboutVersionValue.Text = versionText;
            // Only the architecture part comes from the running process, for example X64. The rest
            // of the text is fixed.
            AboutRuntimeValue.Text = $".NET Framework 4.8 · Windows {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}";
        }

        #region 初始化加载

        private void LoadUiFromSettings()
        {
            // The flag is cleared in finally. An exception while loading cannot leave the
            // selection handlers muted for the rest of the window's life.
            _isLoadingUi = true;
            try
            {
                var s = _settingsStore.Current;

                AutoPasteCheckBox.IsChecked = s.AutoPasteOnClick;
                AutoCaptureCheckBox.IsChecked = s.AutoCaptureClipboard;
                // 语言下拉：用 Tag 匹配语言码，而不是依赖 Content 文本
                SelectComboByTag(LanguageComboBox, AppLocalization.NormalizeLanguage(s.Language));
                SelectComboByTag(ThemeComboBox, AppThemeService.NormalizeTheme(s.Theme));
                SelectComboByTag(DisplayModeComboBox, s.DisplayMode.ToString());
                SelectComboByTag(DockEdgeComboBox, s.DefaultDockEdge.ToString());
                AutoFollowCheckBox.IsChecked = s.AutoFollowForegroundApp;
                ShowTopmostBorderCheckBox.IsChecked = s.ShowTopmostBorder;
                UnpinOnExitCheckBox.IsChecked = s.UnpinWindowsOnExit;
                CollapseDelayBox.Text = s.CollapseDelayMs.ToString();
                // 透明效果：初始化滑块。
                OpacitySlider.Value = Math.Clamp(s.WindowOpacity, 0.25, 1.0);
                OpacityValueText.Text = $"{(int)Math.Round(OpacitySlider.Value * 100)}%";
                // The handler only updates the percentage label. The slider value is read once at
                // Save.
                OpacitySlider.ValueChanged += (_, __) =>
                {
                    OpacityValueText.Text = $"{(int)Math.Round(OpacitySlider.Value * 100)}%";
                };

                // This reads the live startup registration from StartupService, not the stored
                // RunAtStartup value. The checkbox therefore shows the real current state.
                StartupCheckBox.IsChecked = StartupService.IsStartupEnabled();

                // The hotkey combos match on the decimal text of the stored uint values. A
                // combination with no matching Tag falls back to the first item.
                SelectComboByTag(HotkeyModComboBox, s.ScreenshotHotkeyModifiers.ToString());
                SelectComboByTag(HotkeyKeyComboBox, s.ScreenshotHotkeyVirtualKey.ToString());

                // 应用分组映射
                _appMappings.Clear();
                foreach (var app in _library.GetAllApps())
                {
                    // The global bucket is never shown as a row. Because of that, it never appears
                    // in the mapping dictionary built at Save.
                    if (string.Equals(app.AppKey, "__global__", StringComparison.OrdinalIgnoreCase))
                        continue;

                    _appMappings.Add(new AppMappingRow
                    {
                        AppKey = app.AppKey,
                        DisplayName = app.DisplayName,
                        ProfileKey = s.ResolveProfileKey(app.AppKey)
                    });
                }
                AppMappingGrid.ItemsSource = _appMappings;

                IgnoredProcessesBox.Text = string.Join(Environment.NewLine, s.IgnoredProcesses);

                MaxPerAppBox.Text = s.MaxHistoryPerApp.ToString();
                MaxGlobalBox.Text = s.MaxGlobalHistory.ToString();
                MaxItemMbBox.Text = s.MaxItemSizeMb.ToString();

                // "用户文件"：缓冲目录（清空/容量上限）+ 握柄宠物
                EnableShotCacheCheckBox.IsChecked = s.EnableScreenshotCache;
                ShotCacheMaxMbBox.Text = s.ScreenshotCacheMaxMb.ToString();

                RefreshDbStats();
                RefreshShotCacheStats();

                // The pet list is rebuilt from the stored pet id. RefreshGripPetList keeps
                // _isLoadingUi set while it rebuilds.
                RefreshGripPetList(s.GripPetId);

                RefreshLocalizedHeaders();
            }
            finally
            {
                _isLoadingUi = false;
            }
        }

        /// <summary>
        /// 切换语言下拉：用户选择"中文"/"English"后立即生效（无需点保存，
        /// 即时刷新整个 UI）。保存时再把这个语言字符串真正写进 AppSettings。
        /// </summary>
        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic selection during loading must not re-apply the language or rebuild the
            // lists.
            if (_isLoadingUi) return;

            // Tag 存的是语言码，写进 AppSettings 时直接用这个值
            var tag = (LanguageComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
            if (!string.IsNullOrWhiteSpace(tag))
            {
                // The language is applied at once as a preview, then the texts built from
                // localized format strings are rebuilt. The pet list keeps the pet currently
                // picked in the combo and falls back to the stored id only when nothing is
                // selected.
                AppLocalization.SetLanguage(tag);
                RefreshDbStats();
                RefreshGripPetList((GripPetComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? _settingsStore.Current.GripPetId);
                RefreshLocalizedHeaders();
            }
        }

        private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The theme is previewed at once. It is only persisted at Save, and OnClosed reverts
            // it otherwise.
            if (_isLoadingUi) return;

            var tag = (ThemeComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
            if (!string.IsNullOrWhiteSpace(tag))
            {
                AppThemeService.SetTheme(tag);
            }
        }

        /// <summary>
        /// These column headers are set from code, so each language switch must call this again.
        /// </summary>
        private void RefreshLocalizedHeaders()
        {
            ColAppHeader.Header = AppLocalization.T("Str_ColApp");
            ColProcHeader.Header = AppLocalization.T("Str_ColProcess");
            ColGroupHeader.Header = AppLocalization.T("Str_ColGroup");
        }

        private void RefreshDbStats()
        {
            DbPathText.Text = _library.DatabasePath;

            // Count and size go straight into the format string. Only the byte total is turned
            // into readable text first.
            var (count, size, bytes) = _library.GetStats();
            DbStatsText.Text = AppLocalization.F("Str_DbStatsFormat", count, size, ClipContentHelper.FormatBytes(bytes));
        }

        /// <summary>按 ComboBoxItem.Tag 值选中对应项；匹配不到则选第一项</summary>
        private static void SelectComboByTag(ComboBox combo, string tag)
        {
            // Each item is cast to ComboBoxItem, so the combos passed here must hold only
            // ComboBoxItem entries. The match ignores case, so "dark" selects an item tagged
            // "Dark".
            foreach (ComboBoxItem item in combo.Items)
            {
                if (string.Equals(item.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            // With no match the first item is chosen. An empty combo is left without a selection.
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        #endregion

        #region 保存与取消

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // 提前先在外面把要写的开机自启状态固定下来。
            bool runStartup = StartupCheckBox.IsChecked == true;
            // The startup registration is written before the settings update, and the same value
            // is stored as RunAtStartup inside the lambda.
            StartupService.SetStartupEnabled(runStartup);

            string selectedLang = AppLocalization.NormalizeLanguage(
                (LanguageComboBox.SelectedItem as ComboBoxItem)?.Tag as string);
            string selectedTheme = AppThemeService.NormalizeTheme(
                (ThemeComboBox.SelectedItem as ComboBoxItem)?.Tag as string);

            // All fields are written inside one Update call. A field whose control holds invalid
            // input keeps its previous stored value instead of failing the save.
            _settingsStore.Update(s =>
            {
                s.Language = selectedLang;
                s.Theme = selectedTheme;
                // TryParse fails on a null or unknown tag. In that case the display mode is left
                // unchanged.
                if (Enum.TryParse<WindowDisplayMode>(
                    (DisplayModeComboBox.SelectedItem as ComboBoxItem)?.Tag as string, out var dm))
                    s.DisplayMode = dm;
                if (Enum.TryParse<DockEdge>(
                    (DockEdgeComboBox.SelectedItem as ComboBoxItem)?.Tag as string, out var de))
                {
                    s.DefaultDockEdge = de;
                    // Choosing no dock edge also turns off auto-hide, since there is no edge left
                    // to hide against.
                    if (de == DockEdge.None)
                        s.AutoHideWhenDocked = false;
                }

                s.AutoPasteOnClick = AutoPasteCheckBox.IsChecked == true;
                s.AutoCaptureClipboard = AutoCaptureCheckBox.IsChecked == true;
                s.AutoFollowForegroundApp = AutoFollowCheckBox.IsChecked == true;
                s.ShowTopmostBorder = ShowTopmostBorderCheckBox.IsChecked == true;
                s.UnpinWindowsOnExit = UnpinOnExitCheckBox.IsChecked == true;
                // Only 80–5000 ms is accepted. Input such as "50" or "abc" leaves the old delay in
                // place.
                if (int.TryParse(CollapseDelayBox.Text.Trim(), out var collapseDelay) && collapseDelay >= 80 && collapseDelay <= 5000)
                    s.CollapseDelayMs = collapseDelay;

                // 透明效果落库，再 clamp 一次防止超出范围的值。
                s.WindowOpacity = Math.Clamp(OpacitySlider.Value, 0.25, 1.0);

                // "用户文件"：握柄宠物
                var gripPetTag = (GripPetComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
                // A missing or blank pet tag keeps the stored pet id.
                if (!string.IsNullOrWhiteSpace(gripPetTag))
                    s.GripPetId = gripPetTag!;

                s.RunAtStartup = runStartup;

                // The hotkey Tags hold decimal numbers. A tag that does not parse as uint keeps
                // the old modifier or key.
                if (uint.TryParse((HotkeyModComboBox.SelectedItem as ComboBoxItem)?.Tag as string, out var mods))
                    s.ScreenshotHotkeyModifiers = mods;
                if (uint.TryParse((HotkeyKeyComboBox.SelectedItem as ComboBoxItem)?.Tag as string, out var key))
                    s.ScreenshotHotkeyVirtualKey = key;

                // These limits are minimums only: at least 10 per app, at least 50 globally, and 0
                // or more MB per item. Smaller or non-numeric input is ignored, and no upper bound
                // is applied.
                if (int.TryParse(MaxPerAppBox.Text.Trim(), out var mpa) && mpa >= 10)
                    s.MaxHistoryPerApp = mpa;
                if (int.TryParse(MaxGlobalBox.Text.Trim(), out var mg) && mg >= 50)
                    s.MaxGlobalHistory = mg;
                if (int.TryParse(MaxItemMbBox.Text.Trim(), out var itemMb) && itemMb >= 0)
                    s.MaxItemSizeMb = itemMb;

                // "用户文件"：缓冲目录。容量最低 10 MB
                s.EnableScreenshotCache = EnableShotCacheCheckBox.IsChecked == true;
                // Values below 10 are ignored and values above 2048 are lowered to 2048, so "5000"
                // is stored as 2048.
                if (int.TryParse(ShotCacheMaxMbBox.Text.Trim(), out var scacheMb) && scacheMb >= 10)
                    s.ScreenshotCacheMaxMb = Math.Clamp(scacheMb, 10, 2048);

                // Lines split on CR or LF, are trimmed, and blank lines are dropped. Duplicates
                // are removed ignoring case, keeping the first spelling, so "a.exe", "A.EXE", "
                // b.exe" becomes ["a.exe", "b.exe"].
                s.IgnoredProcesses = IgnoredProcessesBox.Text
                    .Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Trim())
                    .Where(p => p.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            });

            // 在 settings 已经落盘之后再切 UI 语言和主题。
            AppLocalization.SetLanguage(selectedLang);
            AppThemeService.SetTheme(selectedTheme);

            // 应用分组 > 持久化到数据库
            var mappingUpdates = _appMappings.ToDictionary(
                r => r.AppKey,
                r => string.IsNullOrWhiteSpace(r.ProfileKey) ? r.AppKey : r.ProfileKey.Trim().ToLowerInvariant(),
                StringComparer.OrdinalIgnoreCase);
            _library.ApplyAppGroupMappings(mappingUpdates);

            // 保存过后立即检查并清理超出容量上限的截图缓存（cacheMaxMb 刚被 Update 落盘）。
            _screenshotCache?.EnforceQuota(_settingsStore.Current.ScreenshotCacheMaxMb);

            // This tells OnClosed to keep the language and theme just applied instead of reverting
            // them.
            _saved = true;
            // 保存设置总会走到这里，即便实际没改任何值——宁可多刷新一次也不漏刷新。
            DataWasModified = true;
            // Setting DialogResult on a dialog opened with ShowDialog reports success to the
            // caller, which can then read DataWasModified.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // No settings were written. OnClosed restores the language and theme captured in the
            // constructor.
            DialogResult = false;
            Close();
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // 取消关闭时将窗口显示恢复到设置窗口打开前的语言/主题，保证"取消"操作彻底无副作用
            if (!_saved)
            {
                AppLocalization.SetLanguage(_originalLanguage);
                AppThemeService.SetTheme(_originalTheme);
            }
        }

        #endregion

        #region 关于 & 数据

        /// <summary>在系统默认浏览器中打开项目仓库</summary>
        private void RepoHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute hands the URI to the system's default handler. Any failure is
                // swallowed and the window keeps running.
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch
            {
                // 浏览器打开失败时静默处理
            }
            // The event is marked handled whether or not the launch succeeded, so the Hyperlink
            // does not try to navigate by itself.
            e.Handled = true;
        }

        private void OpenDbFolder_Click(object sender, RoutedEventArgs e)
        {
            // 当前 DB 文件选中（explorer.exe /select），更贴近"打开数据库所在文件夹"的语义
            var dir = Path.GetDirectoryName(_library.DatabasePath);
            // Explorer is only started when the database's folder exists on disk.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + _library.DatabasePath + "\"",
                    UseShellExecute = true
                });
            }
        }

        private void ExportBackup_Click(object sender, RoutedEventArgs e)
        {
            var sfd = new SaveFileDialog
            {
                Title = AppLocalization.T("Str_BtnExport"),
                Filter = "502Clip (*.db)|*.db",
                FileName = $"502clip-backup-{DateTime.Now:yyyyMMdd-HHmm}.db"
            };
            if (sfd.ShowDialog(this) == true)
            {
                try
                {
                    // Export does not set DataWasModified, because it only reads the library.
                    _library.ExportSingleFileBackup(sfd.FileName);
                    MessageBox.Show(this,
                        AppLocalization.F("Str_MsgExportSuccess", sfd.FileName),
                        AppLocalization.T("Str_PromptTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,
                        AppLocalization.F("Str_MsgExportFailed", ex.Message),
                        AppLocalization.T("Str_ErrorTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void MergeImportBackup_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog
            {
                Title = AppLocalization.T(AppLocalization.StrKey.BtnMergeImport),
                Filter = "502Clip (*.db)|*.db"
            };
            if (ofd.ShowDialog(this) == true)
            {
                try
                {
                    // The second argument is true in this merge handler and false in the replace
                    // handler. The returned count is shown to the user.
                    var count = _library.ImportBackup(ofd.FileName, true);
                    // This is set only after the import returns without throwing. A failed import
                    // shows the error and leaves the flag as it was.
                    DataWasModified = true;
                    RefreshDbStats();
                    MessageBox.Show(this,
                        AppLocalization.F("Str_MsgMergeSuccess", count),
                        AppLocalization.T("Str_PromptTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,
                        AppLocalization.F("Str_MsgImportFailed", ex.Message),
                        AppLocalization.T("Str_ErrorTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ReplaceImportBackup_Click(object sender, RoutedEventArgs e)
        {
            // Replacing requires a Yes before the file picker even opens. No or closing the prompt
            // does nothing.
            if (MessageBox.Show(this,
                    AppLocalization.T("Str_MsgReplaceConfirm"),
                    AppLocalization.T(AppLocalization.StrKey.PromptTitle),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            var ofd = new OpenFileDialog
            {
                Title = AppLocalization.T(AppLocalization.StrKey.BtnReplaceImport),
                Filter = "502Clip (*.db)|*.db"
            };
            if (ofd.ShowDialog(this) == true)
            {
                try
                {
                    var count = _library.ImportBackup(ofd.FileName, false);
                    DataWasModified = true;
                    RefreshDbStats();
                    MessageBox.Show(this,
                        AppLocalization.F("Str_MsgReplaceSuccess", count),
                        AppLocalization.T("Str_PromptTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,
                        AppLocalization.F("Str_MsgImportFailed", ex.Message),
                        AppLocalization.T("Str_ErrorTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ClearHistory_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this,
                    AppLocalization.T(AppLocalization.StrKey.MsgClearConfirm),
                    AppLocalization.T(AppLocalization.StrKey.PromptTitle),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Pinned items are left alone by this call. Its return value is the number reported to
            // the user.
            int cleared = _library.ClearUnpinnedHistory();
            DataWasModified = true;
            RefreshDbStats();

            MessageBox.Show(this,
                AppLocalization.F("Str_MsgClearSuccess", cleared),
                AppLocalization.T("Str_PromptTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #endregion

        #region 缓冲管理

        private void RefreshShotCacheStats()
        {
            // Without a cache service the stats line shows zero bytes and zero entries instead of
            // staying blank.
            if (_screenshotCache == null)
            {
                ShotCacheStatsText.Text = AppLocalization.F("Str_ShotCacheStatsFmt", "0 B", 0);
                return;
            }
            var stats = _screenshotCache.GetStats();
            ShotCacheStatsText.Text = AppLocalization.F("Str_ShotCacheStatsFmt",
                ClipContentHelper.FormatBytes(stats.TotalBytes), stats.EntryCount);
        }

        private void OpenShotCacheDir_Click(object sender, RoutedEventArgs e)
        {
            if (_screenshotCache == null) return;
            // 进目录前先确认目录存在，避免首次使用前打开找不到资源管理器。
            Directory.CreateDirectory(_screenshotCache.CacheDirectory);
            // The directory path is quoted so Explorer receives it as a single argument even when
            // it contains spaces.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{_screenshotCache.CacheDirectory}\"",
                UseShellExecute = true
            });
        }

        private void ClearShotCache_Click(object sender, RoutedEventArgs e)
        {
            // Clearing asks for confirmation first and is skipped entirely when no cache service
            // exists.
            if (_screenshotCache == null) return;
            if (MessageBox.Show(this,
                    AppLocalization.T("Str_ShotCacheClearConfirm"),
                    AppLocalization.T("Str_BtnClearShotCache"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            _screenshotCache.ClearAll();
            DataWasModified = true; // 主窗口需要重刷卡片里已释放的缩略图
            RefreshShotCacheStats();
        }

        #endregion

        #region 握柄宠物

        /// <summary>
        /// 用最新的目录重建设置窗口下拉框。先 ReloadCustomPets 一次（补齐用户刚 install /
        /// delete 过的 .502pet 包），再按传入的 selectedPetId 重选到当前生效值。
        /// </summary>
        private void RefreshGripPetList(string? selectedPetId)
        {
            // Without a catalog the combo keeps its XAML content and the preview is never set.
            if (_gripPetCatalog is null) return;
            // The custom pets are reloaded before listing, so packages installed or removed
            // elsewhere appear or disappear here.
            _gripPetCatalog.ReloadCustomPets();
            var all = _gripPetCatalog.GetAllPets();

            // 临时把 _isLoadingUi 设为 true,让下面批量赋值/选中时不触发 SelectionChanged 链。
            bool wasLoadingUi = _isLoadingUi;
            _isLoadingUi = true;
            try
            {
                GripPetComboBox.Items.Clear();
                foreach (var p in all)
                {
                    // With a growth service the name comes from it. Otherwise the catalog's
                    // localized name is used.
                    var name = _gripPetGrowth is not null
                        ? _gripPetGrowth.GetDisplayName(p)
                        : GripPetCatalogService.GetLocalizedName(p);
                    string suffix = string.Empty;
                    // A level suffix such as " · Lv.3" is added only when a growth service exists
                    // and the pet supports growth.
                    if (_gripPetGrowth is not null && GripPetGrowthService.IsGrowthSupported(p))
                    {
                        var growth = _gripPetGrowth.GetSnapshot(p);
                        suffix = $" · Lv.{growth.Level}";
                    }
                    // Pets that are not built in get an extra package-extension suffix, so users
                    // can tell installed pets apart.
                    var label = p.IsBuiltIn ? name + suffix : name + suffix + " (.502pet)";
                    GripPetComboBox.Items.Add(new ComboBoxItem { Content = label, Tag = p.Id });
                }
                // A null id falls back to the classic dots pet. An id no longer in the list falls
                // back to the first item.
                SelectComboByTag(GripPetComboBox, selectedPetId ?? GripPetDefinition.ClassicDotsId);
                // The preview is synced here directly, because the SelectionChanged handler is
                // muted while the flag is set.
                SyncGripPetPreview();
            }
            finally
            {
                _isLoadingUi = wasLoadingUi;
            }
        }

        /// <summary>
        /// 把用户在下拉框中选中的 Id 同步到右边的预览按钮。
        /// </summary>
        private void SyncGripPetPreview()
        {
            if (_gripPetCatalog is null) return;
            var tag = (GripPetComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
            // The tag can be null when nothing is selected. The catalog's GetActivePet decides
            // which pet that resolves to.
            GripPetPreview.Pet = _gripPetCatalog.GetActivePet(tag);
        }

        private void GripPetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingUi) return;
            SyncGripPetPreview();
        }

        /// <summary>
        /// 打开"握柄宠物管理"窗口。若用户做了变更（安装/卸载），返回后重刷下拉框，
        /// 并根据设置里已持久化的 GripPetId 恢复当前选中项。
        /// </summary>
        private void ManagePets_Click(object sender, RoutedEventArgs e)
        {
            if (_gripPetCatalog is null) return;
            // Setting Owner keeps the manager window modal over this settings window. The same
            // optional services are passed on to it.
            var win = new GripPetManagerWindow(_gripPetCatalog, _settingsStore, _gripPetGrowth, _appIconCoordinator) { Owner = this };
            win.ShowDialog();
            // After changes the list is rebuilt from the persisted pet id. Any unsaved choice made
            // in this window's combo is replaced.
            if (win.Changed)
            {
                DataWasModified = true;
                RefreshGripPetList(_settingsStore.Current.GripPetId);
            }
        }

        #endregion

        /// <summary>
        /// One grid row per app. AppKey identifies the app, DisplayName is shown, and ProfileKey is
        /// the editable group name read back at Save; all three default to empty.
        /// </summary>
        public sealed class AppMappingRow
        {
            public string AppKey { get; set; } = string.Empty;

            public string DisplayName { get; set; } = string.Empty;

            public string ProfileKey { get; set; } = string.Empty;
        }
    }
}
