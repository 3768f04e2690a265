using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using CynoTra.Services;

namespace CynoTra.Views.Controls;

public partial class AppleGlowOverlayControl
{
    /// <summary>Normal step / copy heartbeat: slow breathing arc.</summary>
    public const int NormalStepRotationPeriodMs = 3800;

    /// <summary>Feed-100% sustain: upbeat full spin.</summary>
    public const int FeedFullRotationPeriodMs = 1100;

    /// <summary>Pet-bliss sustain: serene breath.</summary>
    public const int PetBlissRotationPeriodMs = 1450;

    // ── Continuous-step glow timing ───────────────────────────────
    // Grip clicks inside this window keep one continuous breathing arc alive (no relight flash).
    private const int StepKeepAliveIdleMs = 1150;

    // ── Prism brushes (warm ↔ nebula) ────────────────────────────────────────
    // The rotating gradient colors are swapped wholesale when the milestone
    // changes between normal-step and feed-100% contexts, so the palette
    // itself communicates the event: nebula is cooler (blue→violet→emerald)
    // while warm is brighter (amber→coral→violet) to register as the brighter event.
    private readonly LinearGradientBrush _warmPrismBrush;
    private readonly LinearGradientBrush _nebulaPrismBrush;

    /// <summary>
    /// Centered at (0.5, 0.5) because it is used as a RelativeTransform on both prism brushes.
    /// Sharing one instance keeps the same phase when the palette is swapped.
    /// </summary>
    private readonly RotateTransform _gradientRotate = new(0, 0.5, 0.5);

    // ── State ────────────────────────────────────────────────────────────────
    // Timer fires once 1150ms of grip-step idle elapses; only then does the glow fade out.
    private readonly DispatcherTimer _stepIdleTimer;
    private bool _isPlayingContinuousStep;
    private bool _isStepFadingOut;

    // Sustained milestone glow (kept alive by keep-alive events, released once the hold goes idle)
    private readonly DispatcherTimer _milestoneReleaseTimer;
    private readonly DispatcherTimer _sparkleSpawnTimer;
    private bool _isPlayingMilestoneGlow;
    private GripPetGlowKind? _activeSustainedMilestone;
    private bool _activeMilestoneIsWarm;

    // Generation counter: bumped on every stop or new-animation start so an
    // in-flight completion closure cannot hide a glow that has since restarted.
    private int _animationGeneration;

    // Last rotation angle captured when an animation stops/fades-out.
    private double _currentAngle;

    public AppleGlowOverlayControl()
    {
        InitializeComponent();

        // Warm (gold ↔ amber ↔ pink ↔ cyan) — brighter starting event (feed 100%).
        _warmPrismBrush = BuildPrismBrush(
            _gradientRotate,
            (Color.FromRgb(255, 122,  26), 0.0),
            (Color.FromRgb(255,  77, 141), 0.22),
            (Color.FromRgb(192, 132, 252), 0.44),
            (Color.FromRgb( 56, 189, 248), 0.66),
            (Color.FromRgb(250, 204,  21), 0.85),
            (Color.FromRgb(255, 122,  26), 1.0)
        );

        // Nebula (cyan ↔ violet ↔ pink ↔ emerald) — normal steps and copy heartbeats. (pet bliss)
        _nebulaPrismBrush = BuildPrismBrush(
            _gradientRotate,
            (Color.FromRgb( 56, 189, 248), 0.0),
            (Color.FromRgb(168,  85, 247), 0.22),
            (Color.FromRgb(236,  72, 153), 0.44),
            (Color.FromRgb(251, 146,  60), 0.66),
            (Color.FromRgb( 52, 211, 153), 0.86),
            (Color.FromRgb( 56, 189, 248), 1.0)
        );

        _stepIdleTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(StepKeepAliveIdleMs),
        };
        // DispatcherTimer repeats, so it is stopped first to make the fade one-shot.
        _stepIdleTimer.Tick += (_, _) =>
        {
            _stepIdleTimer.Stop();
            FadeOutContinuousStepGlow();
        };

