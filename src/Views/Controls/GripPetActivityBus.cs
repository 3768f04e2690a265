/*
 * Tracks the pet's interaction timing and its feed and pet satisfaction progress in static state,
 * and broadcasts the results as events. PulseFeed and PulsePet stamp the interaction time. They
 * then either extend an active milestone hold or record progress through RecordFeedProgress or
 * RecordPetProgress, mapping the returned glow kind to a StateTriggered state and a GlowTriggered
 * glow. Counters, timestamps and the milestone hold share one lock, while the last-interaction
 * time is kept apart with Interlocked operations. MilestoneHoldReleased is raised only by
 * ReleaseMilestoneHoldIfExpired or ForceReleaseMilestoneHold. All times are Unix milliseconds in
 * UTC.
 */
using System;
using System.Threading;
using CynoTra.Models;

namespace CynoTra.Views.Controls;

/// <summary>
/// Lightweight pub/sub bus for GripPet visual state and short satisfaction glows.
///
/// • Any app-activity event → call <see cref="Pulse"/> to wake the device.
/// • Feed/Pet counters use rolling time windows and one-shot warm glow ribbons.
/// • Feed progress can promote to a deliberate Full/Eating satisfaction state.
/// • Pet progress uses accumulated Headpat dwell bonus and Bliss relationship glow.
///
/// Intentionally static — usable without Service Locator wiring.
/// </summary>
public static class GripPetActivityBus
{
    // ---------------------------------------------------------
    // Public events
    // ---------------------------------------------------------

    /// <summary>Host requests a different pet state, e.g. Idle, Hungry, Sleeping.</summary>
    public static event Action<GripPetState>? StateTriggered;

    /// <summary>Fired when dragging starts (true) or ends (false).</summary>
    public static event Action<bool>? DragStateChanged;

    /// <summary>Fired when the capsule should play a glow.</summary>
    public static event Action<GripPetGlowKind>? GlowTriggered;

    /// <summary>A milestone glow is still valid; keep the palette's animation driver alive.</summary>
    public static event Action<GripPetGlowKind>? MilestoneHoldKeepAlive;

    /// <summary>A milestone glow timed out; return the palette to its stable state.</summary>
    public static event Action? MilestoneHoldReleased;

    /// <summary>
    /// Read through Interlocked so the 64-bit timestamp is never seen half-written, even in a
    /// 32-bit process; MarkInteractionAt is its only writer.
    /// </summary>
    public static long LastInteractionUtcMs => Interlocked.Read(ref _lastInteractionUtcMs);

    // ---------------------------------------------------------
    // Activity / idle state events
    // ---------------------------------------------------------

    /// <summary>
    /// General activity pulse retained for call sites that only care about wake-up.
    /// </summary>
    public static void Pulse() => WakeIdle();

    /// <summary>Wakes the pet to its primary idle animation for routine app activity.</summary>
    public static void WakeIdle()
        => StateTriggered?.Invoke(GripPetState.Idle);

    /// <summary>Used only for infrequent interactive reactions, such as dragging.</summary>
    public static void PulseReact()
    {
        // Stamping the time first means IsHungryAt measures from this reaction; Pulse and WakeIdle
        // never stamp it, so plain activity pulses do not reset hunger.
        MarkInteractionNow();
        StateTriggered?.Invoke(GripPetState.React);
    }

    // ---------------------------------------------------------
    // Satisfaction rules
    // ---------------------------------------------------------

    public static void PulseFeed()
    {
        // One timestamp is taken and passed to every step below, so the interaction stamp, the
        // hold check and the progress counters all use the same instant.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        MarkInteractionAt(now);

        // While a milestone hold is live, the call only extends it: progress is still counted, but
        // no new milestone can start.
        if (TryKeepAliveMilestoneHold(now, out GripPetGlowKind activeKind))
        {
            // A full milestone reached inside the hold has already reset both counters in
            // RecordFeedProgress. Here it is shown as FeedSatisfied, and the hold is not
            // reactivated.
            GripPetGlowKind holdVisualKind = RecordFeedProgress(now, out _);
            if (holdVisualKind == GripPetGlowKind.FeedFullMilestone)
                holdVisualKind = GripPetGlowKind.FeedSatisfied;
            // The state follows the hold's kind, not this call: a feed during a Bliss hold raises
            // Satisfied, and a feed during a Full hold raises Full.
            StateTriggered?.Invoke(activeKind == GripPetGlowKind.FeedFullMilestone ? GripPetState.Full : GripPetState.Satisfied);
            MilestoneHoldKeepAlive?.Invoke(activeKind);
            GlowTriggered?.Invoke(holdVisualKind);
            return;
        }

        // Outside a hold, reachedFull decides the branch; the 30th counted feed starts a
        // FeedFullMilestone hold.
        GripPetGlowKind kind = RecordFeedProgress(now, out bool reachedFull);

        if (reachedFull)
        {
            // The hold is activated before the events are raised, so handlers that query
            // IsMilestoneHoldActiveAt already see it.
            ActivateMilestoneHold(GripPetGlowKind.FeedFullMilestone, now);
            StateTriggered?.Invoke(GripPetState.Full);
            GlowTriggered?.Invoke(GripPetGlowKind.FeedFullMilestone);
            return;
        }

        StateTriggered?.Invoke(GripPetState.Feed);
        GlowTriggered?.Invoke(kind);
    }

