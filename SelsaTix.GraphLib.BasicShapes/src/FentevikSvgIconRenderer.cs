/*
 * Rasterizes a subset of SVG into a transparent bitmap of a requested size. Either Render overload
 * loads the XML into an XmlDocument. RenderDocument then maps the root's viewBox onto the bitmap,
 * and DrawChildren walks the element tree depth-first, merging each element's style with its
 * parent's through SvgStyle. CreatePath turns each recognized shape into a GraphicsPath, using a
 * small tokenizer and command interpreter for path data, and the shape is filled and then stroked.
 * Unrecognized elements, path commands and attribute forms are skipped or fall back to defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Xml;

namespace SelsaTix.GraphLib.BasicShapes
{
    internal static class FentevikSvgIconRenderer
    {
        public static Bitmap Render(string svgPath, int width, int height)
        {
            XmlDocument document = new XmlDocument();
            // With no XmlResolver, external entities and DTD references are not fetched while the
            // file loads.
            document.XmlResolver = null;
            document.Load(svgPath);
            return RenderDocument(document, width, height);
        }

        public static Bitmap Render(Stream source, int width, int height)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            // A DTD makes loading throw instead of being processed, and documents over 8,388,608
            // characters are rejected.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            settings.MaxCharactersInDocument = 1024 * 1024 * 8;

            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            // The reader is disposed after loading. CloseInput defaults to false, so the caller's
            // stream stays open.
            using (XmlReader reader = XmlReader.Create(source, settings))
            {
                document.Load(reader);
            }
            return RenderDocument(document, width, height);
        }

        private static Bitmap RenderDocument(XmlDocument document, int width, int height)
        {
            XmlElement root = document.DocumentElement;
            // A document whose root element is not svg (matched in any letter case and any
            // namespace) yields null instead of a bitmap.
            if (root == null || !string.Equals(root.LocalName, "svg", StringComparison.OrdinalIgnoreCase))
                return null;

            RectangleF viewBox = ReadViewBox(root);
            // The caller owns the returned bitmap.
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

                // x and y scale independently, so a target whose aspect ratio differs from the
                // viewBox's stretches the drawing.
                float sx = width / viewBox.Width;
                float sy = height / viewBox.Height;
                // In the default prepend order, points are scaled first and then shifted, so p
                // maps to (p - viewBox origin) * scale. For example, viewBox 10 10 20 20 drawn
                // into 40x40 gives scale 2, mapping 10 to 0 and 30 to 40.
                graphics.TranslateTransform(-viewBox.X * sx, -viewBox.Y * sy);
                graphics.ScaleTransform(sx, sy);

                // The root's own presentation attributes are never read; styling for its children
                // starts from the defaults.
                DrawChildren(graphics, root, SvgStyle.Default);
            }

            return bitmap;
        }

        private static void DrawChildren(Graphics graphics, XmlElement element, SvgStyle inheritedStyle)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child == null)
                    continue;

                // Names are lower-cased, so matching ignores case; the contents of title, defs and
                // metadata are never drawn.
                string name = child.LocalName.ToLowerInvariant();
                if (name == "title" || name == "defs" || name == "metadata")
                    continue;

                // Style is resolved before the group check so that g and nested svg elements pass
                // their merged style down. A nested svg is handled like a group and has no
                // viewport of its own.
                SvgStyle style = SvgStyle.FromElement(child, inheritedStyle);

                if (name == "g" || name == "svg")
                {
                    DrawChildren(graphics, child, style);
                    continue;
                }

                // CreatePath returns null for unsupported elements. using accepts null, and the
                // check below then skips them.
                using (GraphicsPath path = CreatePath(child, name))
                {
                    if (path == null)
                        continue;

                    // Fill is drawn before stroke so the outline sits on top. A zero or negative
                    // stroke width draws no outline.
                    if (!style.FillIsNone)
                    {
                        using (Brush brush = new SolidBrush(style.FillColor))
                        {
                            graphics.FillPath(brush, path);
                        }
                    }

                    if (!style.StrokeIsNone && style.StrokeWidth > 0)
                    {
                        using (Pen pen = new Pen(style.StrokeColor, style.StrokeWidth))
                        {
                            // The pen width is in viewBox units, because the graphics transform
                            // scales strokes too.
                            pen.StartCap = style.LineCap;
                            pen.EndCap = style.LineCap;
                            pen.LineJoin = style.LineJoin;
                            graphics.DrawPath(pen, path);
                        }
                    }
                }
            }
        }

        private static GraphicsPath CreatePath(XmlElement element, string name)
        {
            GraphicsPath path = new GraphicsPath();
            // Missing numeric attributes read as 0, so a shape with no size adds nothing and
            // leaves an empty path.
            switch (name)
            {
                case "rect":
                    AddRect(path, element);
                    break;
                case "line":
                    path.AddLine(
                        ReadFloat(element, "x1", 0),
                        ReadFloat(element, "y1", 0),
                        ReadFloat(element, "x2", 0),
                        ReadFloat(element, "y2", 0));
                    break;
                case "circle":
                    // A circle is an ellipse with both radii read from r.
                    AddEllipse(path, ReadFloat(element, "cx", 0), ReadFloat(element, "cy", 0), ReadFloat(element, "r", 0), ReadFloat(element, "r", 0));
                    break;
                case "ellipse":
                    AddEllipse(path, ReadFloat(element, "cx", 0), ReadFloat(element, "cy", 0), ReadFloat(element, "rx", 0), ReadFloat(element, "ry", 0));
                    break;
                case "polygon":
                    AddPoints(path, element, true);
                    break;
                case "polyline":
                    AddPoints(path, element, false);
                    break;
                case "path":
                    // A missing d attribute yields an empty path, which draws nothing.
                    path = ParsePathData(ReadString(element, "d"));
                    break;
                default:
                    path.Dispose();
                    return null;
            }

            return path;
        }

        private static void AddRect(GraphicsPath path, XmlElement element)
        {
            float x = ReadFloat(element, "x", 0);
            float y = ReadFloat(element, "y", 0);
            float width = ReadFloat(element, "width", 0);
            float height = ReadFloat(element, "height", 0);
            // A zero or negative width or height adds nothing to the path.
            if (width <= 0 || height <= 0)
                return;
            path.AddRectangle(new RectangleF(x, y, width, height));
        }

        private static void AddEllipse(GraphicsPath path, float cx, float cy, float rx, float ry)
        {
            // Both radii must be positive; otherwise nothing is added.
            if (rx <= 0 || ry <= 0)
                return;
            path.AddEllipse(cx - rx, cy - ry, rx * 2, ry * 2);
        }

        private static void AddPoints(GraphicsPath path, XmlElement element, bool close)
        {
            string points = ReadString(element, "points");
            if (string.IsNullOrWhiteSpace(points))
                return;

            // At least two points are needed. An odd count drops the last number, so "0,0 10,0 10"
            // gives two points.
            List<float> numbers = ParseNumbers(points);
            if (numbers.Count < 4)
                return;

            PointF[] shape = new PointF[numbers.Count / 2];
            for (int i = 0; i < shape.Length; i++)
                shape[i] = new PointF(numbers[i * 2], numbers[i * 2 + 1]);

            // A polygon gets a closing edge back to its first point; a polyline stays open.
            if (close)
                path.AddPolygon(shape);
            else
                path.AddLines(shape);
        }

        /// <summary>
        /// Interprets path data as a state machine. command persists, so bare numbers repeat the
        /// last command. current is the pen position, start is the subpath start that Z returns to,
        /// and previousControl holds the last cubic second control point for S reflection.
        /// Lower-case commands add their numbers to the current point.
        /// </summary>
        private static GraphicsPath ParsePathData(string data)
        {
            GraphicsPath path = new GraphicsPath();
            if (string.IsNullOrWhiteSpace(data))
                return path;

            List<string> tokens = TokenizePath(data);
            int index = 0;
            char command = '\0';
            PointF current = PointF.Empty;
            PointF start = PointF.Empty;
            PointF previousControl = PointF.Empty;
            bool hasPreviousControl = false;

            while (index < tokens.Count)
            {
                if (IsCommand(tokens[index]))
                    command = tokens[index++][0];

                bool relative = char.IsLower(command);
                char normalized = char.ToUpperInvariant(command);

                switch (normalized)
                {
                    case 'M':
                        current = ReadPoint(tokens, ref index, relative, current);
                        // StartFigure keeps the new subpath from being joined to the previous one.
                        path.StartFigure();
                        start = current;
                        // After a moveto, further coordinate pairs become lineto commands of the
                        // same relativity, so "M0 0 10 0" draws a line to (10, 0).
                        command = relative ? 'l' : 'L';
                        hasPreviousControl = false;
                        break;
                    case 'L':
                        while (HasNumber(tokens, index))
                        {
                            PointF next = ReadPoint(tokens, ref index, relative, current);
                            path.AddLine(current, next);
                            current = next;
                        }
                        hasPreviousControl = false;
                        break;
                    case 'H':
                        while (HasNumber(tokens, index))
                        {
                            float x = ReadNumber(tokens, ref index);
                            if (relative)
                                x += current.X;
                            PointF next = new PointF(x, current.Y);
                            path.AddLine(current, next);
                            current = next;
                        }
                        hasPreviousControl = false;
                        break;
                    case 'V':
                        while (HasNumber(tokens, index))
                        {
                            float y = ReadNumber(tokens, ref index);
                            if (relative)
                                y += current.Y;
                            PointF next = new PointF(current.X, y);
                            path.AddLine(current, next);
                            current = next;
                        }
                        hasPreviousControl = false;
                        break;
                    case 'C':
                        while (HasNumber(tokens, index))
                        {
                            // In a relative C, all three points are offset from the segment's
                            // start, because current changes only after the curve is added.
                            PointF c1 = ReadPoint(tokens, ref index, relative, current);
                            PointF c2 = ReadPoint(tokens, ref index, relative, current);
                            PointF end = ReadPoint(tokens, ref index, relative, current);
                            path.AddBezier(current, c1, c2, end);
                            current = end;
                            previousControl = c2;
                            hasPreviousControl = true;
                        }
                        break;
                    case 'S':
                        while (HasNumber(tokens, index))
                        {
                            // The first control point is the previous second control reflected
                            // through the current point: current (10, 10) and previous (6, 8) give
                            // (14, 12). When the previous segment was not C or S, the current
                            // point is used instead.
                            PointF c1 = hasPreviousControl
                                ? new PointF((2 * current.X) - previousControl.X, (2 * current.Y) - previousControl.Y)
                                : current;
                            PointF c2 = ReadPoint(tokens, ref index, relative, current);
                            PointF end = ReadPoint(tokens, ref index, relative, current);
                            path.AddBezier(current, c1, c2, end);
                            current = end;
                            previousControl = c2;
                            hasPreviousControl = true;
                        }
                        break;
                    case 'Q':
                        while (HasNumber(tokens, index))
                        {
                            PointF q = ReadPoint(tokens, ref index, relative, current);
                            PointF end = ReadPoint(tokens, ref index, relative, current);
                            // Converts the quadratic to a cubic whose control points lie two
                            // thirds of the way toward q. From (0, 0) with q (30, 0) to (30, 30),
                            // the controls are (20, 0) and (30, 10).
                            PointF c1 = new PointF(
                                current.X + (2f / 3f) * (q.X - current.X),
                                current.Y + (2f / 3f) * (q.Y - current.Y));
                            PointF c2 = new PointF(
                                end.X + (2f / 3f) * (q.X - end.X),
                                end.Y + (2f / 3f) * (q.Y - end.Y));
                            path.AddBezier(current, c1, c2, end);
                            current = end;
                        }
                        // Cleared so that a following S uses the current point as its first
                        // control.
                        hasPreviousControl = false;
                        break;
                    case 'Z':
                        path.CloseFigure();
                        current = start;
                        hasPreviousControl = false;
                        // Numbers after Z, up to the next command, are discarded.
                        while (HasNumber(tokens, index))
                            index++;
                        break;
                    default:
                        // Any other command letter, and any numbers before the first command, skip
                        // one token per pass. An unhandled command's numbers are therefore all
                        // passed over without moving the pen.
                        index++;
                        hasPreviousControl = false;
                        break;
                }
            }

            return path;
        }

        private static PointF ReadPoint(List<string> tokens, ref int index, bool relative, PointF current)
        {
            // Missing tokens read as 0, so a truncated final pair still yields a point.
            float x = ReadNumber(tokens, ref index);
            float y = ReadNumber(tokens, ref index);
            return relative ? new PointF(current.X + x, current.Y + y) : new PointF(x, y);
        }

        private static bool HasNumber(List<string> tokens, int index)
        {
            // Any token that is not a single letter counts as a number, even if it will not parse.
            return index < tokens.Count && !IsCommand(tokens[index]);
        }

        private static bool IsCommand(string token)
        {
            return token.Length == 1 && char.IsLetter(token[0]);
        }

        /// <summary>
        /// Splits path data into single-letter commands and number strings. A sign starts a new
        /// number, so "M10-5" gives M, 10, -5, while an exponent such as 1e-3 stays in one token.
        /// </summary>
        private static List<string> TokenizePath(string data)
        {
            List<string> tokens = new List<string>();
            int index = 0;
            while (index < data.Length)
            {
                char c = data[index];
                if (char.IsWhiteSpace(c) || c == ',')
                {
                    index++;
                    continue;
                }

                if (char.IsLetter(c))
                {
                    tokens.Add(c.ToString());
                    index++;
                    continue;
                }

                int start = index;
                if (data[index] == '-' || data[index] == '+')
                    index++;
                while (index < data.Length && (char.IsDigit(data[index]) || data[index] == '.'))
                    index++;
                if (index < data.Length && (data[index] == 'e' || data[index] == 'E'))
                {
                    index++;
                    if (index < data.Length && (data[index] == '-' || data[index] == '+'))
                        index++;
                    while (index < data.Length && char.IsDigit(data[index]))
                        index++;
                }
                // Nothing consumed means the character starts neither form; skipping it keeps the
                // loop from stalling.
                if (index == start)
                {
                    index++;
                    continue;
                }
                tokens.Add(data.Substring(start, index - start));
            }
            return tokens;
        }

        private static List<float> ParseNumbers(string text)
        {
            List<float> numbers = new List<float>();
            // Commas and whitespace separate values. Parts that do not parse, such as "10-5", are
            // dropped rather than split.
            string[] parts = text.Replace(",", " ").Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                float value;
                if (float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    numbers.Add(value);
            }
            return numbers;
        }

        private static RectangleF ReadViewBox(XmlElement root)
        {
            string viewBox = ReadString(root, "viewBox");
            List<float> values = ParseNumbers(viewBox);
            // A viewBox is used only when it has four numbers and a positive width and height.
            // Otherwise the width and height attributes give a box at the origin, 32 by default
            // and at least 1 on each side.
            if (values.Count >= 4 && values[2] > 0 && values[3] > 0)
                return new RectangleF(values[0], values[1], values[2], values[3]);

            float width = ReadFloat(root, "width", 32);
            float height = ReadFloat(root, "height", 32);
            return new RectangleF(0, 0, Math.Max(1f, width), Math.Max(1f, height));
        }

        private static float ReadNumber(List<string> tokens, ref int index)
        {
            // Past the end, this returns 0 without advancing. An unparsable token returns 0 but is
            // still consumed, so it is not read twice.
            if (index >= tokens.Count)
                return 0;

            float value;
            if (!float.TryParse(tokens[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                value = 0;
            index++;
            return value;
        }

        private static string ReadString(XmlElement element, string attributeName)
        {
            // A missing attribute reads as an empty string rather than null, so callers can trim
            // or lower-case the result directly.
            return element.HasAttribute(attributeName) ? element.GetAttribute(attributeName) : string.Empty;
        }

        private static float ReadFloat(XmlElement element, string attributeName, float defaultValue)
        {
            string text = ReadString(element, attributeName);
            if (string.IsNullOrWhiteSpace(text))
                return defaultValue;

            text = text.Trim();
            // Only a px suffix is stripped. Other units and percentages fail to parse and give the
            // default, so width="48px" reads 48 but "50%" reads the default.
            if (text.EndsWith("px", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(0, text.Length - 2);

            float value;
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Resolved presentation style for one element. Because this is a struct, each FromElement
        /// call works on a copy, so a child's changes never reach its parent or siblings.
        /// </summary>
        private struct SvgStyle
        {
            public Color FillColor;
            public bool FillIsNone;
            public Color StrokeColor;
            public bool StrokeIsNone;
            public float StrokeWidth;
            public LineCap LineCap;
            public LineJoin LineJoin;

            /// <summary>
            /// Returns a fresh value on each call, holding SVG's initial paint and stroke values.
            /// </summary>
            public static SvgStyle Default
            {
                get
                {
                    return new SvgStyle
                    {
                        FillColor = Color.Black,
                        FillIsNone = false,
                        StrokeColor = Color.Transparent,
                        StrokeIsNone = true,
                        StrokeWidth = 1f,
                        LineCap = LineCap.Flat,
                        LineJoin = LineJoin.Miter
                    };
                }
            }

            public static SvgStyle FromElement(XmlElement element, SvgStyle parent)
            {
                // Inherits by copying the parent's resolved style; every field not overridden
                // below keeps the parent's value.
                SvgStyle style = parent;

                // The style attribute is applied first and the presentation attributes after it,
                // so when both set fill, the fill attribute wins.
                ApplyStyleAttribute(element, ref style);

                string fill = FentevikSvgIconRenderer.ReadString(element, "fill");
                if (!string.IsNullOrWhiteSpace(fill))
                    ApplyPaint(fill, FentevikSvgIconRenderer.ReadFloat(element, "fill-opacity", 1f), ref style.FillColor, ref style.FillIsNone);

                string stroke = FentevikSvgIconRenderer.ReadString(element, "stroke");
                if (!string.IsNullOrWhiteSpace(stroke))
                    ApplyPaint(stroke, FentevikSvgIconRenderer.ReadFloat(element, "stroke-opacity", 1f), ref style.StrokeColor, ref style.StrokeIsNone);

                // stroke-width is read again on every element, defaulting to the inherited width.
                style.StrokeWidth = FentevikSvgIconRenderer.ReadFloat(element, "stroke-width", style.StrokeWidth);

                string linecap = FentevikSvgIconRenderer.ReadString(element, "stroke-linecap").ToLowerInvariant();
                // Only round and square change the cap, and only round and bevel change the join
                // below; any other value keeps the inherited setting.
                if (linecap == "round")
                    style.LineCap = LineCap.Round;
                else if (linecap == "square")
                    style.LineCap = LineCap.Square;

                string linejoin = FentevikSvgIconRenderer.ReadString(element, "stroke-linejoin").ToLowerInvariant();
                if (linejoin == "round")
                    style.LineJoin = LineJoin.Round;
                else if (linejoin == "bevel")
                    style.LineJoin = LineJoin.Bevel;

                return style;
            }

            private static void ApplyStyleAttribute(XmlElement element, ref SvgStyle style)
            {
                string attr = FentevikSvgIconRenderer.ReadString(element, "style");
                if (string.IsNullOrWhiteSpace(attr))
                    return;

                // Declarations are split on ';' and then on the first ':' only. Names are matched
                // case-sensitively, and only fill, stroke and stroke-width are used, with paints
                // at full opacity.
                string[] declarations = attr.Split(';');
                foreach (string declaration in declarations)
                {
                    string[] pair = declaration.Split(new char[] { ':' }, 2);
                    if (pair.Length != 2)
                        continue;
                    string name = pair[0].Trim();
                    string value = pair[1].Trim();
                    if (name == "fill")
                        ApplyPaint(value, 1f, ref style.FillColor, ref style.FillIsNone);
                    else if (name == "stroke")
                        ApplyPaint(value, 1f, ref style.StrokeColor, ref style.StrokeIsNone);
                    else if (name == "stroke-width")
                        style.StrokeWidth = ParseFloat(value, style.StrokeWidth);
                }
            }

            private static void ApplyPaint(string text, float opacity, ref Color color, ref bool isNone)
            {
                text = text.Trim();
                if (string.Equals(text, "none", StringComparison.OrdinalIgnoreCase))
                {
                    // none only sets the flag; the previous color stays in the field.
                    isNone = true;
                    return;
                }

                isNone = false;
                color = ParseColor(text, opacity);
            }

            private static Color ParseColor(string text, float opacity)
            {
                if (string.IsNullOrWhiteSpace(text))
                    return Color.Transparent;

                text = text.Trim();
                // Paint references such as url(...) are not resolved; they become one fixed color
                // at the given opacity.
                if (text.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
                    return Color.FromArgb(Alpha(opacity), Color.FromArgb(244, 123, 32));

                if (text.StartsWith("#", StringComparison.Ordinal))
                {
                    string hex = text.Substring(1);
                    // The short form doubles each digit, so "#f80" becomes "ff8800".
                    if (hex.Length == 3)
                        hex = new string(new char[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
                    int value;
                    if (hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                        return Color.FromArgb(Alpha(opacity), Color.FromArgb(value));
                }

                // Any other text is looked up as a color name, and the opacity again sets the
                // alpha.
                Color named = Color.FromName(text);
                if (named.IsKnownColor || named.IsNamedColor)
                    return Color.FromArgb(Alpha(opacity), named);

                // Text that matched none of the branches above ends as black at the given opacity.
                return Color.FromArgb(Alpha(opacity), Color.Black);
            }

            private static int Alpha(float opacity)
            {
                if (opacity < 0)
                    opacity = 0;
                if (opacity > 1)
                    opacity = 1;
                // Opacity is clamped to 0..1 and scaled to 0..255. Convert.ToInt32 rounds half to
                // even, so 0.5 gives 127.5, which becomes 128.
                return Convert.ToInt32(opacity * 255);
            }

            private static float ParseFloat(string text, float defaultValue)
            {
                // Handles px the same way as ReadFloat, for values from the style attribute, which
                // arrive already trimmed.
                if (text.EndsWith("px", StringComparison.OrdinalIgnoreCase))
                    text = text.Substring(0, text.Length - 2);
                float value;
                return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
            }
        }
    }
}
