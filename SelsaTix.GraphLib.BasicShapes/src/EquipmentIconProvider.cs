/*
 * Picks and draws the icon for an equipment object inside a given rectangle. Draw first tries a
 * vector icon when the icon mode names a vector source: ResolveSvgPath gets a file path, either
 * directly or by searching folders for a key, and ResolveVectorBitmap rasterizes that file through
 * FentevikSvgIconRenderer at the target size. When that yields nothing, ResolveBitmap falls back
 * to the custom image, then the default image, then the caller's bitmap. The single shared
 * instance caches both the rasterized bitmaps and the key-to-path lookups. GetScaledBounds centers
 * the scaled icon in the bounds, and the label position helpers use it as well.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace SelsaTix.GraphLib.BasicShapes
{
    internal sealed class EquipmentIconProvider
    {
        /// <summary>
        /// The constructor is private, so this is the only instance and every caller shares both
        /// caches.
        /// </summary>
        public static readonly EquipmentIconProvider Default = new EquipmentIconProvider();

        /// <summary>
        /// Rasterized SVGs keyed by "path|WxH", so each file is kept once per pixel size; nothing
        /// here removes entries.
        /// </summary>
        private readonly Dictionary<string, Bitmap> renderedVectorCache =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a default icon key to its resolved file path. A key with no file is stored with a
        /// null value, so the folder search runs once per key.
        /// </summary>
        private readonly Dictionary<string, string> defaultVectorPathCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private EquipmentIconProvider()
        {
        }

        /// <summary>
        /// Raster choice in priority order: custom image, then default image, then the caller's
        /// fallback. The fallback is also returned for a null equipment.
        /// </summary>
        public Bitmap ResolveBitmap(SelsaTixWarp.EquipmentWarp equipment, Bitmap fallback)
        {
            if (equipment == null)
                return fallback;

            if (equipment.CustomImage != null)
                return equipment.CustomImage;

            if (equipment.DefaultImage != null)
                return equipment.DefaultImage;

            return fallback;
        }

        public void Draw(Graphics graphics, SelsaTixWarp.EquipmentWarp equipment, RectangleF bounds, Bitmap fallback, bool flip)
        {
            if (graphics == null)
                return;

            // A vector mode that fails to render (no path, missing file, renderer error) leaves
            // source null, so the raster chain below still applies.
            bool usesVectorIcon = UsesVectorIcon(equipment);
            Bitmap source = usesVectorIcon ? ResolveVectorBitmap(equipment, bounds) : null;
            if (source == null)
                source = ResolveBitmap(equipment, fallback);

            if (source == null)
                return;

            RectangleF iconBounds = GetScaledBounds(equipment, bounds);
            // Fast path: an unscaled, unflipped raster image is drawn at its own pixel size at the
            // bounds' top-left corner, and the bounds' size is ignored. In a vector mode the
            // scaled path below is taken even when the raster fallback was chosen.
            if (!usesVectorIcon && !flip && IsScaleOne(equipment))
            {
                graphics.DrawImage(source, bounds.X, bounds.Y);
                return;
            }

            // Interpolation is switched only for this draw and set back afterwards, so the
            // caller's Graphics keeps its setting.
            InterpolationMode previousInterpolationMode = graphics.InterpolationMode;
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            if (!flip)
                graphics.DrawImage(source, iconBounds);
            else
                DrawHorizontallyFlipped(graphics, source, iconBounds);
            graphics.InterpolationMode = previousInterpolationMode;
        }

        private bool UsesVectorIcon(SelsaTixWarp.EquipmentWarp equipment)
        {
            if (equipment == null)
                return false;

            // The mode is compared by its enum name, so only members named exactly CustomVector or
            // DefaultVector count as vector modes.
            string mode = equipment.IconMode.ToString();
            return mode == "CustomVector" || mode == "DefaultVector";
        }

        private bool IsScaleOne(SelsaTixWarp.EquipmentWarp equipment)
        {
            if (equipment == null)
                return true;

            // The 0.001 tolerance treats values such as 0.9995 as unscaled.
            return Math.Abs(equipment.IconScale - 1f) < 0.001f;
        }

        private void DrawHorizontallyFlipped(Graphics graphics, Bitmap source, RectangleF iconBounds)
        {
            // Save and Restore in finally keep the mirror transform from reaching later drawing,
            // even if DrawImage throws.
            GraphicsState state = graphics.Save();
            try
            {
                // Mirrors around the icon's vertical center, so x maps to Left + Right - x. With
                // Left 10 and width 20, Right is 30: 10 maps to 30 and 30 maps to 10, and the
                // image stays inside iconBounds.
                graphics.TranslateTransform(iconBounds.Left + iconBounds.Right, 0f);
                graphics.ScaleTransform(-1f, 1f);
                graphics.DrawImage(source, iconBounds);
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        private Bitmap ResolveVectorBitmap(SelsaTixWarp.EquipmentWarp equipment, RectangleF bounds)
        {
            if (equipment == null)
                return null;

            string svgPath = ResolveSvgPath(equipment);
            if (string.IsNullOrEmpty(svgPath))
                return null;

            // Renders at the bounds size times the scale, but never below the bounds size. Width
            // 40.2 with scale 1.5 gives ceil(60.3) = 61; with scale 0.5 it gives ceil(40.2) = 41,
            // and the draw call then shrinks it. Each side is at least 1 pixel.
            int width = Math.Max(1, Convert.ToInt32(Math.Ceiling(bounds.Width * Math.Max(1f, equipment.IconScale))));
            int height = Math.Max(1, Convert.ToInt32(Math.Ceiling(bounds.Height * Math.Max(1f, equipment.IconScale))));
            string key = svgPath + "|" + width + "x" + height;

            Bitmap cached;
            if (renderedVectorCache.TryGetValue(key, out cached) && cached != null)
                return cached;

            // This check comes after the cache lookup, so a cached bitmap is still returned if its
            // file has since disappeared.
            if (!File.Exists(svgPath))
                return null;

            // Renderer exceptions and null results are not cached, so the file is parsed again on
            // the next draw at that size.
            try
            {
                Bitmap rendered = FentevikSvgIconRenderer.Render(svgPath, width, height);
                if (rendered == null)
                    return null;

                renderedVectorCache[key] = rendered;
                return rendered;
            }
            catch
            {
                return null;
            }
        }

        private string ResolveSvgPath(SelsaTixWarp.EquipmentWarp equipment)
        {
            if (equipment == null)
                return null;

            string mode = equipment.IconMode.ToString();
            // A CustomVector path is used as given; ResolveVectorBitmap checks that the file
            // exists.
            if (mode == "CustomVector" && !string.IsNullOrEmpty(equipment.CustomVectorIconPath))
                return equipment.CustomVectorIconPath;

            if (mode == "DefaultVector" && !string.IsNullOrEmpty(equipment.DefaultVectorIconKey))
            {
                string resolved = ResolveDefaultVectorIconPath(equipment.DefaultVectorIconKey);
                if (!string.IsNullOrEmpty(resolved))
                    return resolved;
            }

            return null;
        }

        /// <summary>
        /// Maps a key to an SVG file: first the fixed folders below the base directory, then the
        /// FENTEVIK_SIMULATOR folders of the base directory and up to four of its parents. The first
        /// existing file wins.
        /// </summary>
        private string ResolveDefaultVectorIconPath(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;

            string cached;
            if (defaultVectorPathCache.TryGetValue(key, out cached))
                return cached;

            // The .svg extension is added unless the key already ends with it in any letter case,
            // so "pump" and "pump.svg" find the same file.
            string fileName = key.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? key : key + ".svg";
            string[] searchRoots = new string[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EQUIPMENTS_ICONS_VECTOR_CLEAN"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EQUIPMENTS_ICONS_VECTOR"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FENTEVIK_SIMULATOR", "EQUIPMENTS_ICONS_VECTOR_CLEAN"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FENTEVIK_SIMULATOR", "EQUIPMENTS_ICONS_VECTOR")
            };

            foreach (string root in searchRoots)
            {
                string candidate = Path.Combine(root, fileName);
                if (File.Exists(candidate))
                {
                    defaultVectorPathCache[key] = candidate;
                    return candidate;
                }
            }

            // Walks upward: i = 0 is the base directory itself, followed by up to four parents.
            // GetParent returns null at the root, which ends the loop early.
            string current = AppDomain.CurrentDomain.BaseDirectory;
            for (int i = 0; i < 5 && !string.IsNullOrEmpty(current); i++)
            {
                string candidate = Path.Combine(current, "FENTEVIK_SIMULATOR", "EQUIPMENTS_ICONS_VECTOR_CLEAN", fileName);
                if (File.Exists(candidate))
                {
                    defaultVectorPathCache[key] = candidate;
                    return candidate;
                }

                candidate = Path.Combine(current, "FENTEVIK_SIMULATOR", "EQUIPMENTS_ICONS_VECTOR", fileName);
                if (File.Exists(candidate))
                {
                    defaultVectorPathCache[key] = candidate;
                    return candidate;
                }

                current = Directory.GetParent(current) != null ? Directory.GetParent(current).FullName : null;
            }

            defaultVectorPathCache[key] = null;
            return null;
        }

        public RectangleF GetScaledBounds(SelsaTixWarp.EquipmentWarp equipment, RectangleF bounds)
        {
            float scale = equipment != null ? equipment.IconScale : 1f;
            // Non-positive scales, and values within 0.001 of 1, return the bounds unchanged.
            if (scale <= 0f || Math.Abs(scale - 1f) < 0.001f)
                return bounds;

            // Scales around the center: bounds (0, 0, 40, 40) with scale 1.5 give (-10, -10, 60,
            // 60).
            float width = bounds.Width * scale;
            float height = bounds.Height * scale;
            return new RectangleF(
                bounds.X + (bounds.Width - width) / 2f,
                bounds.Y + (bounds.Height - height) / 2f,
                width,
                height);
        }

        public float GetLabelCenterX(SelsaTixWarp.EquipmentWarp equipment, RectangleF bounds)
        {
            RectangleF scaledBounds = GetScaledBounds(equipment, bounds);
            // Scaling keeps the center, so this equals bounds.X + bounds.Width / 2 for any scale.
            return scaledBounds.X + (scaledBounds.Width / 2f);
        }

        public float GetLabelTop(SelsaTixWarp.EquipmentWarp equipment, RectangleF bounds, float offset)
        {
            RectangleF scaledBounds = GetScaledBounds(equipment, bounds);
            // Places the label below the scaled icon: bounds Y 0 and height 40 with scale 1.5 give
            // bottom 50, and offset is added to that.
            return scaledBounds.Bottom + offset;
        }
    }
}
