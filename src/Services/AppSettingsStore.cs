/*
 * Holds the single in-process copy of the settings loaded from the repository, repairs
 * out-of-range values on every load and update, and writes each update back before notifying
 * listeners. Update and Reload change state under one lock and then raise SettingsChanged outside
 * it, passing the settings as they stood when the lock was left.
 */
using System;
using CynoTra.Models;

namespace CynoTra.Services
{
    /// <summary>
    /// Keeps one authoritative copy of app_settings inside the process.
    /// </summary>
    public sealed class AppSettingsStore : IAppSettingsStore
    {
        private readonly object _sync = new object();
        private readonly IClipRepository _repository;
        private AppSettings _current;

        /// <summary>
        /// Loads and repairs the settings once at construction. If LoadSettings throws, the
        /// exception leaves the constructor.
        /// </summary>
        public AppSettingsStore(IClipRepository repository)
        {
            _repository = repository;
            _current = Sanitize(_repository.LoadSettings());
        }

        public AppSettings Current
        {
            get
            {
                lock (_sync)
                {
                    return _current;
                }
            }
        }

        public event EventHandler<AppSettings> SettingsChanged;

        /// <summary>
        /// The mutator edits the held settings in place under the lock. Its changes are repaired
        /// before they are saved, so an opacity set to 3 is saved as 1. If the mutator throws,
        /// nothing is saved and no event is raised, but any edits it already made stay in place.
        /// </summary>
        public void Update(Action<AppSettings> mutator)
        {
            if (mutator == null) throw new ArgumentNullException("mutator");

            AppSettings snapshot;
            lock (_sync)
            {
                mutator(_current);
                Sanitize(_current);
                _repository.SaveSettings(_current);
                snapshot = _current;
            }

            // Copying the handler to a local means a concurrent unsubscribe cannot null it between
            // the check and the call. Handlers run after the lock is released, so other threads
            // are not kept waiting while they run.
            var changed = SettingsChanged;
            if (changed != null) changed(this, snapshot);
        }

        public void Reload()
        {
            AppSettings snapshot;
            lock (_sync)
            {
                _current = Sanitize(_repository.LoadSettings());
                snapshot = _current;
            }

            var changed = SettingsChanged;
            if (changed != null) changed(this, snapshot);
        }

        /// <summary>
        /// Turns NaN and infinite coordinates into null, which means no saved position. Finite
        /// values such as 120.5 pass through unchanged.
        /// </summary>
        public static double? SanitizeCoord(double? value)
        {
            return value == null || double.IsNaN(value.Value) || double.IsInfinity(value.Value) ? null : value;
        }

        private static AppSettings Sanitize(AppSettings settings)
        {
            settings.LastLeft = SanitizeCoord(settings.LastLeft);
            settings.LastTop = SanitizeCoord(settings.LastTop);
            settings.CompactHorizontalLeft = SanitizeCoord(settings.CompactHorizontalLeft);
            settings.CompactHorizontalTop = SanitizeCoord(settings.CompactHorizontalTop);
            settings.CompactVerticalLeft = SanitizeCoord(settings.CompactVerticalLeft);
            settings.CompactVerticalTop = SanitizeCoord(settings.CompactVerticalTop);
            settings.Language = AppLocalization.NormalizeLanguage(settings.Language);
            // A NaN opacity falls back to 0.8 before clamping to 0.25..1, because clamping NaN
            // would leave it NaN.
            settings.WindowOpacity = Math.Clamp(
                double.IsNaN(settings.WindowOpacity) ? 0.8 : settings.WindowOpacity,
                0.25,
                1d);
            settings.EdgeStripThickness = Math.Clamp(
                settings.EdgeStripThickness,
                10,
                28);
            // Out-of-range sizes are pinned to the nearest bound, so 5000 becomes 2048 and 0
            // becomes 10.
            settings.ScreenshotCacheMaxMb = Math.Clamp(
                settings.ScreenshotCacheMaxMb,
                10,
                2048);
            return settings;
        }

    }
}
