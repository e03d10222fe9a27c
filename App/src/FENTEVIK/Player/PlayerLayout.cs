using System;
using System.Collections.Generic;

namespace FENTEVIK.Player {
  // Para sa layout saving ng user
  // Ang user ay mag-aadjust ng position, size, kulay, etc. ng iba’t ibang elements (equipment, stream, grid, background) para magmukhang maganda at madaling intindihin
  // Ang app ay magsa-save ng mga ito para kapag nagbukas ulit ay naka-layout na
  public sealed class PlayerLayout {
    /// <summary>
    /// Starts at 1 for a newly created layout; a loaded file keeps whatever number it was saved
    /// with.
    /// </summary>
    public int Version { get; set; } = 1;
    public string ProjectId { get; set; }

    public int BackgroundType { get; set; }
    public int BackgroundColor { get; set; }
    public int GradientTop { get; set; }
    public int GradientBottom { get; set; }
    public string BackgroundImage { get; set; }

    public bool Grid { get; set; }
    public bool Snap { get; set; }
    public int GridSize { get; set; }

    public float Zoom { get; set; }
    public int ScrollX { get; set; }
    public int ScrollY { get; set; }

    /// <summary>
    /// Nullable so a layout that never placed the legend can be told apart from one placed at zero.
    /// </summary>
    public float? LegendX { get; set; }
    public float? LegendY { get; set; }

    public int FlyoutMode { get; set; }
    public int AnalysisWidth { get; set; }
    /// <summary>
    /// Defaults to true so the analysis panel is visible in a new layout unless a saved value turns
    /// it off.
    /// </summary>
    public bool AnalysisVisible { get; set; } = true;
    public bool TimelineCollapsed { get; set; }
    public bool LoopPlayback { get; set; }
    /// <summary>
    /// Nullable; null means no saved timeline view range, which is not the same as a range starting
    /// at zero seconds.
    /// </summary>
    public double? TimelineViewStartSeconds { get; set; }
    public double? TimelineViewEndSeconds { get; set; }
    public SavedPlot DisplayedTrend { get; set; }
    public bool TrendIndependentScales { get; set; }
    public ChartComposition Composition { get; set; }
    /// <summary>
    /// Defaults to 6 so a new layout shows six significant digits instead of zero.
    /// </summary>
    public int DisplaySignificantDigits { get; set; } = 6;
    public bool InspectorChartExpanded { get; set; }
    public int InputHeight { get; set; }
    public int OutputHeight { get; set; }
    public bool SizesInMillimeters { get; set; }
    public bool ComponentCurves { get; set; }
    public bool ShowExperimentalData { get; set; }
    /// <summary>
    /// Nullable like the timeline range, so a missing trend window is not read as one starting at
    /// zero seconds.
    /// </summary>
    public double? TrendStartSeconds { get; set; }
    public double? TrendEndSeconds { get; set; }
    public int TimeUnitIndex { get; set; }

    /// <summary>
    /// The lists start empty rather than null, so a new layout can be added to or looped over at
    /// once.
    /// </summary>
    public List<SavedPlot> Charts { get; set; } = new List<SavedPlot> ();
    public List<EquipmentVisual> Equipment { get; set; } = new List<EquipmentVisual> ();
    public List<StreamVisual> Streams { get; set; } = new List<StreamVisual> ();
  }

  // Para sa equipment
  // Ang design: lahat ng binago ng user sa isang equipment (position, size, label, icon, etc.) kailangan i-save
  public sealed class EquipmentVisual {
    public string Id { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public string Label { get; set; }
    public bool ShowLabel { get; set; }
    public bool ShowBuffer { get; set; }
    public float FontSize { get; set; }
    public int TextColor { get; set; }
    public float IconScale { get; set; }
    public bool Flip { get; set; }
    public bool Resizable { get; set; }
    public string CustomIcon { get; set; }
    /// <summary>
    /// Starts empty so equipment with no saved ports still has a usable list.
    /// </summary>
    public List<PortVisual> Ports { get; set; } = new List<PortVisual> ();
  }

  // Para sa equipment na may ports
  // Ang app ay magsa-save ng position and name ng bawat port para maging malinaw kung saan naka-connect ang streams
  public sealed class PortVisual {
    public string Name { get; set; }
    public int Position { get; set; }
  }

  // Para sa stream na mga lines na nag-co-connect ng equipment
  // Sa design: lahat ng binago ng user sa isang stream (pag-alis o pagpapakita ng label, kulay, sukat, arrowheads) kailangan i-save
  // Ang app ay magsa-save ng lahat ng ito para kapag na-open ulit ay katulad ng huling presentasyon.
  public sealed class StreamVisual {
    public string Id { get; set; }
    /// <summary>
    /// Links by unit id and port name, so these must match an equipment Id and one of its port
    /// Names.
    /// </summary>
    public string FromUnit { get; set; }
    public string FromPort { get; set; }
    public string ToUnit { get; set; }
    public string ToPort { get; set; }
    public bool ShowLabel { get; set; }
    public int LineColor { get; set; }
    public int LineWeight { get; set; }
    public int LineStyle { get; set; }
    public int Arrowheads { get; set; }
    public float FontSize { get; set; }
    public int TextColor { get; set; }
    public Exchange.ResultFlyout Flyout { get; set; }
    /// <summary>
    /// Starts empty, so a stream with no saved points has an empty list rather than null.
    /// </summary>
    public List<Exchange.ResultPoint> Points { get; set; } = new List<Exchange.ResultPoint> ();
  }
}
