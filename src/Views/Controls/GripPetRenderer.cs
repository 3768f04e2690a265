/*
 * Turns a pet definition into frozen 96-dpi WPF bitmaps for each behavioral state, plus a
 * per-frame display delay. RenderStateSet picks a builder by the pet's mode. Each builder looks up
 * that state's frames or image in case-insensitive dictionaries, renders them, and packs nine
 * frame lists into a GripPetRenderedStateSet. In pixel and image modes a missing state borrows
 * another state's already-rendered list. The class keeps no state between calls, and any exception
 * while rendering makes the whole result GripPetRenderedStateSet.Empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CynoTra.Models;

namespace CynoTra.Views.Controls
{
    /// <summary>
    /// Pure-function rasterizer for all pet render modes.
    ///
    /// pixel      → procedural BitmapSource
    /// svg_paths  → DrawingVisual → RenderTargetBitmap
    /// image      → base64 decoded bitmap / GIF animation frames
    /// dots       → empty (caller falls back to the dot logic)
    /// </summary>
    public static class GripPetRenderer
    {
        /// <summary>
        /// Builds every state and keeps only the idle list, so the other states' work is thrown
        /// away; callers that need more than idle should call RenderStateSet once.
        /// </summary>
        public static IReadOnlyList<GripPetRenderedFrame> RenderFrames(GripPetDefinition pet)
        {
            return RenderStateSet(pet).Idle;
        }

        /// <summary>
        /// Returns Empty for a null pet, for the dots mode, for an unknown mode, and for any
        /// failure. Empty is the caller's cue to use its own dot drawing.
        /// </summary>
        public static GripPetRenderedStateSet RenderStateSet(GripPetDefinition pet)
        {
            if (pet == null || string.Equals(pet.Mode, "dots", StringComparison.OrdinalIgnoreCase))
            {
                return GripPetRenderedStateSet.Empty;
            }

            // A non-positive Fps falls back to 8 fps, which is 125 ms per frame. This base delay
            // also drives the derived delays of the other states.
            var defaultDelayMs = FpsToDelayMs(pet.Fps <= 0 ? 8 : pet.Fps);
            try
            {
                // A null Mode gets past the dots check above, then throws NullReferenceException
                // here. The catch below turns that into Empty.
                switch (pet.Mode.ToLowerInvariant())
                {
                    case "pixel":
                        return RenderPixelStateSet(pet.Pixel, defaultDelayMs);
                    case "svg_paths":
                        return RenderSvgStateSet(pet.SvgPaths, defaultDelayMs);
                    case "image":
                        return RenderImageStateSet(pet.Image, defaultDelayMs);
                    default:
                        return GripPetRenderedStateSet.Empty;
                }
            }
            catch
            {
                // Exceptions come from bad base64, from a null frame or row list, or from decoder
                // errors. Each of these drops the whole pet rather than rendering part of it.
                return GripPetRenderedStateSet.Empty;
            }
        }

        /// <summary>
        /// Fps is clamped to 0.5–24 before converting to milliseconds. For example, 8 fps gives 125
        /// ms, 30 fps clamps to 24 and gives round(41.67) = 42 ms, and 0.2 fps clamps to 0.5 and
        /// gives 2000 ms.
        /// </summary>
        private static int FpsToDelayMs(double fps)
        {
            return Math.Max(35, (int)Math.Round(1000.0 / Math.Clamp(fps, 0.5, 24)));
        }

        /// <summary>
        /// Resolve the per-state frame duration: pet.StateFps[stateName] → 1000/fps,
        /// otherwise fallback delay.
        /// </summary>
        private static int ResolveStateDelayMs(Dictionary<string, double> stateFps, GripPetState state, int fallbackDelayMs)
        {
            // A missing map, a missing key, and a non-positive fps value all leave the caller's
            // fallback delay unchanged.
            if (stateFps == null) return fallbackDelayMs;
            var key = GripPetStateNames.ToKey(state);
            foreach (var kv in stateFps)
            {
                // Keys are compared ignoring case by a linear scan. The first matching entry with
                // a positive value wins, so differently cased duplicates depend on dictionary
                // order.
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase) && kv.Value > 0)
                {
                    return FpsToDelayMs(kv.Value);
                }
            }
            return fallbackDelayMs;
        }

        /// <summary>
        /// Build a rendered state-set for a pixel pet. Missing states fall back:
        /// react/drag→idle, sleep→first idle frame, feed/pet→react, hungry→sleep,
        /// full→feed, satisfied→pet.
        /// </summary>
        private static GripPetRenderedStateSet RenderPixelStateSet(GripPetPixelData data, int defaultDelayMs)
        {
            // Zero or negative dimensions give no frames at all, because the scale and buffer
            // sizes below depend on them.
            if (data == null || data.Width <= 0 || data.Height <= 0)
            {
                return GripPetRenderedStateSet.Empty;
            }

            // Colors are stored in B, G, R, A order so they can be copied straight into a Bgra32
            // buffer.
            var rgba = new Dictionary<char, (byte B, byte G, byte R, byte A)>();
            foreach (var kv in data.Palette)
            {
                // Only the first character of each palette key is used. Two keys that share a
                // first character overwrite each other, and the later one in enumeration order
                // wins.
                if (string.IsNullOrEmpty(kv.Key))
                {
                    continue;
                }

                if (!TryParseHexColor(kv.Value, out var color))
                {
                    continue;
                }

                // Entries whose color text does not parse are skipped. Their character then draws
                // as transparent.
                rgba[kv.Key[0]] = (color.B, color.G, color.R, color.A);
            }

            // Idle comes from States["idle"] when it is present and non-empty, otherwise from the
            // top-level Frames list.
            var idleFrames = ResolveStateFrames(data.States, GripPetState.Idle, data.Frames) ?? data.Frames;
            var idle = RenderPixelFrameList(data.Width, data.Height, rgba, idleFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Idle, defaultDelayMs));
            // Without at least one idle frame nothing else is rendered. Every fallback below
            // assumes idle[0] exists.
            if (idle.Count == 0)
            {
                return GripPetRenderedStateSet.Empty;
            }

            // These calls return null for any state that has no non-empty entry. A null value
            // selects the fallback in the conditionals below.
            var reactFrames = ResolveStateFrames(data.States, GripPetState.React, null);
            var dragFrames = ResolveStateFrames(data.States, GripPetState.Drag, null);
            var sleepFrames = ResolveStateFrames(data.States, GripPetState.Sleep, null);
            var feedFrames = ResolveStateFrames(data.States, GripPetState.Feed, null);
            var petFrames = ResolveStateFrames(data.States, GripPetState.Pet, null);
            var hungryFrames = ResolveStateFrames(data.States, GripPetState.Hungry, null);
            var fullFrames = ResolveStateFrames(data.States, GripPetState.Full, null);
            var satisfiedFrames = ResolveStateFrames(data.States, GripPetState.Satisfied, null);

            // Render each declared state with its own delay (falls back to a delay derived from defaultDelayMs).
            var react = reactFrames == null
                ? idle
                : RenderPixelFrameList(data.Width, data.Height, rgba, reactFrames, ResolveStateDelayMs(data.StateFps, GripPetState.React, Math.Max(45, (int)(defaultDelayMs * 0.8))));
            var drag = dragFrames == null
                ? idle
                : RenderPixelFrameList(data.Width, data.Height, rgba, dragFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Drag, Math.Max(45, (int)(defaultDelayMs * 0.8))));
            // With the default 125 ms base, the derived delays work out to react and drag 100,
            // feed 106, pet 112, full 137 and satisfied 143. The 45 or 60 ms floors apply only
            // when the base is small. Sleep and hungry default to 1000 ms.
            var sleep = sleepFrames == null
                ? (IReadOnlyList<GripPetRenderedFrame>)new[] { idle[0] }
                : RenderPixelFrameList(data.Width, data.Height, rgba, sleepFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Sleep, 1000));
            var feed = feedFrames == null
                ? react
                : RenderPixelFrameList(data.Width, data.Height, rgba, feedFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Feed, Math.Max(45, (int)(defaultDelayMs * 0.85))));
            var pet = petFrames == null
                ? react
                : RenderPixelFrameList(data.Width, data.Height, rgba, petFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Pet, Math.Max(45, (int)(defaultDelayMs * 0.9))));
            // Fallbacks chain in this order, so a missing hungry state whose sleep state is also
            // missing ends up as the single idle frame. Likewise, full reaches react, and then
            // idle, through feed.
            var hungry = hungryFrames == null
                ? sleep
                : RenderPixelFrameList(data.Width, data.Height, rgba, hungryFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Hungry, 1000));
            var full = fullFrames == null
                ? feed
                : RenderPixelFrameList(data.Width, data.Height, rgba, fullFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Full, Math.Max(60, (int)(defaultDelayMs * 1.1))));
            var satisfied = satisfiedFrames == null
                ? pet
                : RenderPixelFrameList(data.Width, data.Height, rgba, satisfiedFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Satisfied, Math.Max(60, (int)(defaultDelayMs * 1.15))));

            // The constructor takes the lists positionally, so this argument order must match its
            // parameter order.
            return new GripPetRenderedStateSet(
                idle,
                react,
                drag,
                sleep,
                feed,
                pet,
                hungry,
                full,
                satisfied);
        }

        /// <summary>
        /// Each frame is a list of strings, one per row, and each character indexes the palette.
        /// The sprite is scaled up by a whole number to fit within 128 pixels.
        /// </summary>
        private static List<GripPetRenderedFrame> RenderPixelFrameList(int width, int height,
            Dictionary<char, (byte B, byte G, byte R, byte A)> palette, List<List<string>> frames, int delayMs)
        {
            var result = new List<GripPetRenderedFrame>();
            if (frames == null || frames.Count == 0) return result;

            // Integer division sets the scale. A 16x16 sprite scales by 8 to 128x128, a 20x12
            // sprite by 6 to 120x72, and anything wider than 128 stays at scale 1.
            var scale = Math.Max(1, 128 / Math.Max(width, height));
            var outW = width * scale;
            var outH = height * scale;
            var outStride = outW * 4;

            foreach (var rows in frames)
            {
                // A fresh zeroed buffer per frame means every unset pixel is fully transparent.
                var pixels = new byte[outStride * outH];
                // Missing rows and short strings leave transparent pixels. Extra rows and
                // characters beyond the declared size are ignored, so nothing is written outside
                // the buffer.
                var rowCount = Math.Min(height, rows.Count);
                for (var y = 0; y < rowCount; y++)
                {
                    var row = rows[y] ?? string.Empty;
                    var cols = Math.Min(width, row.Length);
                    for (var x = 0; x < cols; x++)
                    {
                        var ch = row[x];
                        // '.' and space are always transparent, even if the palette defines them,
                        // and so is any character without a palette entry.
                        if (ch == '.' || ch == ' ' || !palette.TryGetValue(ch, out var px))
                        {
                            continue;
                        }

                        // Each source pixel becomes a scale x scale block. The byte offset is
                        // row*stride + column*4, matching the Bgra32 layout.
                        for (var sy = 0; sy < scale; sy++)
                        {
                            var dy = y * scale + sy;
                            var rowOffset = dy * outStride;
                            for (var sx = 0; sx < scale; sx++)
                            {
                                var dx = x * scale + sx;
                                var off = rowOffset + dx * 4;
                                pixels[off + 0] = px.B;
                                pixels[off + 1] = px.G;
                                pixels[off + 2] = px.R;
                                pixels[off + 3] = px.A;
                            }
                        }
                    }
                }

                // The stride passed here must equal outW*4, the same value used to fill the
                // buffer.
                var bitmap = BitmapSource.Create(outW, outH, 96, 96, PixelFormats.Bgra32, null, pixels, outStride);
                // Freezing makes the bitmap immutable and usable from threads other than the one
                // that built it.
                bitmap.Freeze();
                result.Add(new GripPetRenderedFrame(bitmap, delayMs));
            }

            return result;
        }

        /// <summary>
        /// A state with no frames gets an empty list here rather than borrowing another state's
        /// frames. Only idle is required to be non-empty.
        /// </summary>
        private static GripPetRenderedStateSet RenderSvgStateSet(GripPetSvgData data, int defaultDelayMs)
        {
            if (data == null || data.ViewBoxWidth <= 0 || data.ViewBoxHeight <= 0)
            {
                return GripPetRenderedStateSet.Empty;
            }

            // Idle frame lists resolve the same way as in pixel mode: the idle state entry first,
            // then the top-level Frames.
            var idleFrames = ResolveStateFrames(data.States, GripPetState.Idle, data.Frames) ?? data.Frames;
            var idle = RenderSvgFrameList(data.ViewBoxWidth, data.ViewBoxHeight, idleFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Idle, defaultDelayMs));
            if (idle.Count == 0)
            {
                return GripPetRenderedStateSet.Empty;
            }

            var reactFrames = ResolveStateFrames(data.States, GripPetState.React, null);
            var dragFrames = ResolveStateFrames(data.States, GripPetState.Drag, null);
            var sleepFrames = ResolveStateFrames(data.States, GripPetState.Sleep, null);
            var feedFrames = ResolveStateFrames(data.States, GripPetState.Feed, null);
            var petFrames = ResolveStateFrames(data.States, GripPetState.Pet, null);
            var hungryFrames = ResolveStateFrames(data.States, GripPetState.Hungry, null);
            var fullFrames = ResolveStateFrames(data.States, GripPetState.Full, null);
            var satisfiedFrames = ResolveStateFrames(data.States, GripPetState.Satisfied, null);

            // Non-idle states use defaultDelayMs unscaled, and sleep and hungry use 1000 ms, each
            // unless StateFps overrides it.
            var react = RenderSvgFrameList(data.ViewBoxWidth, data.ViewBoxHeight, reactFrames, ResolveStateDelayMs(data.StateFps, GripPetState.React, defaultDelayMs));
            var drag = RenderSvgFrameList(data.ViewBoxWidth, data.ViewBoxHeight, dragFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Drag, defaultDelayMs));
            var sleep = RenderSvgFrameList(data.ViewBoxWidth, data.ViewBoxHeight, sleepFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Sleep, 1000));
            var feed = RenderSvgFrameList(data.ViewBoxWidth, data.ViewBoxHeight, feedFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Feed, defaultDelayMs));
            var pet = RenderSvgFrameList(data.ViewBoxWidth, data.ViewBoxHeight, petFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Pet, defaultDelayMs));
            var hungry = RenderSvgFrameList(data.ViewBoxWidth, data.ViewBoxHeight, hungryFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Hungry, 1000));
            var full = RenderSvgFrameList(data.ViewBoxWidth, data.ViewBoxHeight, fullFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Full, defaultDelayMs));
            var satisfied = RenderSvgFrameList(data.ViewBoxWidth, data.ViewBoxHeight, satisfiedFrames, ResolveStateDelayMs(data.StateFps, GripPetState.Satisfied, defaultDelayMs));

            return new GripPetRenderedStateSet(
                idle,
                react,
                drag,
                sleep,
                feed,
                pet,
                hungry,
                full,
                satisfied);
        }

        /// <summary>
        /// Each frame is a stack of path layers, drawn in list order onto a 128x128 transparent
        /// canvas.
        /// </summary>
        private static List<GripPetRenderedFrame> RenderSvgFrameList(double viewBoxW, double viewBoxH,
            List<List<GripPetSvgLayer>> frames, int delayMs)
        {
            var result = new List<GripPetRenderedFrame>();
            if (frames == null || frames.Count == 0) return result;

            const double outSize = 128.0;
            // A uniform scale fits the view box inside 128 pixels and centers it. For a 64x32 view
            // box the scale is min(2, 4) = 2, the drawing is 128x64, tx is 0 and ty is (128 - 64)
            // / 2 = 32.
            var scale = Math.Min(outSize / viewBoxW, outSize / viewBoxH);
            var tx = (outSize - viewBoxW * scale) / 2;
            var ty = (outSize - viewBoxH * scale) / 2;

            foreach (var layers in frames)
            {
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    // Transforms pushed later apply first, so points are scaled into pixels and
                    // then shifted by tx and ty, which are already in output pixels.
                    dc.PushTransform(new TranslateTransform(tx, ty));
                    dc.PushTransform(new ScaleTransform(scale, scale));

                    foreach (var layer in layers)
                    {
                        // Empty path data is skipped before parsing, so it never reaches the
                        // parser's exception path.
                        if (string.IsNullOrWhiteSpace(layer.Data))
                        {
                            continue;
                        }

                        try
                        {
                            var geometry = Geometry.Parse(layer.Data);
                            Brush fill = null;
                            // An unparseable or empty fill leaves the brush null, which draws only
                            // the outline. If the pen is also null the layer draws nothing.
                            if (TryParseHexColor(layer.Fill, out var fillColor))
                            {
                                fill = Freeze(new SolidColorBrush(fillColor));
                            }

                            Pen pen = null;
                            // A stroke needs both a positive width and a valid color. The width is
                            // in view-box units, because the scale transform is active.
                            if (layer.StrokeWidth > 0 && TryParseHexColor(layer.Stroke, out var strokeColor))
                            {
                                pen = new Pen(Freeze(new SolidColorBrush(strokeColor)), layer.StrokeWidth)
                                {
                                    StartLineCap = PenLineCap.Round,
                                    EndLineCap = PenLineCap.Round,
                                    LineJoin = PenLineJoin.Round,
                                };
                            }

                            dc.DrawGeometry(fill, pen, geometry);
                        }
                        catch
                        {
                            // malformed path data — skip this layer rather than killing the pet
                        }
                    }

                    // These two pops match the two pushes above. The drawing context closes when
                    // the using block ends.
                    dc.Pop();
                    dc.Pop();
                }

                // Pbgra32 is the format RenderTargetBitmap accepts. The visual is rasterized once
                // at 96 dpi.
                var bitmap = new RenderTargetBitmap((int)outSize, (int)outSize, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                bitmap.Freeze();
                result.Add(new GripPetRenderedFrame(bitmap, delayMs));
            }

            return result;
        }

        /// <summary>
        /// Image mode ignores StateFps. Delays come from each GIF frame's own delay or from
        /// defaultDelayMs, or 1000 for sleep and hungry.
        /// </summary>
        private static GripPetRenderedStateSet RenderImageStateSet(GripPetImageData data, int defaultDelayMs)
        {
            if (data == null)
            {
                return GripPetRenderedStateSet.Empty;
            }

            // Idle uses a state image when there is one, otherwise the pet's own top-level base64
            // image.
            var idleImage = ResolveStateImage(data.StateImages, GripPetState.Idle, data) ?? data;
            var idle = RenderImageFrames(idleImage, defaultDelayMs);
            if (idle.Count == 0)
            {
                return GripPetRenderedStateSet.Empty;
            }

            var reactImg = ResolveStateImage(data.StateImages, GripPetState.React, null);
            var dragImg = ResolveStateImage(data.StateImages, GripPetState.Drag, null);
            var sleepImg = ResolveStateImage(data.StateImages, GripPetState.Sleep, null);
            var feedImg = ResolveStateImage(data.StateImages, GripPetState.Feed, null);
            var petImg = ResolveStateImage(data.StateImages, GripPetState.Pet, null);
            var hungryImg = ResolveStateImage(data.StateImages, GripPetState.Hungry, null);
            var fullImg = ResolveStateImage(data.StateImages, GripPetState.Full, null);
            var satisfiedImg = ResolveStateImage(data.StateImages, GripPetState.Satisfied, null);

            // Fallbacks mirror pixel mode: react and drag use idle, sleep uses the first idle
            // frame, feed and pet use react, hungry uses sleep, full uses feed, and satisfied uses
            // pet.
            var react = reactImg == null ? idle : RenderImageFrames(reactImg, defaultDelayMs);
            var drag = dragImg == null ? idle : RenderImageFrames(dragImg, defaultDelayMs);
            var sleep = sleepImg == null ? (IReadOnlyList<GripPetRenderedFrame>)new[] { idle[0] } : RenderImageFrames(sleepImg, 1000);
            var feed = feedImg == null ? react : RenderImageFrames(feedImg, defaultDelayMs);
            var pet = petImg == null ? react : RenderImageFrames(petImg, defaultDelayMs);
            var hungry = hungryImg == null ? sleep : RenderImageFrames(hungryImg, 1000);
            var full = fullImg == null ? feed : RenderImageFrames(fullImg, defaultDelayMs);
            var satisfied = satisfiedImg == null ? pet : RenderImageFrames(satisfiedImg, defaultDelayMs);

            return new GripPetRenderedStateSet(
                idle,
                react,
                drag,
                sleep,
                feed,
                pet,
                hungry,
                full,
                satisfied);
        }

        /// <summary>
        /// Animated GIFs are decoded into one fully composited canvas-sized bitmap per frame. Any
        /// other format becomes a single frame.
        /// </summary>
        private static List<GripPetRenderedFrame> RenderImageFrames(GripPetImageData data, int defaultDelayMs)
        {
            var result = new List<GripPetRenderedFrame>();
            if (data == null || string.IsNullOrWhiteSpace(data.Base64))
            {
                return result;
            }

            // Invalid base64 throws FormatException here, which ends up as Empty in
            // RenderStateSet.
            var bytes = Convert.FromBase64String(data.Base64);
            // Either the declared MIME type or the leading "GIF" signature bytes selects the GIF
            // path. The signature check needs at least 6 bytes.
            var isGif = string.Equals(data.MimeType, "image/gif", StringComparison.OrdinalIgnoreCase)
                || (bytes.Length >= 6 && bytes[0] == (byte)'G' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F');

            if (isGif)
            {
                using (var stream = new MemoryStream(bytes))
                {
                    // OnLoad decodes everything up front, so the frames remain usable after the
                    // stream is disposed.
                    var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    if (decoder.Frames.Count == 0)
                    {
                        return result;
                    }

                    // The canvas starts at the first frame's size. The GIF logical screen size
                    // replaces it when present and non-zero, and the canvas is never smaller than
                    // 1x1.
                    var canvasW = decoder.Frames[0].PixelWidth;
                    var canvasH = decoder.Frames[0].PixelHeight;
                    if (decoder.Metadata != null)
                    {
                        if (TryGetMetaUShort(decoder.Metadata, "/logscrdesc/Width", out var gw) && gw > 0) canvasW = gw;
                        if (TryGetMetaUShort(decoder.Metadata, "/logscrdesc/Height", out var gh) && gh > 0) canvasH = gh;
                    }
                    canvasW = Math.Max(1, canvasW);
                    canvasH = Math.Max(1, canvasH);

                    // Holds the composited canvas that the next frame is drawn over. A null value
                    // means the next frame starts from a transparent canvas.
                    BitmapSource accumulated = null;
                    foreach (var frame in decoder.Frames)
                    {
                        var left = 0;
                        var top = 0;
                        var delay = defaultDelayMs;
                        var disposal = 0;

                        if (frame.Metadata is BitmapMetadata fmeta)
                        {
                            if (TryGetMetaUShort(fmeta, "/imgdesc/Left", out var l)) left = l;
                            if (TryGetMetaUShort(fmeta, "/imgdesc/Top", out var t)) top = t;
                            // GIF delays are in hundredths of a second, so 5 gives 50 ms and 2
                            // gives 20 ms, raised to the 30 ms floor. A delay of zero or none
                            // keeps defaultDelayMs.
                            if (TryGetMetaUShort(fmeta, "/grctlext/Delay", out var d) && d > 0)
                            {
                                delay = Math.Max(30, d * 10);
                            }
                            // Frames without disposal metadata use 0, which the update after
                            // rendering treats like "keep the canvas".
                            if (TryGetMetaByte(fmeta, "/grctlext/Disposal", out var disp))
                            {
                                disposal = disp;
                            }
                        }

                        var visual = new DrawingVisual();
                        using (var dc = visual.RenderOpen())
                        {
                            // The previous canvas is drawn first and stretched to the full canvas,
                            // then this frame is drawn at its own offset and size, so partial
                            // frames update only their region.
                            if (accumulated != null)
                            {
                                dc.DrawImage(accumulated, new Rect(0, 0, canvasW, canvasH));
                            }
                            dc.DrawImage(frame, new Rect(left, top, frame.PixelWidth, frame.PixelHeight));
                        }

                        // Each result frame is its own frozen canvas-sized bitmap and is also kept
                        // as the base for the next frame.
                        var rtb = new RenderTargetBitmap(canvasW, canvasH, 96, 96, PixelFormats.Pbgra32);
                        rtb.Render(visual);
                        rtb.Freeze();
                        result.Add(new GripPetRenderedFrame(rtb, delay));

                        // Disposal 2 means the next frame starts from an empty canvas, and 3
                        // (restore to previous) from the canvas as it was before this frame. Every
                        // other disposal value keeps this composited frame as the base for the next.
                        accumulated = disposal == 2 ? null : disposal == 3 ? accumulated : rtb;
                    }
                }
            }
            else
            {
                using (var stream = new MemoryStream(bytes))
                {
                    // OnLoad reads the image fully during EndInit, so disposing the MemoryStream
                    // afterwards is fine.
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // Only the width is set, so the decoder scales the height to keep the aspect
                    // ratio.
                    bitmap.DecodePixelWidth = 128;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    result.Add(new GripPetRenderedFrame(bitmap, defaultDelayMs));
                }
            }

            return result;
        }

        /// <summary>
        /// Reads a GIF metadata field and accepts it only when its value is a boxed ushort. Other
        /// types, missing queries and query exceptions all return false with value 0.
        /// </summary>
        private static bool TryGetMetaUShort(BitmapMetadata meta, string query, out int value)
        {
            value = 0;
            try
            {
                if (meta.ContainsQuery(query) && meta.GetQuery(query) is ushort v)
                {
                    value = v;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Same as TryGetMetaUShort, but accepts only a boxed byte.
        /// </summary>
        private static bool TryGetMetaByte(BitmapMetadata meta, string query, out int value)
        {
            value = 0;
            try
            {
                if (meta.ContainsQuery(query) && meta.GetQuery(query) is byte v)
                {
                    value = v;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Accepts "RRGGBB" or "AARRGGBB", with or without a leading '#', after trimming. Every
        /// other length fails and leaves the color Transparent.
        /// </summary>
        private static bool TryParseHexColor(string hex, out Color color)
        {
            color = Colors.Transparent;
            if (string.IsNullOrWhiteSpace(hex))
            {
                return false;
            }

            // For example, " ff8800 " becomes "#ff8800", which gives opaque (255, 255, 136, 0),
            // and "#80FF0000" gives red with alpha 128.
            var text = hex.Trim();
            if (!text.StartsWith("#", StringComparison.Ordinal))
            {
                text = "#" + text;
            }

            try
            {
                // Invalid hex digits make Convert.ToByte throw. The empty catch turns that into a
                // false result.
                if (text.Length == 7)
                {
                    var r = Convert.ToByte(text.Substring(1, 2), 16);
                    var g = Convert.ToByte(text.Substring(3, 2), 16);
                    var b = Convert.ToByte(text.Substring(5, 2), 16);
                    color = Color.FromArgb(255, r, g, b);
                    return true;
                }

                if (text.Length == 9)
                {
                    var a = Convert.ToByte(text.Substring(1, 2), 16);
                    var r = Convert.ToByte(text.Substring(3, 2), 16);
                    var g = Convert.ToByte(text.Substring(5, 2), 16);
                    var b = Convert.ToByte(text.Substring(7, 2), 16);
                    color = Color.FromArgb(a, r, g, b);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns the same brush after freezing it, so it can be created and frozen in one
        /// expression.
        /// </summary>
        private static SolidColorBrush Freeze(SolidColorBrush b)
        {
            b.Freeze();
            return b;
        }

        // ----- State-aware frame/image resolution helpers -----

        /// <summary>
        /// Look up an ordered frame list for the given state in data.States (keyed by
        /// canonical state name). When the state has no frames, returns the idle
        /// fallback for the idle state and null otherwise.
        /// </summary>
        private static List<List<string>> ResolveStateFrames(
            Dictionary<string, List<List<string>>> states,
            GripPetState st,
            List<List<string>> idleFallback)
        {
            // A null map, a missing key, and an empty or null frame list all count as missing.
            if (states != null)
            {
                var key = GripPetStateNames.ToKey(st);
                foreach (var kv in states)
                {
                    // Key matching ignores case. If keys differ only by case, the first non-empty
                    // one in dictionary order is returned.
                    if (!string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) continue;
                    if (kv.Value != null && kv.Value.Count > 0)
                    {
                        return kv.Value;
                    }
                }
            }

            // Only the idle state receives idleFallback. Every other missing state returns null,
            // which callers treat as "use a fallback list".
            return st == GripPetState.Idle ? idleFallback : null;
        }

        /// <summary>
        /// This is the SVG-layer version of the lookup above, with the same matching and fallback
        /// rules.
        /// </summary>
        private static List<List<GripPetSvgLayer>> ResolveStateFrames(
            Dictionary<string, List<List<GripPetSvgLayer>>> states,
            GripPetState st,
            List<List<GripPetSvgLayer>> idleFallback)
        {
            if (states != null)
            {
                var key = GripPetStateNames.ToKey(st);
                foreach (var kv in states)
                {
                    if (!string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) continue;
                    if (kv.Value != null && kv.Value.Count > 0)
                    {
                        return kv.Value;
                    }
                }
            }

            return st == GripPetState.Idle ? idleFallback : null;
        }

        /// <summary>
        /// Look up a single image for the given state in the image pet's state images.
        /// Returns null when the state has no image with data; callers use the pet's
        /// default image as the idle fallback. Animated GIFs yield multiple frames.
        /// </summary>
        private static GripPetImageData ResolveStateImage(
            Dictionary<string, GripPetImageData> stateImages,
            GripPetState st,
            GripPetImageData idleFallback)
        {
            // A state counts as present only if it has non-blank base64. Blank entries are
            // skipped, so a later entry with the same key ignoring case can still match.
            if (stateImages == null) return null;

            var key = GripPetStateNames.ToKey(st);
            foreach (var kv in stateImages)
            {
                if (!string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) continue;
                if (kv.Value != null && !string.IsNullOrWhiteSpace(kv.Value.Base64))
                {
                    return kv.Value;
                }
            }

            return null;
        }
    }
}
