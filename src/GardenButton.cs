using System.Drawing;
using System.Windows.Forms;

namespace TaldeNex.Setup
{
    /// <summary>
    /// The setup's action button: flat and borderless on its soft colour, with its two-line text
    /// (title, then detail) centred.
    /// </summary>
    internal sealed class GardenButton : Button
    {
        internal GardenButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            TextAlign = ContentAlignment.MiddleCenter;
            UseVisualStyleBackColor = false;
        }
    }
}
