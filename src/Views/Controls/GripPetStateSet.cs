/*
 * Holds pre-rendered animation frames for each pet state and fills missing states from other
 * states' frames, so every state gets a list. The constructor takes four required lists and
 * derives the five optional ones in a fixed order, and GetFrames maps a state to its list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using CynoTra.Models;

namespace CynoTra.Views.Controls
{
    /// <summary>
    /// 单帧快照（含显示帧时长）。
    /// </summary>
    public readonly record struct GripPetRenderedFrame(BitmapSource Image, int DelayMs);

    /// <summary>
    /// 每个情绪状态对应的单帧快照列表。
    /// </summary>
    public sealed class GripPetRenderedStateSet
    {
        public IReadOnlyList<GripPetRenderedFrame> Idle { get; }
        public IReadOnlyList<GripPetRenderedFrame> React { get; }
        public IReadOnlyList<GripPetRenderedFrame> Drag { get; }
        public IReadOnlyList<GripPetRenderedFrame> Sleep { get; }
        public IReadOnlyList<GripPetRenderedFrame> Feed { get; }
        public IReadOnlyList<GripPetRenderedFrame> Pet { get; }
        public IReadOnlyList<GripPetRenderedFrame> Hungry { get; }
        public IReadOnlyList<GripPetRenderedFrame> Full { get; }
        public IReadOnlyList<GripPetRenderedFrame> Satisfied { get; }

        /// <summary>
        /// All nine lists are empty here, because every fallback resolves to the empty Idle or
        /// Sleep arrays, so HasAnyFrames is false.
        /// </summary>
        public static readonly GripPetRenderedStateSet Empty = new(
            Array.Empty<GripPetRenderedFrame>(), Array.Empty<GripPetRenderedFrame>(),
            Array.Empty<GripPetRenderedFrame>(), Array.Empty<GripPetRenderedFrame>());

        /// <summary>是否至少有一帧。</summary>
        public bool HasAnyFrames =>
            Idle.Count > 0 || React.Count > 0 || Drag.Count > 0 || Sleep.Count > 0 ||
            Feed.Count > 0 || Pet.Count > 0 || Hungry.Count > 0 || Full.Count > 0 ||
            Satisfied.Count > 0;

        /// <summary>
        /// idle, react, drag and sleep must be non-null because their Count is read; only the last
        /// five accept null.
        /// </summary>
        public GripPetRenderedStateSet(
            IReadOnlyList<GripPetRenderedFrame> idle, IReadOnlyList<GripPetRenderedFrame> react,
            IReadOnlyList<GripPetRenderedFrame> drag, IReadOnlyList<GripPetRenderedFrame> sleep,
            IReadOnlyList<GripPetRenderedFrame>? feed = null, IReadOnlyList<GripPetRenderedFrame>? pet = null,
            IReadOnlyList<GripPetRenderedFrame>? hungry = null, IReadOnlyList<GripPetRenderedFrame>? full = null,
            IReadOnlyList<GripPetRenderedFrame>? satisfied = null)
        {
            Idle = idle;
            React = react.Count > 0 ? react : idle;
            Drag = drag.Count > 0 ? drag : idle;
            // Sleep falls back to a one-frame list holding Idle's first frame, or to an empty list
            // when Idle is empty.
            Sleep = sleep.Count > 0 ? sleep : (idle.Count > 0 ? new[] { idle[0] } : Array.Empty<GripPetRenderedFrame>());
            // These read the already-resolved React, Sleep, Feed and Pet properties, so assignment
            // order matters; given only three Idle frames, Feed, Pet, Full and Satisfied become
            // the Idle list while Hungry gets Sleep's single frame.
            Feed = feed is { Count: > 0 } ? feed : React;
            Pet = pet is { Count: > 0 } ? pet : React;
            Hungry = hungry is { Count: > 0 } ? hungry : Sleep;
            Full = full is { Count: > 0 } ? full : Feed;
            Satisfied = satisfied is { Count: > 0 } ? satisfied : Pet;
        }

        /// <summary>
        /// Idle and any unlisted state value fall to the default arm.
        /// </summary>
        public IReadOnlyList<GripPetRenderedFrame> GetFrames(GripPetState state) => state switch
        {
            GripPetState.React => React,
            GripPetState.Drag => Drag,
            GripPetState.Sleep => Sleep,
            GripPetState.Feed => Feed,
            GripPetState.Pet => Pet,
            GripPetState.Hungry => Hungry,
            GripPetState.Full => Full,
            GripPetState.Satisfied => Satisfied,
            _ => Idle
        };
    }
}
