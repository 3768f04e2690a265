/*
 * Shows every pet from the catalog as a grid of cards and a larger stage for the active pet. The
 * stage includes level, XP, custom name and app-icon controls when the growth service supports
 * that pet. The settings store is the shared state: it holds the active pet id (GripPetId) and the
 * app-icon pet id (AppIconPetId). Each action that changes data writes through a service and then
 * calls RefreshGallery. RefreshGallery reloads custom pets, rebuilds all cards and then refreshes
 * the stage. Changed records for the caller that something was altered while the window was open.
 */
using System;
using System.Windows;
using System.Windows.Media;
using CynoTra.Infrastructure;
using CynoTra.Models;
using CynoTra.Services;
using CynoTra.Views.Controllers;
using CynoTra.Native;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using static CynoTra.Services.AppLocalization;




namespace CynoTra.Views
{
    /// <summary>
    /// 宠物资料 / 养成管理窗口。
    /// </summary>
    public partial class GripPetManagerWindow : Window
    {
        private readonly IGripPetCatalogService _catalog;
        private readonly IAppSettingsStore _settingsStore;
        /// <summary>
        /// Optional. When null, every snapshot is null, the growth-only panels stay collapsed and
        /// renaming is a no-op.
        /// </summary>
        private readonly IGripPetGrowthService _growth;
        /// <summary>
        /// Optional. When null, the app-icon button does nothing, and deleting the icon pet does
        /// not clear the icon.
        /// </summary>
        private readonly AppIconCoordinator _appIconCoordinator;
        /// <summary>
        /// Invoked with the new pet id after each activation, including activations triggered by
        /// import or delete.
        /// </summary>
        private readonly Action<string> _onPetSelected;
        /// <summary>
        /// Reverts the copy-prompt button's success look after 2.2 seconds; each successful copy
        /// restarts it.
        /// </summary>
        private readonly DispatcherTimer _copyBtnResetTimer;
        /// <summary>
        /// Reassigned from the settings store on every RefreshGallery; the stage reads only this
        /// field.
        /// </summary>
        private GripPetDefinition _activePet;
        /// <summary>
        /// Null when there is no growth service; replaced on every stage refresh.
        /// </summary>
        private GripPetGrowthSnapshot _activeSnapshot;
        /// <summary>
        /// Survives gallery rebuilds, so switching pets keeps the chosen preview animation.
        /// </summary>
        private GripPetState _selectedPreviewState = GripPetState.Idle;

        /// <summary>
        /// Frozen fixed brushes. Most serve as fallbacks for the Theme* properties below;
        /// ActiveBorderBrush and DangerFgBrush are also used directly.
        /// </summary>
        private static readonly SolidColorBrush ActiveBorderBrush = Freeze(Color.FromRgb(0xFF, 0x6B, 0x00));
        private static readonly SolidColorBrush ActiveBgBrush = Freeze(Color.FromRgb(0xFF, 0xF7, 0xF0));
        private static readonly SolidColorBrush IdleBorderBrush = Freeze(Color.FromRgb(0xE5, 0xE7, 0xEB));
        private static readonly SolidColorBrush IdleBgBrush = Freeze(Color.FromRgb(0xFA, 0xFB, 0xFC));
        private static readonly SolidColorBrush HoverBgBrush = Freeze(Color.FromRgb(0xF3, 0xF4, 0xF8));
        private static readonly SolidColorBrush MutedFgBrush = Freeze(Color.FromRgb(0x6B, 0x72, 0x80));
        private static readonly SolidColorBrush PrimaryFgBrush = Freeze(Color.FromRgb(0x1D, 0x1D, 0x1F));
        private static readonly SolidColorBrush DangerFgBrush = Freeze(Color.FromRgb(0xDC, 0x26, 0x26));
        private static readonly SolidColorBrush SuccessBgBrush = Freeze(Color.FromRgb(0xEC, 0xFD, 0xF5));
        private static readonly SolidColorBrush SuccessBorderBrush = Freeze(Color.FromRgb(0x34, 0xD3, 0x99));
        private static readonly SolidColorBrush SuccessFgBrush = Freeze(Color.FromRgb(0x04, 0x78, 0x57));
        private static readonly SolidColorBrush DropHighlightBorderBrush = Freeze(Color.FromRgb(0xFF, 0x6B, 0x00));
        private static readonly SolidColorBrush DropHighlightBgBrush = Freeze(Color.FromRgb(0xFF, 0xF9, 0xF4));