        _milestoneReleaseTimer = new DispatcherTimer(DispatcherPriority.Background);
        _milestoneReleaseTimer.Tick += (_, _) =>
        {
            _milestoneReleaseTimer.Stop();
            // The bus decides whether the hold is over. If more than 120 ms of idle remains, the
            // timer re-arms for that time plus 80 ms so the next check lands just after expiry.
            // Example: 3000 ms remaining re-arms for 3080 ms.
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var remaining = GripPetActivityBus.GetMilestoneRemainingIdleMs(nowMs);
            if (remaining > 120)
            {
                _milestoneReleaseTimer.Interval = TimeSpan.FromMilliseconds(remaining + 80);
                _milestoneReleaseTimer.Start();
                return;
            }

            // The fade runs whether or not the bus released anything. It is a no-op when no
            // milestone is playing, so a parallel MilestoneHoldReleased does no harm.
            GripPetActivityBus.ReleaseMilestoneHoldIfExpired(nowMs);
            FadeOutSustainedMilestoneGlow();
        };

        _sparkleSpawnTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(SparkleSpawnIntervalMs),
        };
        _sparkleSpawnTimer.Tick += (_, _) =>
        {
            // The timer stops itself once the milestone has ended or the control is hidden.
            if (!_isPlayingMilestoneGlow || !IsVisible)
            {
                _sparkleSpawnTimer.Stop();
                return;
            }
            // Next(1, 3) yields 1 or 2 particles per wave.
            var waveCount = _rng.Next(1, 3);
            SpawnSparkleWave(
                isWarm: _activeMilestoneIsWarm,
                count: waveCount,
                isInitialBurst: false);
        };

        // Gives the rectangles and rim a fill before the first trigger.
        ApplyBrush(_warmPrismBrush);

        SizeChanged += (_, _) => SyncClipAndSpread();
        Loaded += (_, _) =>
        {
            SyncClipAndSpread();
            // Removing before adding keeps a repeated Loaded from double-subscribing. The bus
            // events are static, so Unloaded must detach or the bus keeps this control alive.
            GripPetActivityBus.GlowTriggered       -= OnGlowTriggered;
            GripPetActivityBus.GlowTriggered       += OnGlowTriggered;
            GripPetActivityBus.MilestoneHoldKeepAlive -= OnMilestoneKeepAlive;
            GripPetActivityBus.MilestoneHoldKeepAlive += OnMilestoneKeepAlive;
            GripPetActivityBus.MilestoneHoldReleased  -= OnMilestoneReleased;
            GripPetActivityBus.MilestoneHoldReleased  += OnMilestoneReleased;
        };
        Unloaded += (_, _) =>
        {
            GripPetActivityBus.GlowTriggered       -= OnGlowTriggered;
            GripPetActivityBus.MilestoneHoldKeepAlive -= OnMilestoneKeepAlive;
            GripPetActivityBus.MilestoneHoldReleased  -= OnMilestoneReleased;
            StopAndHide();
        };
    }


    /// <summary>
    /// Any kind other than the two milestones uses the normal step period.
    /// </summary>
    public static int GetRotationPeriodMs(GripPetGlowKind kind) => kind switch
    {
        GripPetGlowKind.FeedFullMilestone => FeedFullRotationPeriodMs,
        GripPetGlowKind.PetBlissMilestone => PetBlissRotationPeriodMs,
        _ => NormalStepRotationPeriodMs,
    };

    /// <summary>
    /// Window-accurate spread metrics for the glow edges and rim. Large windows
    /// get wider edge glows; small ones stay compact. Milestones thicken the rim.
    /// </summary>
    public static (double VerticalHeight, double HorizontalWidth, double RimThickness) ComputeSpreadMetrics(
        double width,
        double height,
        bool isMilestone)
    {
        // Large windows example: 400×300 gives vertical min(48, max(34, 33)) = 34 and horizontal
        // min(48, max(34, 56)) = 48.
        if (width >= 240 && height >= 240)
        {
            var verticalHeight = Math.Min(48, Math.Max(34, height * 0.11));
            var horizontalWidth = Math.Min(48, Math.Max(34, width * 0.14));
            return (
                verticalHeight,
                horizontalWidth,
                isMilestone ? 3.2 : 2.8);
        }

        // Compact example: 200×80 gives height min(22, 27.2) = 22 and width min(22, 48) = 22.
        // 60×30 gives 12 and 14.4.
        var compactHeight = Math.Min(22, Math.Max(12, height * 0.34));
        var compactWidth = Math.Min(22, Math.Max(12, width * 0.24));
        return (compactHeight, compactWidth, isMilestone ? 2.2 : 1.8);
    }

    private void SyncClipAndSpread()
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // Skips sizes before layout so no degenerate clip is built.
        if (w <= 2 || h <= 2)
        {
            return;
        }

        // Radius 14 matches RimBorder's CornerRadius. The clip is frozen because two elements
        // share it.
        var clip = new RectangleGeometry(new Rect(0, 0, w, h), 14, 14);
        clip.Freeze();
        AuraHost.Clip = clip;
        // Pet FX (stars / dots) must never draw outside the bubble when the compact window is small.
        PetFxCanvas.Clip = clip;

        // Rim thickness follows _isPlayingMilestoneGlow, so this must run again after that flag
        // changes.
        var (verticalHeight, horizontalWidth, rimThickness) = ComputeSpreadMetrics(
            w,
            h,
            isMilestone: _isPlayingMilestoneGlow);

        TopGlow.Height = verticalHeight;
        BottomGlow.Height = verticalHeight;
        LeftGlow.Width = horizontalWidth;
        RightGlow.Width = horizontalWidth;
        RimBorder.BorderThickness = new Thickness(rimThickness);
    }

    // ── Keep-alive (every grip click while sustained milestone is active) ───

    private void OnMilestoneKeepAlive(GripPetGlowKind kind)
    {
        // Bus events may arrive off the UI thread; the call is re-posted to the dispatcher before
        // any element is touched.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => OnMilestoneKeepAlive(kind)));
            return;
        }

        // No PresentationSource means the control is not in a window yet, so nothing is animated.
        if (PresentationSource.FromVisual(this) == null)
        {
            return;
        }

        // Same milestone kind still playing: only the release deadline moves, and rotation and
        // sparkles continue untouched.
        if (_activeSustainedMilestone == kind && _isPlayingMilestoneGlow)
        {
            RescheduleMilestoneReleaseTimer();
            return;
        }

        // A different milestone kind (or none) is showing — switch glow kind.
        OnGlowTriggered(kind);
    }

    private void OnMilestoneReleased()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(OnMilestoneReleased);
            return;
        }

        FadeOutSustainedMilestoneGlow();
    }

    // ── Glow event dispatcher ─────────────────────────────────────────────────

    private void OnGlowTriggered(GripPetGlowKind kind)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => OnGlowTriggered(kind)));
            return;
        }

        if (PresentationSource.FromVisual(this) == null)
        {
            return;
        }

        // CopyFlash is a one-off soft acknowledgement — even though it shares the
        // sustained rendering pipeline for visual continuity, it MUST NOT trigger
        // the long 10s milestone sustain or accumulate. If a real step or milestone
        // is already active, the copy flash is a no-op so the heartbeat never
        // overwhelms the in-progress reward glow.
        var isSustainedMilestone =
            kind is GripPetGlowKind.FeedFullMilestone or GripPetGlowKind.PetBlissMilestone;
        // Every non-milestone kind, copy flash included, is dropped while a sustained milestone is
        // on screen.
        if (isSustainedMilestone == false && _isPlayingMilestoneGlow)
        {
            return; // never interrupt the sustained milestone glow with standard steps / copy
        }

        if (kind == GripPetGlowKind.CopyFlash)
        {
            // ACKNOWLEDGEMENT: a single, brief, soft pulse using the
            // nebula palette. NEVER reaches the 10s sustain timer, NEVER
            // triggers the celebration particle wave, NEVER bumps the
            // continuous-step rotation period — clipboard duplication is a calm
            // heartbeat, not a milestone, and the visual contract reflects that.
            // Also skipped during an active grip-swipe streak so clipboard dedupe
            // never relights a new glow mid-streak.
            if (_isPlayingContinuousStep)
            {
                return;
            }
            ApplyBrush(_nebulaPrismBrush);
            SyncClipAndSpread();
            SyncLayerOpacitiesForTheme();
            PlayCopySingleFlash();
            return;
        }

        // Feed kinds use the warm palette; every other kind uses nebula.
        var useWarm = kind is GripPetGlowKind.FeedStep or GripPetGlowKind.FeedSatisfied or GripPetGlowKind.FeedBurst or GripPetGlowKind.FeedFullMilestone;
        ApplyBrush(useWarm ? _warmPrismBrush : _nebulaPrismBrush);
        SyncClipAndSpread();
        SyncLayerOpacitiesForTheme();

        if (isSustainedMilestone)
        {
            PlaySustainedMilestoneGlow(kind, useWarm);
            return;
        }

        PlayOrExtendContinuousStepGlow();
    }

    private void SyncLayerOpacitiesForTheme()
    {
        var isDark = AppThemeService.IsDark;
        AuraHost.Opacity = isDark ? 0.86 : 0.70;
        RimBorder.Opacity = isDark ? 0.96 : 0.88;
    }

    // ── Animations ────────────────────────────────────────────────────────────

    /// <summary>
    /// Copy-flash acknowledgement: a single, brief half-turn rotation of the
    /// prism with a quick eased peak followed by a smooth fade.
    ///   * 180° spin from the live angle over 580ms (SineEase in/out, no overshoot),
    ///   * opacity peak 0.92 at 110ms (cubic ease-out),
    ///   * quintic ease-in/out fade to fully transparent by 580ms.
    /// </summary>
    private void PlayCopySingleFlash()
    {
        // Invalidate any in-flight completion closures and cancel the idle hide timer.
        var generation = ++_animationGeneration;
        // The flash takes over GlowRoot opacity, so the step idle timer and step flags are cleared
        // to stop a later step fade from acting on it.
        _stepIdleTimer.Stop();
        _isPlayingContinuousStep = false;
        _isStepFadingOut = false;

        GlowRoot.Visibility = Visibility.Visible;

        // Spins from the live angle so there is no snap. Example: live 300 animates 300 to 480 and
        // stores 120.
        var fromAngle = ReadLiveAngle();
        var toAngle = fromAngle + 180;
        _currentAngle = toAngle % 360;

        // Half-turn clockwise spin, no overshoot, SineEase in/out over 580ms.
        var spinAnimation = new DoubleAnimation(fromAngle, toAngle, TimeSpan.FromMilliseconds(580))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
        };
        _gradientRotate.BeginAnimation(RotateTransform.AngleProperty, spinAnimation);

        // Intensity: peak 0.92 at 110ms on a cubic ease-out, then a quintic
        // ease-in/out fade that lands on fully transparent at 580ms.
        var fade = new DoubleAnimationUsingKeyFrames();
        fade.KeyFrames.Add(
            new EasingDoubleKeyFrame(
                0.92,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(110)),
                new CubicEase { EasingMode = EasingMode.EaseOut }));
        fade.KeyFrames.Add(
            new EasingDoubleKeyFrame(
                0.0,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(580)),
                new QuinticEase { EasingMode = EasingMode.EaseInOut }));

        // The generation check stops a stale flash from collapsing a glow that began within the
        // 580 ms.
        fade.Completed += (_, _) =>
        {
            if (generation == _animationGeneration)
            {
                GlowRoot.Visibility = Visibility.Collapsed;
            }
        };

        GlowRoot.BeginAnimation(OpacityProperty, fade);
    }

    // ── Normal grip-step glow lifecycle ───────────────────────────────────────

    /// <summary>
    /// Grip steps refresh an idle timer. The breathing arc survives until
    /// <see cref="StepKeepAliveIdleMs"/> elapses with no grip events, then fades
    /// one-shot — copy flashes and other non-step glows are unaffected.
    /// </summary>
    private void PlayOrExtendContinuousStepGlow()
    {
        // Already lit and not fading: only the idle deadline moves, with no new animation.
        if (_isPlayingContinuousStep && !_isStepFadingOut
            && GlowRoot.Visibility == Visibility.Visible)
        {
            ResetStepIdleTimer();
            return;
        }

        // A revival during fade-out keeps the running rotation; only a fresh lighting restarts it
        // from the live angle.
        var wasFadingOut = _isStepFadingOut;
        ++_animationGeneration;
        _isPlayingContinuousStep = true;
        _isStepFadingOut = false;
        GlowRoot.Visibility = Visibility.Visible;

        // Only restart the rotation clock for a fresh lighting — a fade-out
        // revival resumes seamlessly without phase-skipping.
        if (!wasFadingOut)
        {
            StartContinuousRotation(NormalStepRotationPeriodMs);
        }

        // A To-only animation starts from the current opacity, so a revival mid-fade ramps up from
        // its partial value without a flash.
        var fadeIn = new DoubleAnimation(0.64, TimeSpan.FromMilliseconds(240))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        GlowRoot.BeginAnimation(OpacityProperty, fadeIn);

        ResetStepIdleTimer();
    }

    private void ResetStepIdleTimer()
    {
        // Stop then Start restarts the full 1150 ms countdown.
        _stepIdleTimer.Stop();
        _stepIdleTimer.Start();
    }

    private void FadeOutContinuousStepGlow()
    {
        // A milestone owns the layer, so step fades are ignored while one plays.
        if (!_isPlayingContinuousStep || _isPlayingMilestoneGlow)
        {
            return;
        }
        // The bump makes this fade's completion a no-op if a step revival or milestone starts
        // during the 560 ms.
        var generation = ++_animationGeneration;
        _isStepFadingOut = true;

        var fadeOut = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(560))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
        };
        fadeOut.Completed += (_, _) =>
        {
            if (generation == _animationGeneration && !_isPlayingMilestoneGlow)
            {
                _isPlayingContinuousStep = false;
                _isStepFadingOut = false;
                // The live angle is read before the animation is removed, because removing it
                // returns Angle to its base value.
                _currentAngle = ReadLiveAngle();
                _gradientRotate.BeginAnimation(RotateTransform.AngleProperty, null);
                GlowRoot.Visibility = Visibility.Collapsed;
            }
        };
        GlowRoot.BeginAnimation(OpacityProperty, fadeOut);
    }

    /// <summary>
    /// Sustained warm/nebula glow: the prism spins at the tier speed from
    /// <see cref="GetRotationPeriodMs"/>, an initial sparkle burst is followed by
    /// periodic sparkle waves, and the release timer ends the glow once the hold goes idle.
    /// </summary>
    private void PlaySustainedMilestoneGlow(GripPetGlowKind kind, bool isWarm)
    {
        // Flags are set before SyncClipAndSpread so the rim takes the thicker milestone thickness.
        _stepIdleTimer.Stop();
        ++_animationGeneration;
        _isPlayingContinuousStep = false;
        _isStepFadingOut = false;
        _isPlayingMilestoneGlow = true;
        _activeSustainedMilestone = kind;
        _activeMilestoneIsWarm = isWarm;
        SyncClipAndSpread();
        GlowRoot.Visibility = Visibility.Visible;

        // The rotation restarts from the live angle at the tier period, so moving from a step to a
        // milestone speeds up without a jump.
        StartContinuousRotation(GetRotationPeriodMs(kind));

        var fadeIn = new DoubleAnimation(0.98, TimeSpan.FromMilliseconds(260))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        GlowRoot.BeginAnimation(OpacityProperty, fadeIn);

        // The 9-particle burst is still limited by MaxActiveSparkles.
        SpawnSparkleWave(isWarm: isWarm, count: 9, isInitialBurst: true);
        _sparkleSpawnTimer.Start();
        RescheduleMilestoneReleaseTimer();
    }

    /// <summary>
    /// Single endless rotation: at every replacement the new animation starts at
    /// the live angle and targets the live angle + 360, so consecutive
    /// animations form one continuous run with no snap and no backward sweep.
    /// </summary>
    private void StartContinuousRotation(int periodMs)
    {
        var startAngle = ReadLiveAngle();
        _currentAngle = startAngle;

        // From/To spans exactly 360°, so each forever repeat restarts at a visually identical
        // angle.
        var spin = new DoubleAnimation(startAngle, startAngle + 360, TimeSpan.FromMilliseconds(periodMs))
        {
            RepeatBehavior = RepeatBehavior.Forever,
        };
        _gradientRotate.BeginAnimation(RotateTransform.AngleProperty, spin);
    }

    private double ReadLiveAngle()
    {
        // C# % keeps the sign of the dividend, so negatives are shifted into [0, 360). Examples:
        // -30 gives 330, 725 gives 5.
        var angle = _gradientRotate.Angle % 360;
        if (angle < 0)
        {
            angle += 360;
        }
        return angle;
    }

    // ── Sparkle particle system ──────────────────────────────────────────────

    /// <summary>
    /// Sparkle particle system — four-point stars and small glint dots.
    /// <para>
    /// Every wave alternates two stars and one dot. Star geometry and brushes
    /// are frozen and shared. Particles live on <see cref="PetFxCanvas"/>, which
    /// carries the same rounded clip as <see cref="AuraHost"/>; transforms are
    /// centered so scale and rotation never drift the particle toward a corner.
    /// </para>
    ///
    /// Movement model: each particle pops in, drifts to a clamped target while
    /// rolling, grows to a peak scale and shrinks again, and fades out at the end.
    /// </summary>
    private readonly Random _rng = new();
    
    private static readonly Geometry FourPointStarGeometry = CreateFrozenStarGeometry();
    private static readonly SolidColorBrush[] WarmSparkleBrushes =
    {
        CreateFrozenBrush(250, 204, 21),   // sun
        CreateFrozenBrush(255, 122, 26),   // ember orange
        CreateFrozenBrush(255, 77, 141),   // rose pink
        CreateFrozenBrush(253, 186, 116),  // warm amber
        CreateFrozenBrush(255, 247, 237),  // cream white
        CreateFrozenBrush(192, 132, 252),  // soft violet
    };

    private static readonly SolidColorBrush[] NebulaSparkleBrushes =
    {
        CreateFrozenBrush(56, 189, 248),   // cosmic blue
        CreateFrozenBrush(168, 85, 247),   // deep violet
        CreateFrozenBrush(244, 114, 182),  // nebula pink
        CreateFrozenBrush(52, 211, 153),   // aurora mint
        CreateFrozenBrush(224, 242, 254),  // pale ice white
        CreateFrozenBrush(192, 132, 252),  // soft lavender
    };
    private const int SparkleSpawnIntervalMs = 340;
    private const int MaxActiveSparkles = 14;

    /// <summary>
    /// Spawns a wave of small particles — stars and dots — capped at
    /// <see cref="MaxActiveSparkles"/> live particles on the canvas.
    /// </summary>
    private void SpawnSparkleWave(bool isWarm, int count, bool isInitialBurst)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 20 || h <= 20)
        {
            return;
        }

        // Large windows start near the top-left corner, squashed ones at the
        // left edge, and all others at the top center.
        var isLargeWindow = w >= 240 && h >= 240;
        var isSquashed = w > h && h < 120;
        var startX = isLargeWindow ? 26.0 : (isSquashed ? 20.0 : w * 0.5);
        var startY = isLargeWindow ? 24.0 : (isSquashed ? h * 0.5 : 20.0);

        var palette = isWarm ? WarmSparkleBrushes : NebulaSparkleBrushes;
        // Every child of the canvas counts toward the cap. Example: 10 live particles leave 4
        // slots, so a 9-particle burst spawns 4.
        var available = Math.Max(0, MaxActiveSparkles - PetFxCanvas.Children.Count);
        var toSpawn = Math.Min(count, available);

        for (var i = 0; i < toSpawn; i++)
        {
            // With i % 3, indices 0 and 1 are stars and 2 is a dot. Waves of one or two particles
            // are therefore stars only.
            var usePathStar = i % 3 != 2; // two bright stars, one tiny dot
            FrameworkElement particle;
            double size;
            if (usePathStar)
            {
                // Stars are 5.2–9.5 px.
                size = 5.2 + _rng.NextDouble() * 4.3;
                var brush = palette[_rng.Next(palette.Length)];
                particle = new System.Windows.Shapes.Path
                {
                    Data = FourPointStarGeometry,
                    Width = size,
                    Height = size,
                    Stretch = Stretch.Uniform,
                    Fill = brush,
                    IsHitTestVisible = false,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                };
            }
            else
            {
                // Dots are 2.6–4.8 px.
                size = 2.6 + _rng.NextDouble() * 2.2;
                var brush = palette[_rng.Next(palette.Length)];
                particle = new System.Windows.Shapes.Ellipse
                {
                    Width = size,
                    Height = size,
                    Fill = brush,
                    IsHitTestVisible = false,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                };
            }

            // Jitters the origin by -3 to +7 px horizontally and -4 to +6 px vertically.
            var originX = startX + (_rng.NextDouble() * 10 - 3);
            var originY = startY + (_rng.NextDouble() * 10 - 4);

            double targetX;
            double targetY;
            if (isLargeWindow)
            {
                // Fan out from the corner at an angle between -10° and 78°.
                var angle = (-10 + _rng.NextDouble() * 88) * Math.PI / 180;
                // Distance is 36–108 px for a burst and 28–82 px for follow-ups.
                var distance = (isInitialBurst ? 36 : 28) + _rng.NextDouble() * (isInitialBurst ? 72 : 54);
                targetX = Math.Cos(angle) * distance;
                targetY = Math.Sin(angle) * distance;
            }
            else if (isSquashed)
            {
                // Squashed windows send particles rightward and keep the vertical
                // drift small so the bubble's clip never erases the feedback.
                var minimumTravel = isInitialBurst ? 34 : 24;
                // Rightward travel is 34–120 px for a burst and 24–86 px otherwise.
                targetX = minimumTravel + _rng.NextDouble() *
                    (isInitialBurst ? 86 : 62);
                // Vertical drift is ±min(12, 0.28h). Example: h=30 gives ±8.4.
                targetY = (_rng.NextDouble() * 2 - 1) * Math.Min(12, h * 0.28);
            }
            else
            {
                var horizontalRange = Math.Min(30, w * 0.34);
                targetX = (_rng.NextDouble() * 2 - 1) * horizontalRange;

                // Initial burst travels farther; follow-ups drift a shorter distance.
                targetY = (isInitialBurst ? 28 : 22) + _rng.NextDouble() * (isInitialBurst ? 68 : 48);
            }

            // Clamps the landing spot to an 8 px horizontal and 6 px vertical margin, then
            // recomputes the deltas so the animation ends there. Example: w=200, size 8, origin
            // 100, target +150 gives 184 and a delta of 84.
            var finalX = Math.Max(8, Math.Min(w - size - 8, originX + targetX));
            var finalY = Math.Max(6, Math.Min(h - size - 6, originY + targetY));
            var actualDeltaX = finalX - originX;
            var actualDeltaY = finalY - originY;

            Canvas.SetLeft(particle, originX - size * 0.50);
            Canvas.SetTop(particle, originY - size * 0.50);
            // Invisible until its delayed opacity animation begins.
            particle.Opacity = 0;

            var scale = new ScaleTransform(0.35, 0.35);
            var rotate = new RotateTransform(_rng.NextDouble() * 45);
            var translate = new TranslateTransform(0, 0);

            // Translate is added last so the drift stays in canvas pixels and is not scaled or
            // rotated with the particle.
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(rotate);
            group.Children.Add(translate);
            particle.RenderTransform = group;

            PetFxCanvas.Children.Add(particle);

            // Random.Next's upper bound is exclusive. A burst gets a 0–259 ms delay and 980–1419
            // ms travel; follow-ups get 0–119 ms and 1080–1519 ms.
            var popDelayMs = isInitialBurst
                ? _rng.Next(0, 260)
                : _rng.Next(0, 120);
            var travelMs = (isInitialBurst ? 980 : 1080) + _rng.Next(0, 440);
            var popDelay = TimeSpan.FromMilliseconds(popDelayMs);
            var travelTime = TimeSpan.FromMilliseconds(travelMs);

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            var translateX = new DoubleAnimation(0, actualDeltaX, travelTime)
            {
                BeginTime = popDelay,
                EasingFunction = ease,
            };
            var translateY = new DoubleAnimation(
                0,
                actualDeltaY,
                travelTime)
            {
                BeginTime = popDelay,
                EasingFunction = ease,
            };

            translate.BeginAnimation(TranslateTransform.XProperty, translateX);
            translate.BeginAnimation(TranslateTransform.YProperty, translateY);

            // Gentle rotation roll as the particle travels
            var direction = _rng.Next(2) == 0 ? 1.0 : -1.0;
            // The roll is 55–130° in a random direction.
            var rotateDelta = direction * (55 + _rng.NextDouble() * 75);
            rotate.BeginAnimation(
                RotateTransform.AngleProperty,
                new DoubleAnimation(rotate.Angle, rotate.Angle + rotateDelta, travelTime)
                {
                    BeginTime = popDelay,
                });

            var scaleAnim = new DoubleAnimationUsingKeyFrames
            {
                BeginTime = popDelay,
            };
            // One key-frame animation drives both axes, so scale stays uniform. The peak is 1.08
            // at 24% of travel; example: 1200 ms gives 288 ms.
            scaleAnim.KeyFrames.Add(
                new EasingDoubleKeyFrame(
                    1.08,
                    KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(travelMs * 0.24)),
                    new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 }));
            scaleAnim.KeyFrames.Add(
                new EasingDoubleKeyFrame(
                    0.55,
                    KeyTime.FromTimeSpan(travelTime),
                    new SineEase { EasingMode = EasingMode.EaseIn }));

            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);

            var peakOpacity = 0.78 + _rng.NextDouble() * 0.18;

            var opacityAnim = new DoubleAnimationUsingKeyFrames
            {
                BeginTime = popDelay,
            };

            // Key times are relative to the animation start, after BeginTime. Example at 1200 ms:
            // peak at 216 ms, 82% of peak at 744 ms, zero at 1200 ms.
            opacityAnim.KeyFrames.Add(
                new EasingDoubleKeyFrame(
                    peakOpacity,
                    KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(travelMs * 0.18)),
                    new CubicEase { EasingMode = EasingMode.EaseOut }));

            opacityAnim.KeyFrames.Add(
                new EasingDoubleKeyFrame(
                    peakOpacity * 0.82,
                    KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(travelMs * 0.62)),
                    new SineEase { EasingMode = EasingMode.EaseInOut }));

            opacityAnim.KeyFrames.Add(
                new EasingDoubleKeyFrame(
                    0,
                    KeyTime.FromTimeSpan(travelTime),
                    new QuadraticEase { EasingMode = EasingMode.EaseIn }));

            // Only the opacity animation removes the particle. It ends together with travel, and
            // removal frees a slot under MaxActiveSparkles.
            opacityAnim.Completed += (_, _) =>
            {
                PetFxCanvas.Children.Remove(particle);
            };

            particle.BeginAnimation(OpacityProperty, opacityAnim);
        }
    }

    private void RescheduleMilestoneReleaseTimer()
    {
        _milestoneReleaseTimer.Stop();
        // Sets only when the first idle check runs; the tick asks the bus and re-arms as needed.
        _milestoneReleaseTimer.Interval = TimeSpan.FromMilliseconds(10100);
        _milestoneReleaseTimer.Start();
    }

    private void FadeOutSustainedMilestoneGlow()
    {
        // Both timers stop before the early return so a stray tick cannot respawn sparkles when no
        // milestone is playing.
        _milestoneReleaseTimer.Stop();
        _sparkleSpawnTimer.Stop();

        if (!_isPlayingMilestoneGlow)
        {
            return;
        }

        // Flags clear at once, not on completion, so steps and copy flashes are accepted during
        // the 1.4 s fade. Their own generation bump then cancels this cleanup.
        var generation = ++_animationGeneration;
        _isPlayingMilestoneGlow = false;
        _activeSustainedMilestone = null;

        // Gentle fade (1.4s, quintic ease-in-out). Once the layer has faded,
        // the rotation stops and the sparkle canvas is cleared so no orphan
        // particles linger after the sustain has ended.
        var fadeOut = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(1400))
        {
            EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseInOut },
        };
        fadeOut.Completed += (_, _) =>
        {
            if (generation == _animationGeneration)
            {
                _currentAngle = ReadLiveAngle();
                _gradientRotate.BeginAnimation(RotateTransform.AngleProperty, null);
                PetFxCanvas.Children.Clear();
                GlowRoot.Visibility = Visibility.Collapsed;
                // Restores the non-milestone rim thickness now that the flag is cleared.
                SyncClipAndSpread();
            }
        };
        GlowRoot.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void StopAndHide()
    {
        _stepIdleTimer.Stop();
        _milestoneReleaseTimer.Stop();
        _sparkleSpawnTimer.Stop();
        ++_animationGeneration;
        _isPlayingContinuousStep = false;
        _isStepFadingOut = false;
        _isPlayingMilestoneGlow = false;
        _activeSustainedMilestone = null;
        // The opacity animation is cleared before the local value is set; while an animation is
        // attached it overrides the local 0.
        GlowRoot.BeginAnimation(OpacityProperty, null);
        _gradientRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        PetFxCanvas.Children.Clear();
        // Set after the animation is cleared so the next fade-in starts from 0.
        GlowRoot.Opacity = 0;
        GlowRoot.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// All five surfaces share one brush instance, so the single rotation turns them all together.
    /// </summary>
    private void ApplyBrush(LinearGradientBrush brush)
    {
        TopGlow.Fill = brush;
        BottomGlow.Fill = brush;
        LeftGlow.Fill = brush;
        RightGlow.Fill = brush;
        RimBorder.BorderBrush = brush;
    }

    /// <summary>
    /// Create a prism brush driven by the shared rotate transform, so one
    /// rotation animation turns every brush that uses it.
    /// </summary>
    private static LinearGradientBrush BuildPrismBrush(
        RotateTransform rotateTransform,
        params (Color, double)[] stops)
    {
        // A diagonal gradient; the RelativeTransform spins it around the element center.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint   = new Point(1, 1),
            RelativeTransform = rotateTransform,
        };
        foreach (var (color, offset) in stops)
        {
            brush.GradientStops.Add(new GradientStop(color, offset));
        }
        return brush;
    }

    /// <summary>
    /// Four-point star on a 10×10 coordinate grid. Built once and
    /// shared by every sparkle — Path never mutates its Geometry at runtime.
    /// </summary>
    private static Geometry CreateFrozenStarGeometry()
    {
        var geometry = Geometry.Parse(
            "M 5,0 C 5.35,3.55 6.45,4.65 10,5 C 6.45,5.35 5.35,6.45 5,10 C 4.65,6.45 3.55,5.35 0,5 C 3.55,4.65 4.65,3.55 5,0 Z");
        // Frozen so one static instance can be shared by every Path.
        geometry.Freeze();
        return geometry;
    }

    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
