using System.Drawing;
using System.Windows.Forms;

namespace App.Results
{
    /// <summary>
    /// Gives each styled form the program icon, read once from the resources.
    /// </summary>
    internal static class FormStyler
    {
        private static Icon icon;

        internal static void Initialize()
        {
            if (icon == null) icon = WindowIconHelper.LoadIcon();
        }

        internal static void Apply(Form form)
        {
            Initialize();
            form.Icon = icon;
        }
    }
}