    public static void PulsePet()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        MarkInteractionAt(now);

        // This follows the same keep-alive path as PulseFeed. A pet step that falls inside the
        // debounce still refreshes the hold, even though RecordPetProgress returns null and no
        // glow is raised.
        if (TryKeepAliveMilestoneHold(now, out GripPetGlowKind activeKind))
        {
            GripPetGlowKind? holdVisualKind = RecordPetProgress(now, out _);
            if (holdVisualKind == GripPetGlowKind.PetBlissMilestone)
                holdVisualKind = GripPetGlowKind.PetSatisfied;
            // Petting during a Full hold keeps the Full state, so the state does not switch kinds
            // while one hold lasts.
            StateTriggered?.Invoke(activeKind == GripPetGlowKind.FeedFullMilestone ? GripPetState.Full : GripPetState.Satisfied);
            MilestoneHoldKeepAlive?.Invoke(activeKind);
            if (holdVisualKind is GripPetGlowKind holdGlowKind)
                GlowTriggered?.Invoke(holdGlowKind);
            return;
        }

        // A null kind means the step fell inside the 95 ms debounce; the state still goes to Pet,
        // but no glow fires.
        GripPetGlowKind? kind = RecordPetProgress(now, out bool reachedBliss);

        if (reachedBliss)
        {
            ActivateMilestoneHold(GripPetGlowKind.PetBlissMilestone, now);
            // Bliss has no state of its own; it shows as Satisfied with the PetBlissMilestone
            // glow.
            StateTriggered?.Invoke(GripPetState.Satisfied);
            GlowTriggered?.Invoke(GripPetGlowKind.PetBlissMilestone);
            return;
        }

