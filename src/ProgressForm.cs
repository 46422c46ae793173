using System.Drawing;
using System.Windows.Forms;

namespace InventorToCADLib
{
    public class ProgressForm : Form
    {
        public ProgressBar progressBar1;

        public ProgressForm()
        {
            progressBar1 = new ProgressBar();
            progressBar1.Location = new Point(12, 12);
            progressBar1.Size = new Size(360, 23);
            progressBar1.Step = 1;

            ClientSize = new Size(384, 47);
            Controls.Add(progressBar1);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
        }
    }
}
