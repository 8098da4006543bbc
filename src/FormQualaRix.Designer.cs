using System.Drawing;
using System.Windows.Forms;

namespace QualaRix
{
    partial class FormQualaRix
    {
        private Label labelDongle;

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 60 个手写板位置：pictureBox1…pictureBox60，下面各有一个显示地址的 label
            labels = new Label[60];
            pictureBoxes = new PictureBox[60];
            for (int i = 0; i < 60; i++)
            {
                pictureBoxes[i] = new PictureBox();
                pictureBoxes[i].Name = "pictureBox" + (i + 1);
                pictureBoxes[i].Location = new Point(10 + i % 10 * 126, 30 + i / 10 * 114);
                pictureBoxes[i].Size = new Size(120, 90);
                pictureBoxes[i].SizeMode = PictureBoxSizeMode.Zoom;
                pictureBoxes[i].BorderStyle = BorderStyle.FixedSingle;
                pictureBoxes[i].BackColor = Color.White;
                labels[i] = new Label();
                labels[i].Name = "label" + (i + 1);
                labels[i].Location = new Point(10 + i % 10 * 126, 121 + i / 10 * 114);
                labels[i].Size = new Size(120, 18);
                labels[i].TextAlign = ContentAlignment.MiddleCenter;
                this.Controls.Add(pictureBoxes[i]);
                this.Controls.Add(labels[i]);
            }
            this.labelDongle = new Label();
            this.labelDongle.Name = "labelDongle";
            this.labelDongle.Location = new Point(10, 6);
            this.labelDongle.Size = new Size(400, 20);
            this.Controls.Add(this.labelDongle);
            this.ClientSize = new Size(1270, 720);
            this.Name = "FormQualaRix";
            this.Text = "QualaRix";
            this.Load += new System.EventHandler(this.FormQualaRix_Load);
            this.FormClosing += new FormClosingEventHandler(this.FormQualaRix_FormClosing);
            this.ResumeLayout(false);
        }
    }
}
