/*
 * Turns grip-pet activity into growth records and keeps the view model's pet level and toasts
 * current. At construction it applies any pending decay for the selected pet, refreshes the level,
 * and subscribes to the static GripPetActivityBus and to the growth service. Bus events record
 * feature use, feeds or pets for the pet selected in settings. Growth events refresh the level or
 * show a level-up toast. Milestone glows show a toast that stays until the bus reports the hold
 * released. Toasts and view-model updates are marshalled onto the given dispatcher when raised
 * from another thread.
 */
using System;
using System.Windows.Threading;
using CynoTra.Models;
using CynoTra.Services;
using CynoTra.ViewModels;
using CynoTra.Views.Controls;

namespace CynoTra.Views.Controllers;

/// <summary>
/// 将 GripPet 触发事件(<see cref="GripPetActivityBus"/>)接到成长服务上计数，并负责监听成长/档案的变化、
/// 及时刷新视图模型中的当前宠物等级。不关心 UI 本体交互（那些留在 <see cref="Controls.GripPetControl"/>），也不
/// 直接处理应用图标/主题等外观落地（留在 <see cref="MainWindow"/>）。
/// </summary>
public sealed class GripPetGrowthCoordinator : IDisposable
{
    private readonly IGripPetCatalogService _catalog;
    private readonly IGripPetGrowthService _growth;
    private readonly IAppSettingsStore _settingsStore;
    private readonly MainViewModel _viewModel;
    private readonly Dispatcher _dispatcher;
    private readonly Action<string> _showSoftToast;
    private readonly Action<string>? _showPersistentSoftToast;
    /// <summary>
    /// The persistent toast and clear callbacks are optional; without them milestones fall back to
    /// the ordinary soft toast, and release clears nothing.
    /// </summary>
    private readonly Action? _clearSoftToast;
    /// <summary>
    /// Set only by milestone toasts, so a hold release clears a milestone message and never a
    /// level-up toast shown in between.
    /// </summary>
    private bool _isShowingMilestoneToast;
    private bool _disposed;

    public GripPetGrowthCoordinator(
        IGripPetCatalogService catalog,
        IGripPetGrowthService growth,
        IAppSettingsStore settingsStore,
        MainViewModel viewModel,
        Dispatcher dispatcher,
        Action<string> showSoftToast,
        Action<string>? showPersistentSoftToast = null,
        Action? clearSoftToast = null)
    {
        _catalog = catalog;
        _growth = growth;
        _settingsStore = settingsStore;
        _viewModel = viewModel;
        _dispatcher = dispatcher;
        _showSoftToast = showSoftToast;
        _showPersistentSoftToast = showPersistentSoftToast;
        _clearSoftToast = clearSoftToast;

        // Decay is applied before the first refresh, so the level shown at startup already
        // reflects any loss.
        _growth.ApplyDecayIfNeeded(_settingsStore.Current.GripPetId);
        _viewModel.RefreshActiveGripPetLevel();

        // The bus events are static and keep this instance reachable until Dispose unsubscribes.
        GripPetActivityBus.StateTriggered += OnBusStateTriggered;
        GripPetActivityBus.GlowTriggered += OnBusGlowTriggered;
        GripPetActivityBus.MilestoneHoldReleased += OnMilestoneHoldReleased;
        _growth.PetLevelUp += OnPetLevelUp;
        _growth.ProfileChanged += OnProfileChanged;
    }

    private void OnBusStateTriggered(GripPetState state)
    {
        // Only the React state counts as using a feature; other states are ignored.
        if (state != GripPetState.React)
            return;

        GripPetDefinition active = _catalog.GetActivePet(_settingsStore.Current.GripPetId);
        _growth.RecordFeatureUse(active);
    }

