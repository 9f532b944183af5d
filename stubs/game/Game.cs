// Stand-in for the game Chmatákov 2, which can't be had here: a window that says so, no game.
using System.Drawing;
using System.Windows.Forms;

internal static class Game
{
    private static void Main()
    {
        var form = new Form { Text = "Chmatákov 2", ClientSize = new Size(420, 120) };
        form.Controls.Add(new Label { Text = "Tento program jen zastupuje hru Chmatákov 2. Není to hra.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        Application.Run(form);
    }
}
