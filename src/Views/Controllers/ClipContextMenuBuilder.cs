/*
 * Builds WPF context menus in code for three places: the app and scope selector, a single clip's
 * actions, and the grip pet. The builders never act themselves; each click forwards a value to a
 * caller-supplied callback. Each menu also reports Opened and Closed through a bool callback, so
 * the caller can track whether a menu is showing. Headers come from localization keys, and a
 * "Checked" key variant marks the entry that matches the current view-model state. The selector
 * and pet builders refresh their source data before reading it, so each menu reflects state at the
 * moment it is built.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CynoTra.Models;
using CynoTra.Services;
using CynoTra.ViewModels;

namespace CynoTra.Views.Controllers;

/// <summary>
/// Holds no state; each call returns a new ContextMenu, so menus are built on demand and never
/// reused.
/// </summary>
public static class ClipContextMenuBuilder
{
    /// <summary>
    /// Items come in this order: auto-follow, the scope modes, a separator, then one entry per
    /// known app. Only the header text marks the current choice, and no item is IsCheckable, so
    /// clicking the entry that is already active still invokes its callback.
    /// </summary>
    public static ContextMenu BuildAppSelectorMenu(
        MainViewModel viewModel,
        Action onEnableAutoFollow,
        Action<ViewScopeMode> onSelectScope,
        Action<AppProfile> onSelectSpecificApp,
        Action<bool> onOpenStateChanged)
    {
        // Runs before KnownApps is read below, so the app list is current at build time.
        viewModel.RefreshApps();

        var menu = new ContextMenu();
        // The same callback gets true on Opened and false on Closed; every builder here wires it
        // the same way.
        menu.Opened += (_, _) => onOpenStateChanged(true);
        menu.Closed += (_, _) => onOpenStateChanged(false);

        // Only the header changes with the state; the click always asks to enable auto-follow.
        var autoItem = new MenuItem
        {
            Header = viewModel.IsAutoFollowEnabled
                ? AppLocalization.T("Str_MenuAutoFollowChecked")
                : AppLocalization.T("Str_MenuAutoFollow")
        };
        autoItem.Click += (_, _) => onEnableAutoFollow();
        menu.Items.Add(autoItem);

        var globalItem = new MenuItem
        {
            Header = viewModel.ScopeMode == ViewScopeMode.GlobalSnippets
                ? AppLocalization.T("Str_MenuGlobalChecked")
                : AppLocalization.T("Str_GlobalScope")
        };
        globalItem.Click += (_, _) => onSelectScope(ViewScopeMode.GlobalSnippets);
        menu.Items.Add(globalItem);

        var allItem = new MenuItem
        {
            Header = viewModel.ScopeMode == ViewScopeMode.AllHistory
                ? AppLocalization.T("Str_MenuAllChecked")
                : AppLocalization.T("Str_AllRecords")
        };
        allItem.Click += (_, _) => onSelectScope(ViewScopeMode.AllHistory);
        menu.Items.Add(allItem);

        // Only the Standard panel lists screenshots; the strips show clips alone.
        if (viewModel.DisplayMode == WindowDisplayMode.Standard)
        {
            var capturesItem = new MenuItem
            {
                Header = viewModel.ScopeMode == ViewScopeMode.ScreenshotHistory
                    ? AppLocalization.T("Str_MenuScreenshotsChecked")
                    : AppLocalization.T("Str_TabScreenshots")
            };
            capturesItem.Click += (_, _) => onSelectScope(ViewScopeMode.ScreenshotHistory);
            menu.Items.Add(capturesItem);
        }

        menu.Items.Add(new Separator());

        // Each entry's click handler captures its own profile, so clicking an entry passes that
        // entry's app.
        foreach (var app in viewModel.KnownApps)
        {
            var capturedApp = app;
            // The profile key is appended only when it differs from the app key, ignoring case.
            // For example, AppKey "a" with ProfileKey "A" shows just the display name, while
            // ProfileKey "a2" shows "Name · a2".
            var header = string.Equals(capturedApp.ProfileKey, capturedApp.AppKey, StringComparison.OrdinalIgnoreCase)
                ? capturedApp.DisplayName
                : $"{capturedApp.DisplayName} · {capturedApp.ProfileKey}";

            var appItem = new MenuItem { Header = header };
            appItem.Click += (_, _) => onSelectSpecificApp(capturedApp);
            menu.Items.Add(appItem);
        }

        // Opens below its placement target rather than at the mouse point.
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        return menu;
    }

    /// <summary>
    /// Every handler captures vm, so the menu acts on one clip only. Separators split it into four
    /// groups: copy, reorder, edit and pin, then delete.
    /// </summary>
    public static ContextMenu BuildClipItemMenu(
        ClipItemViewModel vm,
        Action<ClipItemViewModel, bool> onCopy,
        Action<ClipItemViewModel> onReplaceWithClipboard,
        Action<ClipItemViewModel> onMoveToTop,
        Action<ClipItemViewModel> onMoveToBottom,
        Action<ClipItemViewModel> onEdit,
        Action<ClipItemViewModel, PinScope> onToggleGlobal,
        Action<ClipItemViewModel> onDelete,
        Action<bool> onOpenStateChanged)
    {
        var menu = new ContextMenu();
        menu.Opened += (_, _) => onOpenStateChanged(true);
        menu.Closed += (_, _) => onOpenStateChanged(false);

        var copyFullItem = new MenuItem { Header = AppLocalization.T("Str_MenuCopyFull") };
        // false asks for the full copy; the plain-text entry below passes true to the same
        // callback.
        copyFullItem.Click += (_, _) => onCopy(vm, false);
        menu.Items.Add(copyFullItem);

        // The plain-text copy is offered only when the clip has plain text.
        if (vm.HasPlainText)
        {
            var copyPlainItem = new MenuItem { Header = AppLocalization.T("Str_MenuCopyPlain") };
            copyPlainItem.Click += (_, _) => onCopy(vm, true);
            menu.Items.Add(copyPlainItem);
        }

        var updateClipboardItem = new MenuItem { Header = AppLocalization.T("Str_MenuUpdateFromClipboard") };
        updateClipboardItem.Click += (_, _) => onReplaceWithClipboard(vm);
        menu.Items.Add(updateClipboardItem);
        menu.Items.Add(new Separator());

        var topItem = new MenuItem { Header = AppLocalization.T("Str_MenuMoveToTop") };
        topItem.Click += (_, _) => onMoveToTop(vm);
        menu.Items.Add(topItem);

        var bottomItem = new MenuItem { Header = AppLocalization.T("Str_MenuMoveToBottom") };
        bottomItem.Click += (_, _) => onMoveToBottom(vm);
        menu.Items.Add(bottomItem);

        menu.Items.Add(new Separator());

        var editItem = new MenuItem { Header = AppLocalization.T("Str_MenuEditItem") };
        editItem.Click += (_, _) => onEdit(vm);
        menu.Items.Add(editItem);

        var globalItem = new MenuItem
        {
            Header = vm.PinScope == PinScope.GlobalPinned
                ? AppLocalization.T("Str_MenuRemoveFromGlobal")
                : AppLocalization.T("Str_MenuAddToGlobal")
        };
        // The target scope is read when the item is clicked, not when the menu is built.
        // GlobalPinned becomes None, and any other scope becomes GlobalPinned.
        globalItem.Click += (_, _) => onToggleGlobal(vm, vm.PinScope == PinScope.GlobalPinned ? PinScope.None : PinScope.GlobalPinned);
        menu.Items.Add(globalItem);

        menu.Items.Add(new Separator());

        // Delete sits alone after the last separator, at the bottom of the menu.
        var deleteItem = new MenuItem { Header = AppLocalization.T("Str_MenuDeleteItem") };
        deleteItem.Click += (_, _) => onDelete(vm);
        menu.Items.Add(deleteItem);

        return menu;
    }

    /// <summary>
    /// There are two layouts, chosen by snapshot.IsSupported. A supported pet gets an identity card
    /// and one app-icon entry. An unsupported pet gets a disabled name header and, only when some
    /// pet icon is set, a restore entry. Both layouts end with a separator and a manage entry.
    /// </summary>
    public static ContextMenu BuildGripPetMenu(
        IGripPetCatalogService catalog,
        IGripPetGrowthService growth,
        string activePetId,
        string appIconPetId,
        Action<string?> onToggleAppIcon,
        Action onManagePets,
        Action<bool> onOpenStateChanged)
    {
        // Reload and decay run before the pet and its snapshot are read, so the card shows the
        // refreshed values.
        catalog.ReloadCustomPets();
        growth.ApplyDecayIfNeeded(activePetId);

        var menu = new ContextMenu();
        menu.Opened += (_, _) => onOpenStateChanged(true);
        menu.Closed += (_, _) => onOpenStateChanged(false);

        var activePet = catalog.GetActivePet(activePetId);
        var snapshot = growth.GetSnapshot(activePet);

        if (snapshot.IsSupported)
        {
            menu.Items.Add(BuildPetIdentityCard(snapshot));

            // True only when a pet icon is set and it is this pet, compared ignoring case. A null,
            // empty or whitespace id never matches.
            var isIconActive = !string.IsNullOrWhiteSpace(appIconPetId)
                && string.Equals(appIconPetId, activePet.Id, StringComparison.OrdinalIgnoreCase);
            // Exactly one icon entry is added. If this pet is already the icon, the entry clears
            // it. If the icon is unlocked, the entry sets it. Otherwise a disabled line shows the
            // unlock level.
            if (isIconActive)
            {
                var restoreItem = new MenuItem
                {
                    Header = AppLocalization.T("Str_PetMenuAppIconActive")
                };
                // Passing null asks the caller to clear the pet icon.
                restoreItem.Click += (_, _) => onToggleAppIcon(null);
                menu.Items.Add(restoreItem);
            }
            else if (snapshot.IsAppIconUnlocked)
            {
                var useAsIcon = new MenuItem
                {
                    Header = AppLocalization.T("Str_PetMenuUseAsAppIcon")
                };
                useAsIcon.Click += (_, _) => onToggleAppIcon(activePet.Id);
                menu.Items.Add(useAsIcon);
            }
            else
            {
                // Disabled, so it only informs; the header is formatted with the unlock level
                // constant.
                menu.Items.Add(new MenuItem
                {
                    Header = AppLocalization.F("Str_PetMenuAppIconLockedFmt", GripPetGrowthService.IconUnlockLevel),
                    IsEnabled = false
                });
            }
        }
        else
        {
            menu.Items.Add(new MenuItem
            {
                Header = GripPetCatalogService.GetLocalizedName(activePet),
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold
            });

            // Here a restore is offered whenever any pet's icon is set, not only the active pet's.
            if (!string.IsNullOrWhiteSpace(appIconPetId))
            {
                var restore = new MenuItem
                {
                    Header = AppLocalization.T("Str_PetMenuRestoreAppIcon")
                };
                restore.Click += (_, _) => onToggleAppIcon(null);
                menu.Items.Add(restore);
            }
        }

        menu.Items.Add(new Separator());

        var manageItem = new MenuItem { Header = AppLocalization.T("Str_PetMenuManage") };
        manageItem.Click += (_, _) => onManagePets();
        menu.Items.Add(manageItem);

        return menu;
    }

    /// <summary>
    /// Returns a non-interactive Border that is added directly as a menu item. It holds a header
    /// row with the name and a level badge, an XP bar, an XP text line and a hint. Colors are set
    /// with SetResourceReference, so they follow theme resource changes.
    /// </summary>
    private static Border BuildPetIdentityCard(GripPetGrowthSnapshot snap)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(2, 2, 2, 4),
            MinWidth = 178,
            BorderThickness = new Thickness(1)
        };
        card.SetResourceReference(Border.BackgroundProperty, "BgStageBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

        var panel = new StackPanel();

        var headerRow = new DockPanel();
        var levelBadge = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6.5, 1.5, 6.5, 1.5),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = $"Lv.{snap.Level}",
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White
            }
        };
        levelBadge.SetResourceReference(Border.BackgroundProperty, "BrandOrangeBrush");
        // The badge is docked right before the name is added. The name, as the last child, then
        // fills the remaining width and trims with an ellipsis rather than pushing the badge out.
        DockPanel.SetDock(levelBadge, Dock.Right);
        headerRow.Children.Add(levelBadge);

        var nameLabel = new TextBlock
        {
            Text = snap.DisplayName,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        headerRow.Children.Add(nameLabel);
        panel.Children.Add(headerRow);

        var ratio = snap.ProgressRatio;
        var track = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 7, 0, 4),
            ClipToBounds = true
        };
        track.SetResourceReference(Border.BackgroundProperty, "BgSecondaryBrush");

        // When the ratio is zero or less, no fill is drawn and only the empty track shows.
        if (ratio > 0)
        {
            var barGrid = new Grid();
            // The ratio is clamped to [0.04, 1], so any progress shows a visible sliver. A ratio
            // of 0.01 draws 4%, 0.5 draws half, and 1.7 draws the full bar.
            var filledRatio = Math.Max(0.04, Math.Min(1.0, ratio));
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(filledRatio, GridUnitType.Star) });
            // Two star columns split the width as filled to rest; a ratio of 0.3 gives 0.3* and
            // 0.7*.
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, 1 - filledRatio), GridUnitType.Star) });

            var fill = new Border { CornerRadius = new CornerRadius(2) };
            fill.SetResourceReference(Border.BackgroundProperty, "BrandOrangeGradientBrush");
            Grid.SetColumn(fill, 0);
            barGrid.Children.Add(fill);
            track.Child = barGrid;
        }
        panel.Children.Add(track);

        // At or above the max level the text is MAX. Otherwise current XP is floored and the
        // target is rounded up: 12.8 of 49.2 shows "12 / 50 XP".
        var statusText = snap.Level >= GripPetGrowthService.MaxLevel
            ? "MAX"
            : $"{Math.Floor(snap.CurrentLevelXp):0} / {Math.Ceiling(snap.NextLevelXp):0} XP";
        var xpRow = new TextBlock
        {
            Text = statusText,
            FontSize = 10.5
        };
        xpRow.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        panel.Children.Add(xpRow);

        var hintLabel = new TextBlock
        {
            Text = AppLocalization.T("Str_PetMenuInteractionHint"),
            FontSize = 10.5,
            Margin = new Thickness(0, 5, 0, 0)
        };
        hintLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        panel.Children.Add(hintLabel);

        card.Child = panel;
        return card;
    }
}