    private void OnBusGlowTriggered(GripPetGlowKind kind)
    {
        // The active pet is looked up on every glow, so a pet switched in settings is credited
        // from then on.
        GripPetDefinition active = _catalog.GetActivePet(_settingsStore.Current.GripPetId);

        switch (kind)
        {
            case GripPetGlowKind.FeedStep:
                _growth.RecordFeed(active, satisfiedBonus: false);
                break;

            // Satisfied and the full milestone both earn the satisfied bonus. Only the milestone
            // also shows a toast.
            case GripPetGlowKind.FeedSatisfied:
                _growth.RecordFeed(active, satisfiedBonus: true);
                break;

            case GripPetGlowKind.FeedFullMilestone:
                _growth.RecordFeed(active, satisfiedBonus: true);
                NotifyMoodMilestone(active, isFull: true);
                break;

            case GripPetGlowKind.PetStep:
                _growth.RecordPet(active, satisfiedBonus: false);
                break;

            case GripPetGlowKind.PetSatisfied:
                _growth.RecordPet(active, satisfiedBonus: true);
                break;

            case GripPetGlowKind.PetBlissMilestone:
                _growth.RecordPet(active, satisfiedBonus: true);
                NotifyMoodMilestone(active, isFull: false);
                break;
        }
    }

    private void NotifyMoodMilestone(GripPetDefinition active, bool isFull)
    {
        void Show()
        {
            string displayName = _growth.GetDisplayName(active);
            string messageKey = isFull ? "Str_ToastPetFullFmt" : "Str_ToastPetSatisfiedFmt";
            string message = AppLocalization.F(messageKey, displayName);
            _isShowingMilestoneToast = true;
            if (_showPersistentSoftToast is not null)
                _showPersistentSoftToast(message);
            else
                _showSoftToast(message);
        }

        // Bus events may arrive off the UI thread; the toast is shown directly when already on the
        // dispatcher and queued otherwise.
        if (_dispatcher.CheckAccess())
            Show();
        else
            _ = _dispatcher.BeginInvoke(Show);
    }

    private void OnMilestoneHoldReleased()
    {
        void Clear()
        {
            if (!_isShowingMilestoneToast)
                return;
            _isShowingMilestoneToast = false;
            _clearSoftToast?.Invoke();
        }

        if (_dispatcher.CheckAccess())
            Clear();
        else
            _ = _dispatcher.BeginInvoke(Clear);
    }

    private void OnProfileChanged(object? sender, EventArgs e)
    {
        if (_dispatcher.CheckAccess())
            _viewModel.RefreshActiveGripPetLevel();
        else
            _ = _dispatcher.BeginInvoke(_viewModel.RefreshActiveGripPetLevel);
    }

    private void OnPetLevelUp(object? sender, GripPetLevelUpEventArgs e)
    {
        void Show()
        {
            // The pet comes from the event's id rather than the current setting, so the toast
            // names the pet that levelled up.
            GripPetDefinition active = _catalog.GetActivePet(e.PetId);
            string displayName = _growth.GetDisplayName(active);
            // Unlocking the app icon uses its own message in place of the plain level-up text;
            // both show the new level.
            string message = e.JustUnlockedAppIcon
                ? AppLocalization.F("Str_ToastPetIconUnlocked", displayName, e.NewLevel)
                : AppLocalization.F("Str_ToastPetLevelUp", displayName, e.NewLevel);
            _showSoftToast(message);
        }

        if (_dispatcher.CheckAccess())
            Show();
        else
            _ = _dispatcher.BeginInvoke(Show);
    }

    public void Dispose()
    {
        // A second Dispose returns early, so handlers are removed and data flushed only once.
        if (_disposed)
            return;

        _disposed = true;
        GripPetActivityBus.StateTriggered -= OnBusStateTriggered;
        GripPetActivityBus.GlowTriggered -= OnBusGlowTriggered;
        GripPetActivityBus.MilestoneHoldReleased -= OnMilestoneHoldReleased;
        _growth.PetLevelUp -= OnPetLevelUp;
        _growth.ProfileChanged -= OnProfileChanged;
        // 释放时保底落盘一次。
        _growth.Flush();
    }
}
