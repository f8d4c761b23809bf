using System.Windows.Forms;
namespace BTSOU_Plus
{
    public partial class BTSOU_Plus
    {
        private StatusStrip statusStrip_Main;
        private ToolStripStatusLabel toolStripStatusLabel_Status;

        private void InitializeComponent()
        {
            this.statusStrip_Main = new StatusStrip();
            this.toolStripStatusLabel_Status = new ToolStripStatusLabel();
            this.statusStrip_Main.SuspendLayout();
            this.SuspendLayout();

            // 
            // statusStrip_Main
            // 
            this.statusStrip_Main.Items.AddRange(new ToolStripItem[] { this.toolStripStatusLabel_Status });
            this.statusStrip_Main.Dock = DockStyle.Bottom;
            // 
            // toolStripStatusLabel_Status
            // 
            this.toolStripStatusLabel_Status.Text = "就绪";

            // 
            // BTSOU_Plus
            // 
            this.ClientSize = new System.Drawing.Size(800, 600);
            this.Controls.Add(this.statusStrip_Main);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "BTSOU_Plus";
            this.statusStrip_Main.ResumeLayout(false);
            this.statusStrip_Main.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