        /// <summary>
        /// Returns the application resource named by key only if it exists and is a
        /// SolidColorBrush. Otherwise, or when there is no current Application, it returns the
        /// fixed fallback.
        /// </summary>
        private static SolidColorBrush ResolveThemeBrush(string key, SolidColorBrush fallback)
        {
            return System.Windows.Application.Current?.TryFindResource(key) as SolidColorBrush ?? fallback;
        }

        /// <summary>
        /// Resolved anew on every read, so cards and pills built later pick up the current theme
        /// resources.
        /// </summary>
        private static SolidColorBrush ThemeActiveBgBrush => ResolveThemeBrush("BrandOrangeSoftBrush", ActiveBgBrush);

        private static SolidColorBrush ThemeIdleBorderBrush => ResolveThemeBrush("BorderSubtleBrush", IdleBorderBrush);

        private static SolidColorBrush ThemeIdleBgBrush => ResolveThemeBrush("BgStageBrush", IdleBgBrush);

        private static SolidColorBrush ThemeHoverBgBrush => ResolveThemeBrush("BgSubtleHoverBrush", HoverBgBrush);

        private static SolidColorBrush ThemeMutedFgBrush => ResolveThemeBrush("TextSecondaryBrush", MutedFgBrush);

        private static SolidColorBrush ThemePrimaryFgBrush => ResolveThemeBrush("TextPrimaryBrush", PrimaryFgBrush);

        private static SolidColorBrush ThemeSuccessBgBrush => ResolveThemeBrush("SuccessBgBrush", SuccessBgBrush);

        private static SolidColorBrush ThemeSuccessBorderBrush => ResolveThemeBrush("SuccessBrush", SuccessBorderBrush);

        private static SolidColorBrush ThemeSuccessFgBrush => ResolveThemeBrush("SuccessChipInkBrush", SuccessFgBrush);


        /// <summary>
        /// Set to true by activation, rename, icon change or delete, and never reset. The owner
        /// reads it after the window closes.
        /// </summary>
        public bool Changed { get; private set; }

        public GripPetManagerWindow(
            IGripPetCatalogService catalog,
            IAppSettingsStore settingsStore,
            IGripPetGrowthService growth = null,
            AppIconCoordinator appIconCoordinator = null,
            Action<string> onPetSelected = null)
        {
            // Must run first: the named XAML elements used below and in RefreshGallery exist only
            // after this call.
            InitializeComponent();
            ThemeBridge.ApplyTitleBar(this);
            AppIconCoordinator.ApplyCurrentToWindow(this);
            _catalog = catalog;
            _settingsStore = settingsStore;
            _growth = growth;
            _appIconCoordinator = appIconCoordinator;
            _onPetSelected = onPetSelected;
            // Timer ticks run on the UI dispatcher, so the reset handler may touch the button
            // directly.
            _copyBtnResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.2) };
            _copyBtnResetTimer.Tick += (_, _) => ResetCopyAiPromptButtonVisual();
            // Stops a pending reset so no tick fires against the closed window.
            Closed += (_, _) => _copyBtnResetTimer.Stop();
            // Reference assets are exported only when the catalog is the concrete service type;
            // other implementations skip this step.
            if (_catalog is GripPetCatalogService svc)
            {
                svc.EnsureReferenceAssetsExported();
            }

