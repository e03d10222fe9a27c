using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace SelsaTix.GraphLib
{
/// <summary>
/// Holds one stream's flyout settings: which values to show, as a comma-separated list of tokens,
/// plus colours, border, padding, position offset and per-token decimal places. A token is either a
/// StreamFlyoutField name or one of the prefixed forms below.
/// </summary>
[Serializable]
public class StreamFlyoutConfig
{
public const string DefaultFieldsCsv = "StreamId,SolidTPH,PulpM3H,SolidsPct,P80";
/// <summary>
/// A prefixed token carries a parameter after its prefix, for example "ComponentGrade:Cu", "Dx:80"
/// or "Passing:150" (micrometres). The recovery tokens carry URI-escaped stream and component
/// parts. Prefixes match regardless of case.
/// </summary>
public const string ComponentGradePrefix = "ComponentGrade:";
public const string DxPrefix = "Dx:";
public const string PassingPrefix = "Passing:";
public const string MassRecoveryPrefix = "MassRecovery:";
public const string MetallurgicalRecoveryPrefix = "MetRecovery:";
/// <summary>
/// This value is static, so it is shared by every instance. It holds the field list last assigned
/// through any instance's FieldsCsv setter.
/// </summary>
private static string currentFieldsCsv = DefaultFieldsCsv;
private string fieldsCsv;

/// <summary>
/// This static switch picks between two label wordings. It is read by GetLabel, FormatSizeLabel and
/// the renderer's label and unit text.
/// </summary>
public static bool UseMineralProcessingTerminology { get; set; }
/// <summary>
/// The background starts fully opaque (alpha 255), and values are shown without labels.
/// </summary>
public StreamFlyoutConfig()
{
Visible = true;
ShowLabels = false;
fieldsCsv = DefaultFieldsCsv;
FontSize = 8.25f;
TextColorArgb = Color.Blue.ToArgb();
BackgroundColorArgb = Color.White.ToArgb();
BorderColorArgb = Color.Black.ToArgb();
ShowBorder = true;
Padding = 2;
BackgroundOpacity = 255;
}

/// <summary>
/// Both the getter and the setter fall back to DefaultFieldsCsv for null or whitespace, so readers
/// never see a blank list.
/// </summary>
public static string CurrentFieldsCsv
{
get
{
return string.IsNullOrWhiteSpace(currentFieldsCsv) ? DefaultFieldsCsv : currentFieldsCsv;
}
set
{
currentFieldsCsv = string.IsNullOrWhiteSpace(value) ? DefaultFieldsCsv : value;
}
}

public bool Visible { get; set; }
public bool ShowLabels { get; set; }
/// <summary>
/// Blank input is stored as the default list. Every assignment also overwrites the static
/// CurrentFieldsCsv, and this includes the one made by Clone.
/// </summary>
public string FieldsCsv
{
get
{
return string.IsNullOrWhiteSpace(fieldsCsv) ? DefaultFieldsCsv : fieldsCsv;
}
set
{
fieldsCsv = string.IsNullOrWhiteSpace(value) ? DefaultFieldsCsv : value;
CurrentFieldsCsv = fieldsCsv;
}
}
public bool UseManualOffset { get; set; }
public float OffsetX { get; set; }
public float OffsetY { get; set; }
public float FontSize { get; set; }
public int TextColorArgb { get; set; }
public int BackgroundColorArgb { get; set; }
public int BorderColorArgb { get; set; }
public bool ShowBorder { get; set; }
public int Padding { get; set; }
public int BackgroundOpacity { get; set; }

/// <summary>
/// Yields only tokens that parse as StreamFlyoutField names, ignoring case. Prefixed tokens such as
/// "Dx:50" are skipped, so use GetFieldTokens to get the full list.
/// </summary>
public IEnumerable<StreamFlyoutField> GetFields()
{
foreach (string token in GetFieldTokens())
{
StreamFlyoutField field;
if (Enum.TryParse(token, true, out field))
{
yield return field;
}
}
}

public IEnumerable<string> GetFieldTokens()
{
return GetFieldTokens(FieldsCsv);
}

/// <summary>
/// Joins the enum names with commas. An empty sequence gives "", which the FieldsCsv setter turns
/// back into the default list.
/// </summary>
public void SetFields(IEnumerable<StreamFlyoutField> fields)
{
FieldsCsv = string.Join(",", fields);
}

public void SetFieldTokens(IEnumerable<string> tokens)
{
FieldsCsv = string.Join(",", tokens);
}

/// <summary>
/// A null or blank name produces a bare prefix, and TryGetComponentGradeName rejects that because
/// the name part is empty.
/// </summary>
public static string CreateComponentGradeToken(string componentName)
{
return ComponentGradePrefix + (componentName ?? string.Empty).Trim();
}

/// <summary>
/// Example: "  componentgrade: Cu " is trimmed, its prefix matches ignoring case, and componentName
/// becomes "Cu". The method returns false when nothing follows the prefix.
/// </summary>
public static bool TryGetComponentGradeName(string token, out string componentName)
{
componentName = null;
if (string.IsNullOrWhiteSpace(token))
{
return false;
}

string value = token.Trim();
if (!value.StartsWith(ComponentGradePrefix, StringComparison.OrdinalIgnoreCase))
{
return false;
}

componentName = value.Substring(ComponentGradePrefix.Length).Trim();
return !string.IsNullOrWhiteSpace(componentName);
}

/// <summary>
/// FormatTokenNumber uses invariant culture and drops trailing zeros, so 80 gives "Dx:80" and 12.5
/// gives "Dx:12.5".
/// </summary>
public static string CreateDxToken(double passingPercent)
{
return DxPrefix + FormatTokenNumber(passingPercent);
}

/// <summary>
/// The interval is open: "Dx:0" and "Dx:100" are rejected even though they parse as numbers.
/// </summary>
public static bool TryGetDxPercent(string token, out double passingPercent)
{
return TryGetNumberToken(token, DxPrefix, out passingPercent)
&& passingPercent > 0.0
&& passingPercent < 100.0;
}

public static string CreatePassingToken(double sizeMicrometers)
{
return PassingPrefix + FormatTokenNumber(sizeMicrometers);
}

/// <summary>
/// A size of zero is accepted, and only negative sizes are rejected.
/// </summary>
public static bool TryGetPassingSizeMicrometers(string token, out double sizeMicrometers)
{
return TryGetNumberToken(token, PassingPrefix, out sizeMicrometers) && sizeMicrometers >= 0.0;
}

/// <summary>
/// Escaping turns characters such as ':' and ',' into %-sequences. That keeps the reference from
/// splitting the comma-separated field list or the metallurgical recovery separator.
/// </summary>
public static string CreateMassRecoveryToken(string referenceStreamGuid)
{
return MassRecoveryPrefix + EncodeTokenPart(referenceStreamGuid);
}

public static bool TryGetMassRecoveryReference(string token, out string referenceStreamGuid)
{
referenceStreamGuid = null;
string remainder;
if (!TryGetTokenRemainder(token, MassRecoveryPrefix, out remainder))
{
return false;
}

referenceStreamGuid = DecodeTokenPart(remainder);
return !string.IsNullOrWhiteSpace(referenceStreamGuid);
}

public static string CreateMetallurgicalRecoveryToken(string referenceStreamGuid, string componentName)
{
return MetallurgicalRecoveryPrefix +
EncodeTokenPart(referenceStreamGuid) + ":" +
EncodeTokenPart(componentName);
}

/// <summary>
/// Example: "MetRecovery:abc:Cu" yields reference "abc" and component "Cu". Colons inside either
/// part were escaped when the token was created, so the first raw ':' of the remainder is the
/// separator.
/// </summary>
public static bool TryGetMetallurgicalRecovery(string token, out string referenceStreamGuid, out string componentName)
{
referenceStreamGuid = null;
componentName = null;
string remainder;
if (!TryGetTokenRemainder(token, MetallurgicalRecoveryPrefix, out remainder))
{
return false;
}

int separator = remainder.IndexOf(':');
// A separator at 0 means the reference part is empty. A separator at the last position means the
// component part is empty.
if (separator <= 0 || separator >= remainder.Length - 1)
{
return false;
}

referenceStreamGuid = DecodeTokenPart(remainder.Substring(0, separator));
componentName = DecodeTokenPart(remainder.Substring(separator + 1));
return !string.IsNullOrWhiteSpace(referenceStreamGuid) && !string.IsNullOrWhiteSpace(componentName);
}

/// <summary>
/// Builds the legend from the same tokens and with the same layout as
/// StreamFlyoutRenderer.BuildText. Up to two labels go on one line, joined by three spaces. A
/// longer list is split over two lines, and the first line gets the rounded-up half: five labels
/// give three on the first line and two on the second.
/// </summary>
public static string BuildLegendText(string fieldsCsv)
{
List<string> parts = new List<string>();
foreach (string token in GetFieldTokens(fieldsCsv))
{
parts.Add(GetLabel(token));
}

if (parts.Count == 0)
{
return string.Empty;
}

if (parts.Count <= 2)
{
return string.Join("   ", parts.ToArray());
}

int firstCount = (int)Math.Ceiling(parts.Count / 2.0);
return string.Join("   ", parts.GetRange(0, firstCount).ToArray()) + Environment.NewLine + string.Join("   ", parts.GetRange(firstCount, parts.Count - firstCount).ToArray());
}

/// <summary>
/// The mineral-processing wording covers only some fields. StreamId, ComponentGrades and any other
/// field fall through to the second switch.
/// </summary>
public static string GetLabel(StreamFlyoutField field)
{
if (UseMineralProcessingTerminology)
{
switch (field)
{
case StreamFlyoutField.GlobalTPH: return "Slurry mass (t/h)";
case StreamFlyoutField.SolidTPH: return "Dry solids (t/h)";
case StreamFlyoutField.WaterM3H: return "Water (m³/h)";
case StreamFlyoutField.PulpM3H: return "Slurry (m³/h)";
case StreamFlyoutField.SolidsPct: return "Solids (% w/w)";
case StreamFlyoutField.SolidSG: return "Solids density (t/m³)";
case StreamFlyoutField.PulpSG: return "Slurry density (t/m³)";
case StreamFlyoutField.SolidVolumetricFraction: return "Solids volume fraction";
case StreamFlyoutField.P80: return "P80";
case StreamFlyoutField.Passing1mm: return "Passing 1 mm (%)";
}
}
switch (field)
{
case StreamFlyoutField.StreamId: return "Stream";
case StreamFlyoutField.GlobalTPH: return "Total(t/h)";
case StreamFlyoutField.SolidTPH: return "Solid(t/h)";
case StreamFlyoutField.WaterM3H: return "Water(m3/h)";
case StreamFlyoutField.PulpM3H: return "Pulp(m3/h)";
case StreamFlyoutField.SolidsPct: return "%Solid";
case StreamFlyoutField.SolidSG: return "Solid SG(t/m3)";
case StreamFlyoutField.PulpSG: return "Pulp SG(t/m3)";
case StreamFlyoutField.SolidVolumetricFraction: return "Solid volume fraction";
case StreamFlyoutField.P80: return "P80";
case StreamFlyoutField.Passing1mm: return "%Passing 1 mm";
case StreamFlyoutField.ComponentGrades: return "Grades";
default: return field.ToString();
}
}

/// <summary>
/// Tries the enum name first, then each prefix in turn. A token that matches nothing is returned
/// unchanged as its own label.
/// </summary>
public static string GetLabel(string token)
{
StreamFlyoutField field;
if (Enum.TryParse(token, true, out field))
{
return GetLabel(field);
}

string componentName;
if (TryGetComponentGradeName(token, out componentName))
{
return componentName + (UseMineralProcessingTerminology ? " grade" : " Grade");
}

double percent;
if (TryGetDxPercent(token, out percent))
{
return "D" + FormatTokenNumber(percent);
}

// Here percent receives a size in micrometres, not a percentage.
if (TryGetPassingSizeMicrometers(token, out percent))
{
return (UseMineralProcessingTerminology ? "Passing " : "%Passing ") + FormatSizeLabel(percent);
}

string streamGuid;
if (TryGetMassRecoveryReference(token, out streamGuid))
{
return "Mass recovery";
}

if (TryGetMetallurgicalRecovery(token, out streamGuid, out componentName))
{
return (UseMineralProcessingTerminology ? "Component recovery " : "Met. recovery ") + componentName;
}

return token;
}

/// <summary>
/// Sizes of 1000 µm and above are shown in millimetres: 1500 gives "1.5 mm" and 150 gives "150 um"
/// (or "150 µm").
/// </summary>
public static string FormatSizeLabel(double sizeMicrometers)
{
if (sizeMicrometers >= 1000.0)
{
return FormatTokenNumber(sizeMicrometers / 1000.0) + " mm";
}

return FormatTokenNumber(sizeMicrometers) + (UseMineralProcessingTerminology ? " µm" : " um");
}

/// <summary>
/// NumberStyles.Float with invariant culture also accepts "NaN" and "Infinity", so those results
/// are rejected explicitly after parsing.
/// </summary>
private static bool TryGetNumberToken(string token, string prefix, out double value)
{
value = 0.0;
string remainder;
return TryGetTokenRemainder(token, prefix, out remainder) &&
double.TryParse(remainder, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
!double.IsNaN(value) &&
!double.IsInfinity(value);
}

/// <summary>
/// The remainder is trimmed and must be non-blank, so "Dx:" and "Dx:   " both fail. Callers pass
/// tokens that GetFieldTokens has already trimmed.
/// </summary>
private static bool TryGetTokenRemainder(string token, string prefix, out string remainder)
{
remainder = null;
if (string.IsNullOrWhiteSpace(token) || !token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
{
return false;
}

remainder = token.Substring(prefix.Length).Trim();
return !string.IsNullOrWhiteSpace(remainder);
}

private static string EncodeTokenPart(string value)
{
return Uri.EscapeDataString((value ?? string.Empty).Trim());
}

/// <summary>
/// If unescaping throws, the raw text is returned so that parsing the token still goes on.
/// </summary>
private static string DecodeTokenPart(string value)
{
try
{
return Uri.UnescapeDataString(value ?? string.Empty);
}
catch
{
return value ?? string.Empty;
}
}

private static string FormatTokenNumber(double value)
{
return value.ToString("0.########", CultureInfo.InvariantCulture);
}

/// <summary>
/// Splits on commas, trims each entry and drops blank ones: "StreamId, ,P80" gives "StreamId" and
/// "P80". Duplicates and unknown tokens are kept.
/// </summary>
private static IEnumerable<string> GetFieldTokens(string fieldsCsv)
{
if (string.IsNullOrWhiteSpace(fieldsCsv))
{
yield break;
}

string[] values = fieldsCsv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
foreach (string raw in values)
{
string token = raw.Trim();
if (!string.IsNullOrWhiteSpace(token))
{
yield return token;
}
}
}

/// <summary>
/// Stores the location as an offset from the anchor. Draw adds the offset back to the anchor, so a
/// moved flyout keeps its place relative to the anchor.
/// </summary>
public void SetManualPosition(PointF anchor, PointF location)
{
UseManualOffset = true;
OffsetX = location.X - anchor.X;
OffsetY = location.Y - anchor.Y;
}

public void ResetPosition()
{
UseManualOffset = false;
OffsetX = 0;
OffsetY = 0;
}

/// <summary>
/// FieldsCsv is copied through its setter, so cloning also writes the static CurrentFieldsCsv.
/// </summary>
public StreamFlyoutConfig Clone()
{
return new StreamFlyoutConfig
{
Visible = Visible,
ShowLabels = ShowLabels,
FieldsCsv = FieldsCsv,
DecimalPlacesSettings = DecimalPlacesSettings,
UseManualOffset = UseManualOffset,
OffsetX = OffsetX,
OffsetY = OffsetY,
FontSize = FontSize,
TextColorArgb = TextColorArgb,
BackgroundColorArgb = BackgroundColorArgb,
BorderColorArgb = BorderColorArgb,
ShowBorder = ShowBorder,
Padding = Padding,
BackgroundOpacity = BackgroundOpacity
};
}

// Format: "token=digits" entries joined with ';'.
public string DecimalPlacesSettings { get; set; }

/// <summary>
/// Each ';' entry is split at its last '=', and the key is compared with the token ignoring case.
/// Only values from 0 to 8 count, and the first valid match wins. Example: "P80=1;Dx:50=2" returns
/// 2 for "dx:50". A result of null means the caller formats with FormatNumber's default of up to
/// two decimals.
/// </summary>
public int? GetDecimalPlaces(string token)
{
foreach (string entry in (DecimalPlacesSettings ?? string.Empty).Split(new char[] { ';' }))
{
int separator = entry.LastIndexOf('=');
int value;
if (separator > 0 &&
string.Equals(entry.Substring(0, separator), token, StringComparison.OrdinalIgnoreCase) &&
int.TryParse(entry.Substring(separator + 1), out value) && value >= 0 && value <= 8)
{
return value;
}
}

return null;
}

/// <summary>
/// Rebuilds the list without any earlier entry for this token. Entries with no '=' or an empty key
/// are dropped too. The new entry is appended with its value clamped to 0–8, so 12 is stored as 8
/// and -1 as 0.
/// </summary>
public void SetDecimalPlaces(string token, int value)
{
List<string> entries = new List<string>();
foreach (string entry in (DecimalPlacesSettings ?? string.Empty).Split(new char[] { ';' }))
{
int separator = entry.LastIndexOf('=');
if (separator > 0 && !string.Equals(entry.Substring(0, separator), token, StringComparison.OrdinalIgnoreCase))
{
entries.Add(entry);
}
}

entries.Add(token + "=" + Math.Max(0, Math.Min(8, value)).ToString(CultureInfo.InvariantCulture));
DecimalPlacesSettings = string.Join(";", entries.ToArray());
}

/// <summary>
/// Shows at most two decimals and drops trailing zeros: 3.456 gives "3.46" and 2.0 gives "2".
/// </summary>
internal static string FormatNumber(double value)
{
return value.ToString("0.##", CultureInfo.InvariantCulture);
}

/// <summary>
/// A given decimals value forces a fixed count, so 2.0 with 3 gives "2.000". Without one, the
/// two-decimal default applies.
/// </summary>
internal static string FormatNumber(double value, int? decimals)
{
return decimals.HasValue ? value.ToString("F" + decimals.Value, CultureInfo.InvariantCulture) : FormatNumber(value);
}
}

/// <summary>
/// Turns a stream's values into flyout text according to a StreamFlyoutConfig, and paints that text
/// in a filled, optionally bordered box.
/// </summary>
public static class StreamFlyoutRenderer
{
[CLSCompliant(false)]
public static string BuildText(SelsaTixWarp.StreamWarp stream, StreamFlyoutConfig config)
{
if (stream == null || config == null)
{
return string.Empty;
}

// A stream with an overlay message displays it instead of the configured figures.
if (!string.IsNullOrWhiteSpace(stream.BalanceOverlayText))
{
return stream.BalanceOverlayText;
}

List<string> parts = new List<string>();
foreach (string token in config.GetFieldTokens())
{
string text = FormatToken(stream, token, config.ShowLabels, config.GetDecimalPlaces(token));
if (!string.IsNullOrWhiteSpace(text))
{
parts.Add(text);
}
}

if (parts.Count == 0)
{
return string.Empty;
}

if (parts.Count <= 2)
{
return string.Join("   ", parts.ToArray());
}

int firstCount = (int)Math.Ceiling(parts.Count / 2.0);
return string.Join("   ", parts.GetRange(0, firstCount).ToArray()) + Environment.NewLine + string.Join("   ", parts.GetRange(firstCount, parts.Count - firstCount).ToArray());
}

[CLSCompliant(false)]
public static RectangleF Draw(Graphics graphics, SelsaTixWarp.StreamWarp stream, StreamFlyoutConfig config, Font font, PointF anchor, PointF defaultLocation)
{
if (graphics == null || stream == null || config == null || font == null || !config.Visible)
{
return RectangleF.Empty;
}

if (stream.RenderCache == null)
{
stream.RenderCache = new FENTEVIK.Player.Rendering.ReplayFlyoutCache();
}

stream.RenderCache.Update(stream, config, font, graphics);
string text = stream.RenderCache.Text;
if (string.IsNullOrWhiteSpace(text))
{
return RectangleF.Empty;
}

Font renderFont = stream.RenderCache.Font;
bool disposeFont = false;
SizeF size = stream.RenderCache.Size;
// With a manual offset, the top-left corner is anchor plus offset. Otherwise the text size is
// centred on defaultLocation and padding grows the box right and down. Example: size 40×20 at
// (100,50) with padding 2 gives origin (80,40) and a 44×24 box.
PointF origin = config.UseManualOffset
? new PointF(anchor.X + config.OffsetX, anchor.Y + config.OffsetY)
: new PointF(defaultLocation.X - size.Width / 2.0f, defaultLocation.Y - size.Height / 2.0f);
// A negative padding counts as zero.
int padding = Math.Max(0, config.Padding);
RectangleF box = new RectangleF(origin.X, origin.Y, size.Width + padding * 2.0f, size.Height + padding * 2.0f);
// The background's alpha comes from BackgroundOpacity, clamped to 0–255, and replaces any alpha
// stored in BackgroundColorArgb. The text and border colours keep their stored alpha.
Color backColor = Color.FromArgb(ClampAlpha(config.BackgroundOpacity), Color.FromArgb(config.BackgroundColorArgb));
Color textColor = Color.FromArgb(config.TextColorArgb);
Color borderColor = Color.FromArgb(config.BorderColorArgb);

using (Brush backBrush = new SolidBrush(backColor))
using (Brush textBrush = new SolidBrush(textColor))
{
graphics.FillRectangle(backBrush, box);
if (config.ShowBorder)
{
using (Pen borderPen = new Pen(borderColor, 1.0f))
{
graphics.DrawRectangle(borderPen, Rectangle.Round(box));
}
}
// The text is inset by the padding from the box's top-left corner.
graphics.DrawString(text, renderFont, textBrush, new PointF(origin.X + padding, origin.Y + padding));
}

if (disposeFont)
{
renderFont.Dispose();
}

return box;
}

private static int ClampAlpha(int alpha)
{
if (alpha < 0) return 0;
if (alpha > 255) return 255;
return alpha;
}

/// <summary>
/// ComponentGrades is handed wholly to the stream, label included. Every other field takes its
/// label from GetLabel and formats its value, giving "label: value" when showLabel is set. A field
/// not in the switch gives an empty value.
/// </summary>
private static string FormatField(SelsaTixWarp.StreamWarp stream, StreamFlyoutField field, bool showLabel, int? decimals)
{
switch (field)
{
case StreamFlyoutField.ComponentGrades:
return stream.GetComponentGradesText(showLabel, decimals);
}

string label;
string value;
switch (field)
{
case StreamFlyoutField.StreamId:
label = StreamFlyoutConfig.GetLabel(field);
value = stream.StreamAutoID.ToString();
break;
case StreamFlyoutField.GlobalTPH:
label = StreamFlyoutConfig.GetLabel(field);
value = StreamFlyoutConfig.FormatNumber(stream.GlobalTPHSimulated, decimals);
break;
case StreamFlyoutField.SolidTPH:
label = StreamFlyoutConfig.GetLabel(field);
value = StreamFlyoutConfig.FormatNumber(stream.SolidTPHSimulated, decimals);
break;
case StreamFlyoutField.WaterM3H:
label = StreamFlyoutConfig.GetLabel(field);
value = StreamFlyoutConfig.FormatNumber(stream.WaterM3HSimulated, decimals);
break;
case StreamFlyoutField.PulpM3H:
label = StreamFlyoutConfig.GetLabel(field);
value = StreamFlyoutConfig.FormatNumber(stream.VolumetricFlowSimulated, decimals);
break;
case StreamFlyoutField.SolidsPct:
label = StreamFlyoutConfig.GetLabel(field);
value = StreamFlyoutConfig.FormatNumber(stream.SolidsPctSimulated, decimals);
break;
case StreamFlyoutField.SolidSG:
label = StreamFlyoutConfig.GetLabel(field);
value = StreamFlyoutConfig.FormatNumber(stream.SolidSGSimulated, decimals);
break;
case StreamFlyoutField.PulpSG:
label = StreamFlyoutConfig.GetLabel(field);
value = StreamFlyoutConfig.FormatNumber(stream.PulpSGSimulated, decimals);
break;
case StreamFlyoutField.SolidVolumetricFraction:
label = StreamFlyoutConfig.GetLabel(field);
value = StreamFlyoutConfig.FormatNumber(stream.SolidVolumetricFractionSimulated, decimals);
break;
case StreamFlyoutField.P80:
label = StreamFlyoutConfig.GetLabel(field);
value = FormatParticleSize(stream.P80Simulated, decimals);
break;
case StreamFlyoutField.Passing1mm:
label = StreamFlyoutConfig.GetLabel(field);
value = StreamFlyoutConfig.FormatNumber(stream.Passing1mmSimulated, decimals) + "%";
break;
default:
label = field.ToString();
value = string.Empty;
break;
}

return showLabel ? label + ": " + value : value;
}

/// <summary>
/// Recognises tokens in the same order as StreamFlyoutConfig.GetLabel. An unrecognised token gives
/// an empty string, and BuildText then leaves it out.
/// </summary>
private static string FormatToken(SelsaTixWarp.StreamWarp stream, string token, bool showLabel, int? decimals)
{
StreamFlyoutField field;
if (Enum.TryParse(token, true, out field))
{
return FormatField(stream, field, showLabel, decimals);
}

string componentName;
if (StreamFlyoutConfig.TryGetComponentGradeName(token, out componentName))
{
// This branch ignores showLabel, so the stream alone decides the text.
return stream.GetComponentGradeText(componentName, decimals);
}

double percent;
if (StreamFlyoutConfig.TryGetDxPercent(token, out percent))
{
// This label shows at most two decimals, while GetLabel shows up to eight for the same token.
string label = "D" + StreamFlyoutConfig.FormatNumber(percent);
string value = FormatParticleSize(stream.GetDx(percent), decimals);
return showLabel ? label + ": " + value : value;
}

if (StreamFlyoutConfig.TryGetPassingSizeMicrometers(token, out percent))
{
string label = "%Passing " + StreamFlyoutConfig.FormatSizeLabel(percent);
string value = StreamFlyoutConfig.FormatNumber(stream.GetPassingPercent(percent), decimals) + "%";
return showLabel ? label + ": " + value : value;
}

string referenceStreamGuid;
if (StreamFlyoutConfig.TryGetMassRecoveryReference(token, out referenceStreamGuid))
{
string label = (StreamFlyoutConfig.UseMineralProcessingTerminology ? "Mass recovery vs " : "Mass rec. vs ") +
stream.GetReferenceStreamLabel(referenceStreamGuid);
string value = FormatPercentOrUnavailable(stream.GetMassRecoveryPercent(referenceStreamGuid), decimals);
return showLabel ? label + ": " + value : value;
}

if (StreamFlyoutConfig.TryGetMetallurgicalRecovery(token, out referenceStreamGuid, out componentName))
{
string label = componentName +
(StreamFlyoutConfig.UseMineralProcessingTerminology ? " recovery vs " : " rec. vs ") +
stream.GetReferenceStreamLabel(referenceStreamGuid);
string value = FormatPercentOrUnavailable(stream.GetMetallurgicalRecoveryPercent(referenceStreamGuid, componentName), decimals);
return showLabel ? label + ": " + value : value;
}

return string.Empty;
}

/// <summary>
/// With no decimals set, 1500 µm gives "1.5mm", or "1.5 mm" with mineral-processing wording, and 75
/// gives "75um" or "75 µm".
/// </summary>
private static string FormatParticleSize(double sizeMicrometers, int? decimals)
{
return sizeMicrometers >= 1000.0
? StreamFlyoutConfig.FormatNumber(sizeMicrometers / 1000.0, decimals) + (StreamFlyoutConfig.UseMineralProcessingTerminology ? " mm" : "mm")
: StreamFlyoutConfig.FormatNumber(sizeMicrometers, decimals) + (StreamFlyoutConfig.UseMineralProcessingTerminology ? " µm" : "um");
}

/// <summary>
/// A NaN or infinite result is shown as "n/a" instead of a number with "%".
/// </summary>
private static string FormatPercentOrUnavailable(double value, int? decimals)
{
return double.IsNaN(value) || double.IsInfinity(value)
? "n/a"
: StreamFlyoutConfig.FormatNumber(value, decimals) + "%";
}
}
}
