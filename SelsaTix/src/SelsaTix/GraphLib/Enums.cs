namespace SelsaTix.GraphLib
{
    /// <summary>
    /// The side of its shape a connector sits on. Top to Left are 0 to 3 in clockwise order, so a
    /// quarter turn adds one modulo 4.
    /// </summary>
    public enum ConnectorLocations
    {
        Top,
        Right,
        Bottom,
        Left,
        Center,
        Unlocated,
        Unknown
    }

    /// <summary>
    /// How the end of a connection is drawn. Seven values are stored in layouts; only
    /// RightFilledArrow draws a mark, a filled arrow at the To end. The numbered names are
    /// placeholders that draw the plain line.
    /// </summary>
    public enum ConnectionEnds
    {
        End0,
        RightFilledArrow,
        End2,
        End3,
        End4,
        End5,
        End6
    }

    public enum CanvasBackgroundTypes
    {
        FlatColor,
        Gradient,
        Image
    }

    /// <summary>
    /// Pen width of a connection: Thin is 1, Normal 2 and the placeholder Weight2 is 3 units.
    /// </summary>
    public enum ConnectionWeight
    {
        Thin,
        Normal,
        Weight2
    }

    /// <summary>
    /// The figures a stream flyout can show. The names are stored as text in FieldsCsv, so they
    /// must not be renamed.
    /// </summary>
    public enum StreamFlyoutField
    {
        StreamId,
        GlobalTPH,
        SolidTPH,
        WaterM3H,
        PulpM3H,
        SolidsPct,
        SolidSG,
        PulpSG,
        SolidVolumetricFraction,
        P80,
        Passing1mm,
        ComponentGrades
    }
}
