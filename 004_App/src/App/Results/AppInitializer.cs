using System.Windows.Forms;

namespace App.Results
{
    /// <summary>
    /// Builds the main menu's items.
    /// </summary>
    internal static class AppInitializer
    {
        internal static ToolStripMenuItem A(MainForm form, string product) => WindowIconHelper.CreateAboutMenuItem(form, product);

        internal static void Initialize(MainForm form)
        {
        }
    }
}