            // First population of cards and stage; every later refresh goes through the same
            // method.
            RefreshGallery();
        }

        /// <summary>刷新全局宠物画廊网格。</summary>
        private void RefreshGallery()
        {
            // Rereads custom pets on every refresh, so pets added or removed on disk since the
            // last refresh appear here.
            _catalog.ReloadCustomPets();
            var pets = _catalog.GetAllPets();
            // Maps the stored id to a pet; the next line reads Id without a null check.
            _activePet = _catalog.GetActivePet(_settingsStore.Current.GripPetId);
            var activePetId = _activePet.Id;

            GalleryCountText.Text = F("Str_PetMgrCountFmt", pets.Count);

            PetGalleryPanel.Children.Clear();
            foreach (var pet in pets)
            {
                // Ids are compared case-insensitively, matching every other id comparison in this
                // window.
                var isActive = string.Equals(pet.Id, activePetId, StringComparison.OrdinalIgnoreCase);
                PetGalleryPanel.Children.Add(BuildPetCard(pet, isActive));
            }

            // Runs after _activePet is reassigned above, so the stage always describes the pet
            // marked active in the grid.
            RefreshStageInspector();
        }

        /// <summary>刷新上部宠物舞台（大预览及可养成宠物独有专属等级属性）。</summary>
        private void RefreshStageInspector()
        {
            var pet = _activePet;
            if (pet == null)
            {
                return;
            }

            StagePreview.Pet = pet;
            StagePreview.PreviewState = _selectedPreviewState;

            // Fetched fresh on every refresh, so renames and decay applied just before are
            // reflected.
            _activeSnapshot = _growth?.GetSnapshot(pet);
            var isGrowthSupported = _activeSnapshot != null && _activeSnapshot.IsSupported;

            // The snapshot's DisplayName is used only for growth-capable pets; others show the
            // catalog's localized name.
            StageNameText.Text = isGrowthSupported
                ? _activeSnapshot.DisplayName
                : GripPetCatalogService.GetLocalizedName(pet);

            // These three panels are growth-only and collapse together when the pet or service
            // lacks growth.
            StageLevelBadge.Visibility = isGrowthSupported ? Visibility.Visible : Visibility.Collapsed;
            RenamePanel.Visibility = isGrowthSupported ? Visibility.Visible : Visibility.Collapsed;
            GrowthPanel.Visibility = isGrowthSupported ? Visibility.Visible : Visibility.Collapsed;

            if (isGrowthSupported && _activeSnapshot != null)
            {
                StageLevelText.Text = $"Lv.{_activeSnapshot.Level}";
                CustomNameBox.Text = _activeSnapshot.CustomName;

                // At or above MaxLevel the text is just MAX. Otherwise current XP is floored and
                // the target ceiled: 12.7 of 40.2 shows "12 / 41 XP".
                StageXpText.Text = _activeSnapshot.Level >= GripPetGrowthService.MaxLevel
                    ? "MAX"
                    : $"{Math.Floor(_activeSnapshot.CurrentLevelXp):0} / {Math.Ceiling(_activeSnapshot.NextLevelXp):0} XP";

                StageCountsText.Text = F("Str_PetMgrStatsFmt", _activeSnapshot.FeatureUseCount, _activeSnapshot.FeedCount, _activeSnapshot.PetCount);
                // Also sized from XpTrackBorder_SizeChanged, because the track may not be measured
                // yet at this point.
                UpdateXpProgressBarWidth();
                // The app-icon button is restyled only on this branch, that is, only for
                // growth-capable pets.
                UpdateAppIconButtonVisual(pet, _activeSnapshot);
            }

            // With more than one defined state the spec shows the resolution plus the count;
            // otherwise only the resolution label.
            var stateCount = pet.GetDefinedStateCount();
            StageSpecText.Text = stateCount > 1
                ? F("Str_PetMgrSpecMultiFmt", pet.GetResolutionLabel(), stateCount)
                : pet.GetResolutionLabel();

            UpdateStatePillButtons();
        }

        /// <summary>
        /// Sets the fill width from the snapshot's progress ratio. An unsupported or missing
        /// snapshot forces width 0.
        /// </summary>
        private void UpdateXpProgressBarWidth()
        {
            if (_activeSnapshot == null || !_activeSnapshot.IsSupported)
            {
                XpFillBorder.Width = 0;
                return;
            }

            var trackWidth = XpTrackBorder.ActualWidth;
            // Before the first layout pass ActualWidth is 0; the method returns leaving the width
            // unchanged and relies on the SizeChanged handler to retry.
            if (trackWidth <= 0)
            {
                return;
            }

            var ratio = _activeSnapshot.ProgressRatio;
            // Non-zero progress gets at least 6 px so it stays visible: on a 200 px track, ratio
            // 0.01 gives 2, raised to 6, while ratio 0.5 gives 100.
            XpFillBorder.Width = ratio <= 0 ? 0 : Math.Max(6, trackWidth * ratio);
        }

        private void XpTrackBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Recomputes the fill on every track resize, which covers the first layout after an
            // early return above.
            UpdateXpProgressBarWidth();
        }

        /// <summary>
        /// Three looks. If the pet is already the app icon, the button stays enabled with active
        /// brushes, and clicking it clears the icon. If the icon is unlocked, the button is enabled
        /// with default styling. If locked, it is disabled and names IconUnlockLevel.
        /// </summary>
        private void UpdateAppIconButtonVisual(GripPetDefinition pet, GripPetGrowthSnapshot snap)
        {
            var isIconSet = !string.IsNullOrWhiteSpace(_settingsStore.Current.AppIconPetId)
                            && string.Equals(_settingsStore.Current.AppIconPetId, pet.Id, StringComparison.OrdinalIgnoreCase);

            if (isIconSet)
            {
                AppIconActionBtn.IsEnabled = true;
                AppIconActionBtn.Content = T("Str_BtnAppIconActive");
                AppIconActionBtn.Background = ThemeActiveBgBrush;
                AppIconActionBtn.BorderBrush = ActiveBorderBrush;
                AppIconActionBtn.Foreground = ActiveBorderBrush;
                return;
            }

            if (snap.IsAppIconUnlocked)
            {
                AppIconActionBtn.IsEnabled = true;
                AppIconActionBtn.Content = T("Str_PetMenuUseAsAppIcon");
                // ClearValue drops the local brushes set by the active branch, so the button falls
                // back to its style instead of keeping the earlier look.
                AppIconActionBtn.ClearValue(BackgroundProperty);
                AppIconActionBtn.ClearValue(BorderBrushProperty);
                AppIconActionBtn.ClearValue(ForegroundProperty);
            }
            else
            {
                AppIconActionBtn.IsEnabled = false;
                AppIconActionBtn.Content = F("Str_BtnAppIconLockedFmt", GripPetGrowthService.IconUnlockLevel);
                AppIconActionBtn.ClearValue(BackgroundProperty);
                AppIconActionBtn.ClearValue(BorderBrushProperty);
                AppIconActionBtn.ClearValue(ForegroundProperty);
            }
        }

        private void SaveCustomName_Click(object sender, RoutedEventArgs e)
        {
            CommitCustomName();
        }

        private void CustomNameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marked handled so Return does not bubble further after committing.
                e.Handled = true;
                CommitCustomName();
            }
        }

        private void CommitCustomName()
        {
            // Renaming needs an active pet, a growth service and a growth-capable pet; anything
            // else is ignored.
            if (_activePet == null || _growth == null || !GripPetGrowthService.IsGrowthSupported(_activePet))
            {
                return;
            }

            // The trimmed text is passed on as-is, which may be empty; null only if Text is null.
            var name = CustomNameBox.Text?.Trim();
            _growth.SetCustomName(_activePet.Id, name);
            Changed = true;
            // A full refresh is used rather than a stage-only refresh, so the card in the grid
            // shows the new name as well.
            RefreshGallery();
        }

        /// <summary>
        /// Toggles the app icon. If the active pet already is the icon, null is passed to clear it;
        /// otherwise the active pet becomes the icon.
        /// </summary>
        private void AppIconAction_Click(object sender, RoutedEventArgs e)
        {
            if (_activePet == null || _appIconCoordinator == null)
            {
                return;
            }

            var isIconSet = !string.IsNullOrWhiteSpace(_settingsStore.Current.AppIconPetId)
                            && string.Equals(_settingsStore.Current.AppIconPetId, _activePet.Id, StringComparison.OrdinalIgnoreCase);

            var targetPetId = isIconSet ? null : _activePet.Id;
            // The failure reason is discarded; on failure nothing is marked changed and the view
            // stays as it was.
            if (_appIconCoordinator.TrySetAppIconPet(targetPetId, out _))
            {
                Changed = true;
                RefreshGallery();
            }
        }

        /// <summary>
        /// Restyles all nine pills. Only the pill whose state equals _selectedPreviewState gets the
        /// active look.
        /// </summary>
        private void UpdateStatePillButtons()
        {
            ApplyStatePillStyle(StateBtnIdle, _selectedPreviewState == GripPetState.Idle);
            ApplyStatePillStyle(StateBtnReact, _selectedPreviewState == GripPetState.React);
            ApplyStatePillStyle(StateBtnDrag, _selectedPreviewState == GripPetState.Drag);
            ApplyStatePillStyle(StateBtnSleep, _selectedPreviewState == GripPetState.Sleep);
            ApplyStatePillStyle(StateBtnFeed, _selectedPreviewState == GripPetState.Feed);
            ApplyStatePillStyle(StateBtnFull, _selectedPreviewState == GripPetState.Full);
            ApplyStatePillStyle(StateBtnPet, _selectedPreviewState == GripPetState.Pet);
            ApplyStatePillStyle(StateBtnSatisfied, _selectedPreviewState == GripPetState.Satisfied);
            ApplyStatePillStyle(StateBtnHungry, _selectedPreviewState == GripPetState.Hungry);
        }

        /// <summary>
        /// Sets local brushes, weight and thickness, then installs a fresh template on every call.
        /// The template has a Border with corner radius 7 whose Background, BorderBrush and
        /// BorderThickness bind to the button through TemplatedParent. It hosts a centered
        /// ContentPresenter, so the local values set here are what gets drawn.
        /// </summary>
        private static void ApplyStatePillStyle(Button btn, bool active)
        {
            btn.Cursor = Cursors.Hand;
            btn.FontSize = 11.5;
            btn.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            btn.Background = active ? ThemeActiveBgBrush : ThemeIdleBgBrush;
            btn.Foreground = active ? ActiveBorderBrush : ThemeMutedFgBrush;
            btn.BorderBrush = active ? ActiveBorderBrush : ThemeIdleBorderBrush;
            btn.BorderThickness = new Thickness(active ? 1.4 : 1.0);
            btn.Padding = new Thickness(0);

            // 重写全按钮样式模板，强制命中整个圆角矩形背景感应区
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(7));
            border.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            
            template.VisualTree = border;
            btn.Template = template;
        }

        /// <summary>
        /// Builds one fixed 104×106 card. Its grid has a 50 px preview row, a name row and a badge
        /// row. Custom pets also get a delete button overlaid at the top-right of the preview row.
        /// </summary>
        private Border BuildPetCard(GripPetDefinition pet, bool isActive)
        {
            var card = new Border
            {
                Width = 104,
                Height = 106,
                Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(6, 8, 6, 7),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(isActive ? 1.8 : 1),
                BorderBrush = isActive ? ActiveBorderBrush : ThemeIdleBorderBrush,
                Background = isActive ? ThemeActiveBgBrush : ThemeIdleBgBrush,
                Cursor = Cursors.Hand
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Each card animates its own small idle preview, independent of the state selected for
            // the stage.
            var preview = new CynoTra.Views.Controls.GripPetControl
            {
                Pet = pet,
                PetSize = 42,
                IsHorizontalGrip = false,
                AlwaysAnimate = true,
                PreviewState = GripPetState.Idle,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(preview, 0);
            grid.Children.Add(preview);

            // Only custom pets can be deleted; built-in pets never get the button.
            if (!pet.IsBuiltIn)
            {
                var deleteButton = new Button
                {
                    Content = "×",
                    Width = 18,
                    Height = 18,
                    FontSize = 12,
                    Foreground = DangerFgBrush,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Cursor = Cursors.Hand,
                    ToolTip = T("Str_BtnDeletePet")
                };
                deleteButton.Click += (_, e) =>
                {
                    e.Handled = true;
                    // Follow-up work runs only when the catalog reports a successful delete.
                    if (_catalog.DeleteCustomPet(pet.Id))
                    {
                        // The app icon is cleared before any reactivation, so refreshed views
                        // never reference the deleted pet as the icon.
                        if (string.Equals(_settingsStore.Current.AppIconPetId, pet.Id, StringComparison.OrdinalIgnoreCase))
                        {
                            _appIconCoordinator?.TrySetAppIconPet(null, out string _);
                        }

                        // Deleting the active pet switches to "elec-mouse" through ActivatePet,
                        // which persists, notifies and refreshes. Deleting any other pet just
                        // refreshes.
                        if (string.Equals(_settingsStore.Current.GripPetId, pet.Id, StringComparison.OrdinalIgnoreCase))
                        {
                            ActivatePet("elec-mouse");
                        }
                        else
                        {
                            Changed = true;
                            RefreshGallery();
                        }
                    }
                };
                Grid.SetRow(deleteButton, 0);
                grid.Children.Add(deleteButton);
            }

            // 姓名/编号行（可养成宠物时优先显示自定义别名）
            var petSnap = _growth?.GetSnapshot(pet);
            // Each card asks the growth service for its own snapshot, so one gallery refresh calls
            // it once per pet plus once for the stage.
            var petGrowthSupported = petSnap != null && petSnap.IsSupported;
            var isAppIcon = !string.IsNullOrWhiteSpace(_settingsStore.Current.AppIconPetId)
                            && string.Equals(_settingsStore.Current.AppIconPetId, pet.Id, StringComparison.OrdinalIgnoreCase);

            var nameText = new TextBlock
            {
                Text = petGrowthSupported ? petSnap.DisplayName : GripPetCatalogService.GetLocalizedName(pet),
                FontSize = 12,
                FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Medium,
                Foreground = ThemePrimaryFgBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 4, 0, 2)
            };
            Grid.SetRow(nameText, 1);
            grid.Children.Add(nameText);

            // Examples: active growth pet that is also the icon → "<active label> · ★ Lv.3"; other
            // growth pet → "Lv.3". Without growth: active pet → active label; inactive built-in →
            // resolution label; inactive custom → custom label.
            string badge;
            if (petGrowthSupported && petSnap != null)
            {
                var lvText = isAppIcon ? $"★ Lv.{petSnap.Level}" : $"Lv.{petSnap.Level}";
                badge = isActive
                    ? $"{T("Str_PetMgrBadgeActive")} · {lvText}"
                    : lvText;
            }
            else
            {
                badge = isActive
                    ? T("Str_PetMgrBadgeActive")
                    : (pet.IsBuiltIn ? pet.GetResolutionLabel() : T("Str_PetMgrBadgeCustom"));
            }

            var badgeText = new TextBlock
            {
                Text = badge,
                FontSize = 10,
                FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = isActive ? ActiveBorderBrush : ThemeMutedFgBrush,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(badgeText, 2);
            grid.Children.Add(badgeText);

            card.Child = grid;
            // Hover changes only inactive cards; the active card keeps its active background
            // throughout.
            card.MouseEnter += (_, _) => { if (!isActive) { card.Background = ThemeHoverBgBrush; } };
            card.MouseLeave += (_, _) => { if (!isActive) { card.Background = ThemeIdleBgBrush; } };
            // Clicking any card, even the active one, runs a full activation and refresh.
            card.MouseLeftButtonUp += (_, _) => ActivatePet(pet.Id);

            return card;
        }

        /// <summary>
        /// Order matters. The id is saved first because RefreshGallery reads it back from settings.
        /// Decay is applied before the refresh reads the snapshot. The callback fires before the
        /// rebuild, with the id just saved.
        /// </summary>
        private void ActivatePet(string petId)
        {
            _settingsStore.Update(s => s.GripPetId = petId);
            _growth?.ApplyDecayIfNeeded(petId);
            Changed = true;
            _onPetSelected?.Invoke(petId);
            RefreshGallery();
        }

        /// <summary>预览按钮点击切换播放预览状态。</summary>
        private void StatePreview_Click(object sender, RoutedEventArgs e)
        {
            // The pill's Tag holds the state name; a missing or unparseable tag leaves everything
            // unchanged.
            if (sender is Button btn && btn.Tag is string tag && GripPetStateNames.TryParse(tag, out var state))
            {
                _selectedPreviewState = state;
                // Only the stage preview and pills change; no refresh runs, and the saved field
                // keeps the state for later refreshes.
                StagePreview.PreviewState = state;
                UpdateStatePillButtons();
            }
        }

        private void Import502Pet_Click(object sender, RoutedEventArgs e)
        {
            var openDialog = new OpenFileDialog
            {
                Title = T("Str_BtnImportPet"),
                Filter = T("Str_Pet502ImportFilter")
            };
            // ShowDialog returns a nullable bool; only an explicit true, a confirmed pick,
            // triggers an import.
            if (openDialog.ShowDialog(this) == true)
            {
                TryImportPath(openDialog.FileName);
            }
        }

        /// <summary>
        /// Shared by the file dialog and drag-and-drop. A successful import becomes the active pet
        /// at once, and any exception is shown with its message.
        /// </summary>
        private void TryImportPath(string filePath)
        {
            try
            {
                var imported = _catalog.ImportFromFile(filePath);
                ActivatePet(imported.Id);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    F("Str_MsgPetImportFailed", ex.Message),
                    T("Str_ErrorTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        private void OpenPetsDir_Click(object sender, RoutedEventArgs e)
        {
            // Exports reference assets before opening the folder, so they are present when
            // Explorer shows it.
            if (_catalog is GripPetCatalogService svc)
            {
                svc.EnsureReferenceAssetsExported();
            }

            // CreateDirectory does nothing if the folder exists, and guarantees Explorer has a
            // real path to open.
            System.IO.Directory.CreateDirectory(_catalog.PetsDirectory);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{_catalog.PetsDirectory}\"",
                UseShellExecute = true
            });
        }

        private void CopyAiPrompt_Click(object sender, RoutedEventArgs e)
        {
            var text = GripPetCatalogService.BuildAiPromptTemplate();
            var hwnd = new WindowInteropHelper(this).Handle;
            // The native write using this window's handle is tried first; the managed retry loop
            // runs only if it returns false.
            var copied = Win32Clipboard.WriteUnicodeText(hwnd, text) || TryWriteClipboardWithRetry(text);
            if (copied)
            {
                CopyAiPromptBtn.Content = T("Str_BtnCopyPetSkillDone");
                CopyAiPromptBtn.Background = ThemeSuccessBgBrush;
                CopyAiPromptBtn.BorderBrush = ThemeSuccessBorderBrush;
                CopyAiPromptBtn.Foreground = ThemeSuccessFgBrush;
                // Stop then Start restarts the full 2.2 s interval, so repeated successful copies
                // extend the success look.
                _copyBtnResetTimer.Stop();
                _copyBtnResetTimer.Start();
            }
            else
            {
                System.Windows.MessageBox.Show(this,
                    T("Str_PetMgrAiPromptCopyFailed"),
                    T("Str_ErrorTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Makes up to 4 attempts, sleeping 45 ms after each failure. Any exception counts as a
        /// failure, and the worst case blocks the UI thread for about 180 ms before returning
        /// false.
        /// </summary>
        private static bool TryWriteClipboardWithRetry(string text)
        {
            for (var attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    System.Windows.Forms.Clipboard.SetText(text, System.Windows.Forms.TextDataFormat.UnicodeText);
                    return true;
                }
                catch
                {
                    System.Threading.Thread.Sleep(45);
                }
            }

            return false;
        }

        /// <summary>
        /// Stops the timer so the reset runs once per success.
        /// </summary>
        private void ResetCopyAiPromptButtonVisual()
        {
            _copyBtnResetTimer.Stop();
            // A resource reference rather than a fixed string, so the label follows later changes
            // to that resource.
            CopyAiPromptBtn.SetResourceReference(ContentControl.ContentProperty, "Str_BtnCopyPetSkill");
            // Clearing the local brushes returns the button to its styled appearance.
            CopyAiPromptBtn.ClearValue(Control.BackgroundProperty);
            CopyAiPromptBtn.ClearValue(Control.BorderBrushProperty);
            CopyAiPromptBtn.ClearValue(Control.ForegroundProperty);
        }

        /// <summary>
        /// Shows the copy cursor only when the first dropped path ends in .502pet (any letter
        /// case). The Drop handler uses the same test.
        /// </summary>
        private void Window_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            bool hasPet = false;
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] files && files.Length > 0)
                {
                    hasPet = string.Equals(System.IO.Path.GetExtension(files[0]), ".502pet", StringComparison.OrdinalIgnoreCase);
                }
            }

            e.Effects = hasPet ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
            // Marked handled so the effect chosen here is not overridden by default handling.
            e.Handled = true;
        }

        private void Window_DragLeave(object sender, System.Windows.DragEventArgs e)
        {
        }

        /// <summary>
        /// Imports only the first dropped file, and only if it passes the same extension check as
        /// DragOver; any other dropped files are ignored.
        /// </summary>
        private void Window_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                return;
            }

            if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                var firstFile = files[0];
                if (string.Equals(System.IO.Path.GetExtension(firstFile), ".502pet", StringComparison.OrdinalIgnoreCase))
                {
                    TryImportPath(firstFile);
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing does not reset Changed; the owner can still read it afterwards.
            Close();
        }

        /// <summary>
        /// Frozen brushes cannot be modified and can be shared by the static fields and any thread.
        /// </summary>
        private static SolidColorBrush Freeze(System.Windows.Media.Color c)
        {
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }
    }
}
