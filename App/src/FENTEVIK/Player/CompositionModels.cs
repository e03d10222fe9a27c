namespace FENTEVIK.Player
{
	/// <summary>
	/// One panel (a single SavedPlot) inside a composition, plus
	/// an optional reference value.
	/// </summary>
	public sealed class CompositionPanel
	{
		/// <summary>
		/// The underlying plot.
		/// </summary>
		public SavedPlot Plot { get; set; }

		/// <summary>
		/// Optional reference value for this panel (e.g. a
		/// pressure setpoint); null when none is set.
		/// </summary>
		public double? Reference { get; set; }

		public override string ToString()
		{
			// Plot must be set before this is called. A title that is null, empty or only
			// whitespace falls back to the plot's name.
			if (!string.IsNullOrWhiteSpace(this.Plot.Title))
				return this.Plot.Title;
			return this.Plot.Name;
		}
	}

	/// <summary>
	/// A labelled time band, shared across every panel in the
	/// composition.
	/// </summary>
	public sealed class CompositionBand
	{
		/// <summary>
		/// Short label for the band.
		/// </summary>
		public string Label { get; set; }

		/// <summary>
		/// Band start, in seconds from the start of the data.
		/// </summary>
		public double StartSeconds { get; set; }

		/// <summary>
		/// Band end, in seconds from the start of the data.
		/// </summary>
		public double EndSeconds { get; set; }

		/// <summary>
		/// Packed ARGB color for this band -- e.g.
		/// the value returned by
		/// System.Drawing.Color.FromArgb(...).ToArgb().
		/// </summary>
		public int ColorArgb { get; set; }

		public override string ToString()
		{
			// The numbers format in the current culture, so "Ramp", 12.5 and 30 give "Ramp [12.5 -
			// 30]" or "Ramp [12,5 - 30]". A null label concatenates as empty.
			return this.Label + " [" + 
				this.StartSeconds.ToString() + " - " +
				this.EndSeconds.ToString() + "]";
		}
	}
}
