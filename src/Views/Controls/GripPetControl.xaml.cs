/*
 * Animates a pet image on a grip. It chooses a state from the drag flag, timed deadline fields,
 * hunger and idle time, then plays that state's frames with bounce, tilt and scale effects.
 * Property changes, Loaded and visibility events, mouse input and activity-bus events all lead
 * into WakeUp or SyncStateAndPlayback. Those pick the desired state through ResolveDesiredState,
 * swap the frame list and start or stop the frame timer. OnFrameTick advances frames, crossfades
 * Full and Satisfied back to the idle image, and calls SyncStateAndPlayback again when the desired
 * state changes. A one-shot rest timer moves Idle to Sleep and Sleep to Hungry while the frame
 * timer is stopped, and a non-null PreviewState overrides all of it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CynoTra.Models;
using CynoTra.Native;

namespace CynoTra.Views.Controls {
    public partial class GripPetControl : UserControl {
        /// <summary>
        /// After any activity, Idle animates for 10 s and then freezes on its first frame. After
        /// 600 s without activity, Idle becomes Sleep.
        /// </summary>
        public const long IdleActiveMs = 10000;
        public const long IdleSleepMs = 600000;
        /// <summary>
        /// Full and Satisfied hold for 60 s. During the last 25 s of a hold, the pet crossfades
        /// toward the static idle frame.
        /// </summary>
        public const long MoodHoldDurationMs = 60000;
        public const long MoodFadeWindowMs = 25000;
        /// <summary>
        /// These set how long the short timed states last after WakeUp triggers them.
        /// </summary>
        private const long ReactDurationMs = 2200;
        private const long FeedDurationMs = 2600;
        private const long PetDurationMs = 2400;

        public static readonly DependencyProperty PetProperty = DependencyProperty.Register(
            nameof(Pet),
            typeof(GripPetDefinition),
            typeof(GripPetControl),
            new PropertyMetadata(null, OnPetChanged));

        public static readonly DependencyProperty IsHorizontalGripProperty = DependencyProperty.Register(
            nameof(IsHorizontalGrip),
            typeof(bool),
            typeof(GripPetControl),
            new PropertyMetadata(false, OnAppearanceChanged));

        public static readonly DependencyProperty PetSizeProperty = DependencyProperty.Register(
            nameof(PetSize),
            typeof(double),
            typeof(GripPetControl),
            new PropertyMetadata(24.0, OnAppearanceChanged));

        public static readonly DependencyProperty AlwaysAnimateProperty = DependencyProperty.Register(
            nameof(AlwaysAnimate),
            typeof(bool),
            typeof(GripPetControl),
            new PropertyMetadata(false, OnAppearanceChanged));

        /// <summary>
        /// When PreviewState is non-null, it forces that state, shows an arrow cursor, keeps the
        /// control off the bus and disables mood crossfades.
        /// </summary>
        public static readonly DependencyProperty PreviewStateProperty = DependencyProperty.Register(
            nameof(PreviewState),
            typeof(GripPetState?),
            typeof(GripPetControl),
            new PropertyMetadata(null, OnPreviewStateChanged));

        /// <summary>
        /// _timer drives frame ticks at Render priority. _restTimer is one-shot and only fires for
        /// Idle→Sleep or Sleep→Hungry changes while no frames are playing.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private readonly DispatcherTimer _restTimer;
        private GripPetState _currentState = GripPetState.Idle;
        private int _frameIndex;
        private double _bounceAmp;
        /// <summary>
        /// All time fields are Unix milliseconds from NowMs. A timed state is active only while now
        /// is below its deadline.
        /// </summary>
        private long _lastActivityUtcMs;
        private long _idleAnimateUntilUtcMs;
        private long _reactUntilUtcMs;
        private long _feedUntilUtcMs;
        private long _petUntilUtcMs;
        private long _fullUntilUtcMs;
        private long _satisfiedUntilUtcMs;
        private bool _isDragging;
        /// <summary>
        /// An empty _activeFrames forces SyncStateAndPlayback to reload frames even when the state
        /// has not changed.
        /// </summary>
        private GripPetRenderedStateSet _stateSet = GripPetRenderedStateSet.Empty;
        private IReadOnlyList<GripPetRenderedFrame> _activeFrames = Array.Empty<GripPetRenderedFrame>();
        private static void OnPetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { if (d is GripPetControl c) c.RebuildVisual(); }
        /// <summary>
        /// Size and orientation changes resize the images and re-sync without restarting the
        /// current frame sequence.
        /// </summary>
        private static void OnAppearanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { if (d is GripPetControl c) { c.SyncSizingAndDots(); c.SyncStateAndPlayback(false); } }
        /// <summary>
        /// The cursor and bus subscription follow the new preview value, the excited states get a
        /// scale pop, and a forced reset shows the preview from its first frame.
        /// </summary>
        private static void OnPreviewStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (!(d is GripPetControl c)) return;
            c.ApplyInteractiveCursor();
            c.SubscribeBus();
            if (c.PreviewState is GripPetState.React or GripPetState.Feed or GripPetState.Pet or GripPetState.Full or GripPetState.Satisfied)
                c.PlayPopSpring();
            c.SyncStateAndPlayback(true);
        }

        public GripPetControl() {
            InitializeComponent();
            _timer = new DispatcherTimer(DispatcherPriority.Render);
            _timer.Tick += OnFrameTick;
            _restTimer = new DispatcherTimer(DispatcherPriority.Background);
            // The rest timer stops itself before re-resolving. ScheduleNextRestTransition arms it
            // again if another rest change is due.
            _restTimer.Tick += (_, _) => { _restTimer.Stop(); SyncStateAndPlayback(false); };
            _lastActivityUtcMs = NowMs();
            // Construction counts as activity, so a new control animates Idle for its first 10 s.
            _idleAnimateUntilUtcMs = _lastActivityUtcMs + IdleActiveMs;
            // When the control is hidden, both timers stop and a static frame is shown. Showing it
            // again resumes through the normal sync.
            IsVisibleChanged += (_, _) => { if (IsVisible) SyncStateAndPlayback(false); else PauseToStatic(); };
            Loaded += (_, _) => { ApplyInteractiveCursor(); SubscribeBus(); SyncStateAndPlayback(false); };
            // Unsubscribing on Unloaded stops bus events from reaching a control that is no longer
            // in the tree.
            Unloaded += (_, _) => { UnsubscribeBus(); _timer.Stop(); _restTimer.Stop(); };
            MouseEnter += (_, _) => {
                // Hovering resets the sleep clock and reopens the 10 s idle window. It is ignored
                // while hungry or during a Full or Satisfied hold, so hovering cannot cut those
                // short.
                var n = NowMs(); if (PreviewState == null && !GripPetActivityBus.IsHungryAt(n) && n >= _fullUntilUtcMs && n >= _satisfiedUntilUtcMs) WakeUp();
            };
            // The wheel is handled here so it does not also scroll a parent. It is ignored in
            // preview mode or when the pet has no frames.
            PreviewMouseWheel += (_, e) => { if (PreviewState != null || !_stateSet.HasAnyFrames) return; GripPetActivityBus.PulsePet(); e.Handled = true; };
        }

        public GripPetDefinition Pet { get => (GripPetDefinition)GetValue(PetProperty); set => SetValue(PetProperty, value); }
        public bool IsHorizontalGrip { get => (bool)GetValue(IsHorizontalGripProperty); set => SetValue(IsHorizontalGripProperty, value); }
        public double PetSize { get => (double)GetValue(PetSizeProperty); set => SetValue(PetSizeProperty, value); }
        public bool AlwaysAnimate { get => (bool)GetValue(AlwaysAnimateProperty); set => SetValue(AlwaysAnimateProperty, value); }
        public GripPetState? PreviewState { get => (GripPetState?)GetValue(PreviewStateProperty); set => SetValue(PreviewStateProperty, value); }

        private void ApplyInteractiveCursor() {
            if (PreviewState != null) { Cursor = System.Windows.Input.Cursors.Arrow; return; }
            // If the helper returns null, the Hand cursor is used instead.
            Cursor = Win32CursorHelper.GetSharedTranslucentDotCursor() ?? System.Windows.Input.Cursors.Hand;
        }

        private void SubscribeBus() {
            // Removing the handlers first makes repeated calls from Loaded and from preview
            // changes attach each handler once at most. With a preview set, the control ends up
            // detached.
            GripPetActivityBus.StateTriggered -= OnBusStateTriggered;
            GripPetActivityBus.DragStateChanged -= OnBusDragStateChanged;
            if (PreviewState == null) {
                GripPetActivityBus.StateTriggered += OnBusStateTriggered;
                GripPetActivityBus.DragStateChanged += OnBusDragStateChanged;
            }
        }

        private void UnsubscribeBus() {
            GripPetActivityBus.StateTriggered -= OnBusStateTriggered;
            GripPetActivityBus.DragStateChanged -= OnBusDragStateChanged;
        }

        private void OnBusStateTriggered(GripPetState triggeredState) {
            // Bus events may arrive off the UI thread. This re-posts the same call to the
            // dispatcher and returns, and the re-posted call then passes the check.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => OnBusStateTriggered(triggeredState))); return; }
            if (PreviewState != null) return;
            WakeUp(triggeredState);
        }

        private void OnBusDragStateChanged(bool dragging) {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => OnBusDragStateChanged(dragging))); return; }
            if (PreviewState != null) return;
            // The drag flag outranks every timed state in ResolveDesiredState. The forced reset
            // makes the drag frames start from the beginning.
            _isDragging = dragging;
            _lastActivityUtcMs = NowMs();
            SyncStateAndPlayback(true);
        }

        /// <summary>
        /// `animate` becomes the forceResetFrame flag. Repeated Full, Satisfied or Pet triggers
        /// while that state is still active only extend the deadline, without restarting frames or
        /// the scale animation. Feed and React always restart.
        /// </summary>
        public void WakeUp(GripPetState trigger = GripPetState.Idle) {
            var now = NowMs();
            _lastActivityUtcMs = now;
            var animate = trigger is GripPetState.React or GripPetState.Feed or GripPetState.Pet or GripPetState.Full or GripPetState.Satisfied;
            if (trigger == GripPetState.Full) {
                // This is true only if the pet is still showing Full with time left. Expired or
                // other states count as a fresh Full.
                var alreadyFull = _currentState == GripPetState.Full && now < _fullUntilUtcMs;
                _fullUntilUtcMs = now + MoodHoldDurationMs;
                // Closing the idle window means that when the hold ends, Idle freezes on its
                // static frame immediately instead of animating.
                _idleAnimateUntilUtcMs = now;
                if (!alreadyFull) PlayFeedFullBounce();
                else animate = false;
            } else if (trigger == GripPetState.Satisfied) {
                var alreadySatisfied = _currentState == GripPetState.Satisfied && now < _satisfiedUntilUtcMs;
                _satisfiedUntilUtcMs = now + MoodHoldDurationMs;
                _idleAnimateUntilUtcMs = now;
                if (!alreadySatisfied) PlayPetSatisfiedSwell();
                else animate = false;
            } else if (trigger == GripPetState.Feed) {
                _feedUntilUtcMs = now + FeedDurationMs;
                _idleAnimateUntilUtcMs = now + IdleActiveMs;
                PlayPopSpring(1.16);
            } else if (trigger == GripPetState.Pet) {
                var alreadyPetting = _currentState == GripPetState.Pet && now < _petUntilUtcMs;
                _petUntilUtcMs = now + PetDurationMs;
                _idleAnimateUntilUtcMs = now + IdleActiveMs;
                if (!alreadyPetting) PlayPopSpring(1.10);
                else animate = false;
            } else if (trigger == GripPetState.React) {
                _reactUntilUtcMs = now + ReactDurationMs;
                _idleAnimateUntilUtcMs = now + IdleActiveMs;
                PlayPopSpring(1.13);
            } else {
                _idleAnimateUntilUtcMs = now + IdleActiveMs;
            }
            SyncStateAndPlayback(animate);
        }

        /// <summary>
        /// Returns 0 until the last 25 s of a mood, then rises with a smoothstep curve to 1 at the
        /// deadline. For example, 20000 ms left gives linear 0.2, and 0.04 × 2.6 = 0.104. 12500 ms
        /// left gives 0.5.
        /// </summary>
        public static double ComputeMoodFadeProgress(long nowUtcMs, long moodUntilUtcMs) {
            // `window` is a double, so `timeLeft / window` is a fractional division rather than an
            // integer one.
            const double window = MoodFadeWindowMs;
            var timeLeft = moodUntilUtcMs - nowUtcMs;
            if (timeLeft >= window) return 0;
            if (timeLeft <= 0) return 1;
            var linear = 1 - timeLeft / window;
            return linear * linear * (3 - 2 * linear);
        }

        /// <summary>
        /// Starts at the peak scale and springs back to 1 over 240 ms, with BackEase overshooting
        /// slightly past 1. The same animation drives both axes, so scaling stays uniform, and it
        /// replaces any scale animation already running.
        /// </summary>
        private void PlayPopSpring(double peakScale = 1.13) {
            if (!IsVisible || PetImage.Visibility != Visibility.Visible) return;
            var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.45 };
            var anim = new DoubleAnimation(peakScale, 1.0, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease };
            PopScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            PopScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }

        /// <summary>
        /// The Full bounce starts from the current scale value. It makes two quick swells to 1.22,
        /// dips to about 0.98, swells again to 1.28 at 1020 ms, and settles at 1 by 1360 ms.
        /// </summary>
        private void PlayFeedFullBounce() {
            if (!IsVisible || PetImage.Visibility != Visibility.Visible) return;
            var anim = new DoubleAnimationUsingKeyFrames();
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.22, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120)), new CubicEase { EasingMode = EasingMode.EaseOut }));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(0.95, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.22, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400)), new CubicEase { EasingMode = EasingMode.EaseOut }));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(0.96, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(560)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(0.98, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(820))));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.28, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1020)), new CubicEase { EasingMode = EasingMode.EaseOut }));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1360)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            PopScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            PopScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }

        /// <summary>
        /// The Satisfied swell is slower and softer: peaks of 1.16 and 1.13, settling at 1 by 1780
        /// ms.
        /// </summary>
        private void PlayPetSatisfiedSwell() {
            if (!IsVisible || PetImage.Visibility != Visibility.Visible) return;
            var anim = new DoubleAnimationUsingKeyFrames();
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.16, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(360)), new SineEase { EasingMode = EasingMode.EaseOut }));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.02, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(760)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.13, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1240)), new SineEase { EasingMode = EasingMode.EaseOut }));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1780)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            PopScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            PopScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }

        /// <summary>
        /// Picks hungry, then sleep, then idle using the same rules as ResolveDesiredState without
        /// the timed states. It leaves _currentState and _activeFrames untouched.
        /// </summary>
        private void PauseToStatic() {
            _timer.Stop();
            _restTimer.Stop();
            _frameIndex = 0;
            ResetTransforms();
            HideMoodCrossfadeUnderlay();
            var now = NowMs();
            var frames = GripPetActivityBus.IsHungryAt(now) ? _stateSet.Hungry : (now - _lastActivityUtcMs >= IdleSleepMs ? _stateSet.Sleep : _stateSet.Idle);
            if (frames.Count > 0) PetImage.Source = frames[0].Image;
        }

        /// <summary>
        /// Ends any mood crossfade by hiding the idle-frame image and restoring PetImage to full
        /// opacity.
        /// </summary>
        private void HideMoodCrossfadeUnderlay() {
            StaticAwakeImage.Visibility = Visibility.Collapsed;
            PetImage.Opacity = 1;
        }

        private void ResetTransforms() {
            BounceTransform.Y = 0;
            TiltTransform.Angle = 0;
            // Passing null removes the running animations. Without that step, the animated values
            // would keep overriding the local values of 1 set below.
            PopScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            PopScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            PopScaleTransform.ScaleX = 1;
            PopScaleTransform.ScaleY = 1;
        }

        private void RebuildVisual() {
            _timer.Stop();
            _restTimer.Stop();
            _frameIndex = 0;
            ResetTransforms();
            HideMoodCrossfadeUnderlay();
            var pet = Pet;
            // A null pet gives a bounce amplitude of 0, which turns off the idle bob.
            _bounceAmp = pet?.BouncePx ?? 0;
            _stateSet = GripPetRenderer.RenderStateSet(pet);
            // The old pet's frames are dropped, so a control hidden now starts the new pet's
            // frames when it shows again instead of playing on the old ones.
            _activeFrames = Array.Empty<GripPetRenderedFrame>();
            // With no frames, both images are cleared and SyncSizingAndDots shows the grip dots
            // instead.
            if (!_stateSet.HasAnyFrames) {
                PetImage.Source = null;
                StaticAwakeImage.Source = null;
                PetImage.Visibility = Visibility.Collapsed;
                StaticAwakeImage.Visibility = Visibility.Collapsed;
                SyncSizingAndDots();
                return;
            }
            // The "pixel" mode, compared case-insensitively, uses nearest-neighbour scaling so
            // hard pixel edges survive resizing.
            var scaleMode = string.Equals(pet?.Mode, "pixel", StringComparison.OrdinalIgnoreCase) ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality;
            RenderOptions.SetBitmapScalingMode(PetImage, scaleMode);
            RenderOptions.SetBitmapScalingMode(StaticAwakeImage, scaleMode);
            DotsVerticalPath.Visibility = Visibility.Collapsed;
            DotsHorizontalText.Visibility = Visibility.Collapsed;
            PetImage.Visibility = Visibility.Visible;
            SyncSizingAndDots();
            // A new pet counts as activity and starts with a fresh 10 s idle window.
            _lastActivityUtcMs = NowMs();
            _idleAnimateUntilUtcMs = _lastActivityUtcMs + IdleActiveMs;
            SyncStateAndPlayback(true);
        }

        /// <summary>
        /// States are checked in priority order: preview, drag, Full, Satisfied, Feed, Pet, React,
        /// then hunger and sleep unless AlwaysAnimate is set, and finally Idle. For example, a Pet
        /// trigger during a Full hold still shows Full until that deadline passes.
        /// </summary>
        private GripPetState ResolveDesiredState(long now) {
            if (PreviewState != null) return PreviewState.Value;
            if (_isDragging) return GripPetState.Drag;
            if (now < _fullUntilUtcMs) return GripPetState.Full;
            if (now < _satisfiedUntilUtcMs) return GripPetState.Satisfied;
            if (now < _feedUntilUtcMs) return GripPetState.Feed;
            if (now < _petUntilUtcMs) return GripPetState.Pet;
            if (now < _reactUntilUtcMs) return GripPetState.React;
            if (!AlwaysAnimate) { if (GripPetActivityBus.IsHungryAt(now)) return GripPetState.Hungry; if (now - _lastActivityUtcMs >= IdleSleepMs) return GripPetState.Sleep; }
            return GripPetState.Idle;
        }

        /// <summary>
        /// Idle waits for IdleSleepMs since the last activity. Sleep waits for the bus hunger
        /// threshold since the bus's last interaction. For example, last activity 590000 ms ago
        /// gives 10000 + 250 = 10250 ms. The extra 250 ms ensures the threshold has passed when the
        /// timer fires, the minimum wait is 1 s, and no timer is armed if the time is already up.
        /// </summary>
        private void ScheduleNextRestTransition(long now, GripPetState currentState) {
            _restTimer.Stop();
            if (PreviewState != null || AlwaysAnimate || !IsVisible) return;
            long msUntil;
            if (currentState == GripPetState.Idle) msUntil = IdleSleepMs - (now - _lastActivityUtcMs);
            else if (currentState == GripPetState.Sleep) msUntil = GripPetActivityBus.HungryThresholdMs - (now - GripPetActivityBus.LastInteractionUtcMs);
            else return;
            if (msUntil <= 0) return;
            _restTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1000, msUntil + 250));
            _restTimer.Start();
        }

        /// <summary>
        /// This is the central re-sync. It is a no-op that stops both timers when there are no
        /// frames or the control is hidden.
        /// </summary>
        private void SyncStateAndPlayback(bool forceResetFrame) {
            if (!_stateSet.HasAnyFrames || !IsVisible) { _timer.Stop(); _restTimer.Stop(); return; }
            var now = NowMs();
            var desired = ResolveDesiredState(now);
            if (desired != _currentState || _activeFrames.Count == 0 || forceResetFrame) {
                _currentState = desired;
                _activeFrames = _stateSet.GetFrames(desired);
                _frameIndex = 0;
                if (_activeFrames.Count > 0) PetImage.Source = _activeFrames[0].Image;
                // Full and Satisfied keep the crossfade image because OnFrameTick updates it each
                // tick.
                if (_currentState is GripPetState.Full or GripPetState.Satisfied) { /* overlay maintained in tick */ } else HideMoodCrossfadeUnderlay();
            }
            if (_activeFrames.Count == 0) { _timer.Stop(); return; }
            // Idle past its animation window freezes on the first idle frame, stops the frame
            // timer and arms the rest timer toward Sleep.
            if (PreviewState == null && !AlwaysAnimate && _currentState == GripPetState.Idle && now >= _idleAnimateUntilUtcMs) { _timer.Stop(); ResetTransforms(); HideMoodCrossfadeUnderlay(); if (_stateSet.Idle.Count > 0) PetImage.Source = _stateSet.Idle[0].Image; ScheduleNextRestTransition(now, GripPetState.Idle); return; }
            // Single-frame Sleep or Hungry needs no ticks. Only Sleep arms a further rest change,
            // toward Hungry.
            if ((_currentState == GripPetState.Sleep || _currentState == GripPetState.Hungry) && _activeFrames.Count <= 1) { _timer.Stop(); ResetTransforms(); HideMoodCrossfadeUnderlay(); ScheduleNextRestTransition(now, _currentState); return; }
            _restTimer.Stop();
            // With AlwaysAnimate, a single frame with no bounce outside drag has nothing to move,
            // so the timer is stopped. Timed states outside a preview keep it, since its tick is
            // what ends them.
            if (_activeFrames.Count <= 1 && _bounceAmp <= 0.01 && _currentState != GripPetState.Drag && (PreviewState != null || _currentState == GripPetState.Idle) && AlwaysAnimate) { _timer.Stop(); ResetTransforms(); return; }
            // A single frame ticks every 110 ms for motion. Every interval is floored at 35 ms.
            var frameMs = _activeFrames.Count <= 1 ? 110 : _activeFrames[_frameIndex].DelayMs;
            _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(35, frameMs));
            if (!_timer.IsEnabled) _timer.Start();
        }

        /// <summary>
        /// The pet is never sized below 14 px.
        /// </summary>
        private void SyncSizingAndDots() {
            var s = Math.Max(14, PetSize);
            PetImage.Width = s; PetImage.Height = s;
            StaticAwakeImage.Width = s; StaticAwakeImage.Height = s;
            // The dots appear only when there are no frames, as a path for a vertical grip or as
            // text for a horizontal one.
            if (!_stateSet.HasAnyFrames) {
                DotsVerticalPath.Visibility = IsHorizontalGrip ? Visibility.Collapsed : Visibility.Visible;
                DotsHorizontalText.Visibility = IsHorizontalGrip ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void OnFrameTick(object? sender, EventArgs e) {
            if (!_stateSet.HasAnyFrames || !IsVisible) { _timer.Stop(); return; }
            var now = NowMs();
            var desired = ResolveDesiredState(now);
            // Moving from Full or Satisfied to Idle counts as activity with the idle window
            // already closed, so the pet settles on its static frame.
            if (desired != _currentState) { if (_currentState is GripPetState.Full or GripPetState.Satisfied && desired == GripPetState.Idle) { _lastActivityUtcMs = now; _idleAnimateUntilUtcMs = now; } SyncStateAndPlayback(true); return; }
            // Idle window expiry is noticed on a tick and handed to SyncStateAndPlayback, which
            // freezes the image.
            if (PreviewState == null && !AlwaysAnimate && _currentState == GripPetState.Idle && now >= _idleAnimateUntilUtcMs) { SyncStateAndPlayback(false); return; }
            if (_activeFrames.Count == 0) { _timer.Stop(); return; }

            double fadeK = 0;
            if (PreviewState == null && _currentState is GripPetState.Full or GripPetState.Satisfied) {
                var moodEnd = _currentState == GripPetState.Full ? _fullUntilUtcMs : _satisfiedUntilUtcMs;
                fadeK = ComputeMoodFadeProgress(now, moodEnd);
                // Above a fade of 0.005, the idle frame is shown and PetImage fades by fadeK. For
                // example, at fadeK 0.5 the opacity is 0.5.
                if (fadeK > 0.005 && _stateSet.Idle.Count > 0) { StaticAwakeImage.Source = _stateSet.Idle[0].Image; StaticAwakeImage.Visibility = Visibility.Visible; PetImage.Opacity = Math.Max(0, 1 - fadeK); }
                else HideMoodCrossfadeUnderlay();
            } else { HideMoodCrossfadeUnderlay(); }

            if (_activeFrames.Count > 1) {
                // The frame index wraps back to 0 after the last frame, so sequences loop.
                _frameIndex = (_frameIndex + 1) % _activeFrames.Count;
                var frame = _activeFrames[_frameIndex];
                PetImage.Source = frame.Image;
                // Frames slow down as the fade progresses. At fadeK 1 a 100 ms delay becomes 235
                // ms, floored at 35 ms.
                var speedFactor = 1 + fadeK * 1.35;
                var fMs = (int)Math.Round(frame.DelayMs * speedFactor);
                _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(35, fMs));
            }
            // The phase covers one full cycle per loop of frames. For example, with 4 frames,
            // index 1 gives π/2 and sin = 1.
            var phase = (double)_frameIndex / Math.Max(1, _activeFrames.Count) * Math.PI * 2;
            // f shrinks the Full and Satisfied motion to nothing as their fade completes.
            var f = 1.0 - fadeK;
            // A negative Y raises the pet. Drag, Feed and React hop upward, while Full, Satisfied
            // and Pet dip downward, each with its own tilt range. Idle bobs at 0.75 of the bounce
            // amplitude only if that amplitude exceeds 0.01.
            if (_currentState == GripPetState.Drag) { BounceTransform.Y = -Math.Abs(Math.Sin(phase)) * Math.Max(1, _bounceAmp); TiltTransform.Angle = Math.Sin(phase) * 6.5; }
            else if (_currentState == GripPetState.Full) { BounceTransform.Y = Math.Abs(Math.Sin(phase)) * 1.0 * f; TiltTransform.Angle = Math.Sin(phase) * 3.8 * f; }
            else if (_currentState == GripPetState.Satisfied) { BounceTransform.Y = Math.Abs(Math.Sin(phase)) * 1.1 * f; TiltTransform.Angle = Math.Sin(phase) * 5.2 * f; }
            else if (_currentState == GripPetState.Feed) { BounceTransform.Y = -Math.Abs(Math.Sin(phase)) * Math.Max(1.3, _bounceAmp * 1.35); TiltTransform.Angle = Math.Sin(phase) * 3.5; }
            else if (_currentState == GripPetState.Pet) { BounceTransform.Y = Math.Abs(Math.Sin(phase)) * 0.9; TiltTransform.Angle = Math.Sin(phase) * 5.0; }
            else if (_currentState == GripPetState.React) { BounceTransform.Y = -Math.Abs(Math.Sin(phase)) * Math.Max(1.4, _bounceAmp * 1.45); TiltTransform.Angle = Math.Sin(phase) * 3.0; }
            else if (_currentState == GripPetState.Idle && _bounceAmp > 0.01) { BounceTransform.Y = -Math.Sin(phase) * _bounceAmp * 0.75; TiltTransform.Angle = 0; }
            else { BounceTransform.Y = 0; TiltTransform.Angle = 0; }
        }

        /// <summary>
        /// Every deadline field uses this same Unix-millisecond time base.
        /// </summary>
        private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
