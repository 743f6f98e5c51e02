/*
 * Shows a small modal dialog, built afresh on each call, that asks for a protected PDF's password.
 * It returns the text typed, or null when the user does not confirm with OK. When wrongBefore is
 * true, a red line says the previous attempt failed, so a caller can ask again until a password
 * works or the user cancels.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TelvoMex {
    /// <summary>Asks for the password of a protected PDF.</summary>
    static class PasswordBox {
        /// <summary>The text entered, or null on Cancel.</summary>
        public static string Ask(IWin32Window owner, string fileName, bool wrongBefore) {
            using (var f = new Form {
                Text = "Password — TelvoMex", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
                MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Font = new Font("Segoe UI", 9f), Padding = new Padding(12)
            }) {
                var rows = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
                rows.Controls.Add(new Label { Text = fileName + " is password protected. Enter its password:", AutoSize = true, MaximumSize = new Size(360, 0) });
                if (wrongBefore)
                    rows.Controls.Add(new Label { Text = "That password was wrong. Try again.", AutoSize = true, ForeColor = Color.FromArgb(200, 30, 30) });
                var box = new TextBox { UseSystemPasswordChar = true, Width = 360, Margin = new Padding(3, 8, 3, 8) };
                rows.Controls.Add(box);
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                // The RightToLeft flow puts Cancel, added first, at the right edge with OK to its
                // left; the width of 366 matches the 360-pixel box plus its 3-pixel side margins.
                var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = 366, Margin = new Padding(0) };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                rows.Controls.Add(buttons);
                f.Controls.Add(rows);
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                // Focusing on Shown lets typing go straight into the password box.
                f.Shown += (s, e) => box.Focus();
                // An empty box returns an empty string, not null; closing the window by any other
                // means than OK gives null.
                return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
