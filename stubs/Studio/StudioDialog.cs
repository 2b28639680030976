// Stand-in for the recording studio dialog of the maker's other program, which is not rebuilt here:
// it only says the studio is not available in this build.
using System.Windows.Forms;

namespace CylaVik.Studio
{
    public class StudioDialog : Form
    {
        // The arguments configure the real studio; this stand-in ignores them.
        public StudioDialog(bool embedded, string path, bool startRecording)
        {
            Text = "録音ラボ"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Padding = new Padding(12);
            var close = new Button { Text = "閉じる", DialogResult = DialogResult.OK, AutoSize = true, Anchor = AnchorStyles.Right };
            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            layout.Controls.Add(new Label { Text = "録音ラボはこのビルドでは利用できません。", AutoSize = true, Margin = new Padding(3, 3, 3, 12) });
            layout.Controls.Add(close);
            Controls.Add(layout); AcceptButton = CancelButton = close;
        }
    }
}
