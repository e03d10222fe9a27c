using System.Windows.Forms;
using App.Strings;

namespace App.Results
{
    /// <summary>
    /// Builds the main tool strip's shared command items.
    /// </summary>
    internal static class AppInitializer
    {
        /// <summary>
        /// Puts the shared command items on the tool strip before MainForm.InitializeConnection
        /// looks for them: it turns ReleaseMode into the public-result button (publishButton, so it
        /// must be a ToolStripButton) and renames Dark; InitializeLayout then removes InvertColors
        /// and gives Calculate and Reset their icons.
        /// </summary>
        internal static void Initialize(ToolStrip toolStrip)
        {
            foreach (string text in new[] { StringTable.Calculate(), StringTable.Reset(), StringTable.InvertColors(), StringTable.ReleaseMode(), StringTable.Dark() })
                toolStrip.Items.Add(new ToolStripButton(text));
        }
    }
}
