// Stand-in for SlimDX: RenderForm, a plain Windows Forms window for rendering into.
using System.Drawing;
using System.Windows.Forms;

namespace SlimDX.Windows
{
    /// <summary>A form titled with the given text and an 800 x 600 client area.</summary>
    public class RenderForm : Form
    {
        public RenderForm(string text)
        {
            Text = text;
            ClientSize = new Size(800, 600);
        }
    }
}