        StateTriggered?.Invoke(GripPetState.Pet);
        if (kind is GripPetGlowKind glowKind)
            GlowTriggered?.Invoke(glowKind);
    }

    /// <summary>
    /// Applies the same expiry rule as TryKeepAliveMilestoneHold, but neither refreshes nor clears
    /// the hold.
    /// </summary>
    public static bool IsMilestoneHoldActiveAt(long nowUtcMs)
    {
        lock (SatisfactionLock)
            return _activeMilestoneGlow.HasValue &&
                   nowUtcMs - _lastMilestoneKeepAliveUtcMs < MilestoneGlowIdleReleaseMs;
    }

    public static long GetMilestoneRemainingIdleMs(long nowUtcMs)
    {
        lock (SatisfactionLock)
        {
            if (!_activeMilestoneGlow.HasValue)
                return 0;

            // Example: a last keep-alive at 1,000 and now at 4,000 gives 10,000 − 3,000 = 7,000 ms
            // left; past the limit the result clamps to 0.
            return Math.Max(0, MilestoneGlowIdleReleaseMs - (nowUtcMs - _lastMilestoneKeepAliveUtcMs));
        }
    }

    /// <summary>
    /// Overwrites any hold in place, so a new milestone replaces the previous kind and restarts its
    /// 10 s timer.
    /// </summary>
    public static void ActivateMilestoneHold(GripPetGlowKind kind, long nowUtcMs)
    {
        lock (SatisfactionLock)
        {
            _activeMilestoneGlow = kind;
            _lastMilestoneKeepAliveUtcMs = nowUtcMs;
        }
    }

    public static bool TryKeepAliveMilestoneHold(long nowUtcMs, out GripPetGlowKind activeKind)
    {
        lock (SatisfactionLock)
        {
            // The test is strictly less than the limit, so a call exactly 10,000 ms after the last
            // keep-alive counts as expired.
            if (_activeMilestoneGlow.HasValue &&
                nowUtcMs - _lastMilestoneKeepAliveUtcMs < MilestoneGlowIdleReleaseMs)
            {
                _lastMilestoneKeepAliveUtcMs = nowUtcMs;
                activeKind = _activeMilestoneGlow.Value;
                return true;
            }

            // An expired hold is cleared here without raising MilestoneHoldReleased.
            if (_activeMilestoneGlow.HasValue)
            {
                _activeMilestoneGlow = null;
                _lastMilestoneKeepAliveUtcMs = 0;
            }
        }

        // The signature requires an out value; both callers in this class read activeKind only
        // when the method returns true.
        activeKind = GripPetGlowKind.FeedStep;
        return false;
    }

    public static bool ReleaseMilestoneHoldIfExpired(long nowUtcMs)
    {
        bool released = false;

        lock (SatisfactionLock)
        {
            if (_activeMilestoneGlow.HasValue &&
                nowUtcMs - _lastMilestoneKeepAliveUtcMs >= MilestoneGlowIdleReleaseMs)
            {
                _activeMilestoneGlow = null;
                _lastMilestoneKeepAliveUtcMs = 0;
                released = true;
            }
        }

        // The event is raised after the lock is left, so handler code never runs while
        // SatisfactionLock is held.
        if (released)
            MilestoneHoldReleased?.Invoke();

        return released;
    }

    public static void ForceReleaseMilestoneHold()
    {
        bool released;

        lock (SatisfactionLock)
        {
            // The event is raised only if a hold existed, so forcing a release twice notifies
            // once.
            released = _activeMilestoneGlow.HasValue;
            _activeMilestoneGlow = null;
            _lastMilestoneKeepAliveUtcMs = 0;
        }

        if (released)
            MilestoneHoldReleased?.Invoke();
    }

    /// <summary>
    /// The copy flash only raises a glow; it touches no counters, no interaction stamp and no hold.
    /// </summary>
    public static void PulseCopyFlash() => GlowTriggered?.Invoke(GripPetGlowKind.CopyFlash);

    // ---------------------------------------------------------
    // Drag state
    // ---------------------------------------------------------

    public static void SetDragging(bool isDragging)
    {
        // Only the start of a drag counts as an interaction; ending a drag leaves the hunger clock
        // alone.
        if (isDragging) MarkInteractionNow();
        DragStateChanged?.Invoke(isDragging);
    }

    public static void MarkInteractionNow() => MarkInteractionAt(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    private static void MarkInteractionAt(long nowUtcMs)
        => Interlocked.Exchange(ref _lastInteractionUtcMs, nowUtcMs);

    /// <summary>
    /// Hunger begins 1,800,000 ms (30 minutes) after the last stamped interaction.
    /// </summary>
    public static bool IsHungryAt(long nowUtcMs)
        => nowUtcMs - LastInteractionUtcMs >= HungryThresholdMs;

    public static GripPetGlowKind RecordFeedProgress(long nowUtcMs)
    {
        return RecordFeedProgress(nowUtcMs, out _);
    }

    public static GripPetGlowKind RecordFeedProgress(long nowUtcMs, out bool reachedFull)
    {
        lock (SatisfactionLock)
        {
            // The window is a gap between consecutive feeds, not a total span, so feeds every 10 s
            // keep counting. On the first feed _lastFeedUtcMs is 0, so the count starts from zero.
            if (nowUtcMs - _lastFeedUtcMs > FeedWindowMs) _feedCount = 0;
            _lastFeedUtcMs = nowUtcMs;
            _feedCount++;

            // The Full counter resets only after a gap of more than five minutes; the > 0 guard
            // skips the reset on the first feed.
            if (_lastFeedFullUtcMs > 0 && nowUtcMs - _lastFeedFullUtcMs > FeedFullWindowMs) _feedFullCount = 0;
            _lastFeedFullUtcMs = nowUtcMs;
            _feedFullCount++;

            // Full is checked before Satisfied and resets both counters. Example with a feed every
            // 2 s: feeds 3, 6, 9 and so on return FeedSatisfied, and feed 30 returns
            // FeedFullMilestone instead.
            if (_feedFullCount >= FeedFullThreshold)
            {
                _feedFullCount = 0;
                _feedCount = 0;
                reachedFull = true;
                return GripPetGlowKind.FeedFullMilestone;
            }

            reachedFull = false;

            if (_feedCount >= FeedSatisfiedThreshold)
            {
                _feedCount = 0;
                return GripPetGlowKind.FeedSatisfied;
            }

            return GripPetGlowKind.FeedStep;
        }
    }

    public static GripPetGlowKind? RecordPetProgress(long nowUtcMs)
    {
        return RecordPetProgress(nowUtcMs, out _);
    }

    public static GripPetGlowKind? RecordPetProgress(long nowUtcMs, out bool reachedBliss)
    {
        lock (SatisfactionLock)
        {
            reachedBliss = false;

            // Ignore repeated MouseDown/MouseMove noise until the user actually takes a new Headpat step.
            if (_lastPetUtcMs > 0 && nowUtcMs - _lastPetUtcMs < PetStepDebounceMs)
                return null;

            // Steps that reach this point are at least 95 ms apart, because debounced steps return
            // before any timestamp changes. The count restarts after a gap of more than 8 s, and
            // on the first step.
            if (nowUtcMs - _lastPetUtcMs > PetWindowMs) _petCount = 0;

            // Dwell credit restarts at 250 ms after a gap of more than 15 s, or on the first step.
            // Otherwise a step adds its real gap when that gap is at most 1.5 s, or a flat 250 ms
            // when it is longer.
            if (_lastPetBlissUtcMs == 0 || nowUtcMs - _lastPetBlissUtcMs > PetBlissResetGapMs)
            {
                _petAccumulatedMs = PetResumeStepCreditMs;
            }
            else
            {
                long delta = nowUtcMs - _lastPetBlissUtcMs;
                _petAccumulatedMs += delta <= PetContinuousStepCapMs ? delta : PetResumeStepCreditMs;
            }

            _lastPetBlissUtcMs = nowUtcMs;
            _lastPetUtcMs = nowUtcMs;
            _petCount++;

            // Example with a step every second: 250 + 15 × 1,000 = 15,250 on the 16th step, so
            // Bliss fires then. Steps every 2 s add only 250 each and need 60 steps.
            if (_petAccumulatedMs >= PetBlissDurationThresholdMs)
            {
                _petAccumulatedMs = 0;
                _petCount = 0;
                reachedBliss = true;
                return GripPetGlowKind.PetBlissMilestone;
            }

            // Six counted steps give PetSatisfied; with a step every second, steps 6 and 12 return
            // it before Bliss at step 16.
            if (_petCount >= PetSatisfiedThreshold)
            {
                _petCount = 0;
                return GripPetGlowKind.PetSatisfied;
            }

            return GripPetGlowKind.PetStep;
        }
    }

    /// <summary>
    /// Clears every counter and the milestone hold without raising MilestoneHoldReleased, and
    /// leaves the last-interaction time unchanged.
    /// </summary>
    public static void ResetSatisfactionProgress()
    {
        lock (SatisfactionLock)
        {
            _feedCount = 0;
            _lastFeedUtcMs = 0;
            _feedFullCount = 0;
            _lastFeedFullUtcMs = 0;
            _petCount = 0;
            _lastPetUtcMs = 0;
            _petAccumulatedMs = 0;
            _lastPetBlissUtcMs = 0;
            _activeMilestoneGlow = null;
            _lastMilestoneKeepAliveUtcMs = 0;
        }
    }

    // ---------------------------------------------------------
    // Thresholds / counters
    // ---------------------------------------------------------

    private static readonly object SatisfactionLock = new();
    /// <summary>
    /// Set when the class is first used, so hunger is measured from that moment until the first
    /// stamped interaction.
    /// </summary>
    private static long _lastInteractionUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public const long IdleSleepThresholdMs = 600_000;
    public const long HungryThresholdMs = 1_800_000;
    public const int FeedSatisfiedThreshold = 3;
    public const long FeedWindowMs = 12_000;
    public const int FeedFullThreshold = 30;
    public const long FeedFullWindowMs = 300_000;
    public const int PetSatisfiedThreshold = 6;
    public const long PetWindowMs = 8_000;
    /// <summary>
    /// Pointer events closer than this to the last counted step are dropped by RecordPetProgress.
    /// </summary>
    public const long PetStepDebounceMs = 95;
    public const long PetBlissDurationThresholdMs = 15_000;
    public const long PetContinuousStepCapMs = 1_500;
    public const long PetResumeStepCreditMs = 250;
    public const long PetBlissResetGapMs = 15_000;
    public const long MilestoneGlowIdleReleaseMs = 10_000;

    /// <summary>
    /// Each field below is read and written only under SatisfactionLock.
    /// </summary>
    private static int _feedCount;
    private static long _lastFeedUtcMs;
    private static int _feedFullCount;
    private static long _lastFeedFullUtcMs;
    private static int _petCount;
    private static long _lastPetUtcMs;
    private static long _petAccumulatedMs;
    private static long _lastPetBlissUtcMs;
    /// <summary>
    /// Null when no hold is active; otherwise it holds the milestone kind that decides the state
    /// PulseFeed and PulsePet raise during the hold.
    /// </summary>
    private static GripPetGlowKind? _activeMilestoneGlow;
    private static long _lastMilestoneKeepAliveUtcMs;
}

/// <summary>
/// The glow a bus interaction raises. Feed* kinds glow warm, the others cool; never persisted.
/// </summary>
public enum GripPetGlowKind
{
    FeedStep,
    FeedSatisfied,
    FeedFullMilestone,
    FeedBurst,
    PetStep,
    PetSatisfied,
    PetBlissMilestone,
    CopyFlash
}
