namespace App.Results
{
    /// <summary>
    /// A variable's column with the '/' segments of its id.
    /// </summary>
    internal sealed class ColumnTokens<TColumn, TTokens>
    {
        public ColumnTokens(TColumn column, TTokens tokens) { Column = column; Tokens = tokens; }
        public TColumn Column { get; }
        public TTokens Tokens { get; }
    }

    /// <summary>
    /// A variable with its index in the manifest's variable list.
    /// </summary>
    internal sealed class InstallerVersion<TVersion, TInstaller>
    {
        public InstallerVersion(TVersion version, TInstaller installer) { Version = version; Installer = installer; }
        public TVersion Version { get; }
        public TInstaller Installer { get; }
    }
}
