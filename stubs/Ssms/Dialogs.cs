// Stand-in SSMS host: its Connect dialog and its message box.
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using Microsoft.VisualStudio.Shell.Interop;

namespace SsmsHost
{
    /// <summary>Connect to Server: server, login (empty for Windows Authentication) and, optionally, the database.</summary>
    internal sealed class ConnectDialog : Form
    {
        private const string DefaultDatabase = "<default>";
        private readonly ComboBox _server = new ComboBox { Name = "server", Width = 260 };
        private readonly TextBox _login = new TextBox { Name = "login", Width = 260 };
        private readonly ComboBox _database = new ComboBox { Name = "database", Width = 260 };

        public ConnectDialog(UIConnectionInfo current)
        {
            Text = "Connect to Server";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 170);
            _server.Items.AddRange(Server.All.Select(s => (object)s.Name).ToArray());
            _server.Text = current?.ServerName ?? "";
            _login.Text = current?.UserName ?? "";
            _database.Text = current?.AdvancedOptions["DATABASE"] ?? DefaultDatabase;
            _database.DropDown += (s, e) =>
            {
                _database.Items.Clear();
                _database.Items.Add(DefaultDatabase);
                _database.Items.AddRange(Server.Find(_server.Text)?.Databases.ToArray() ?? new string[0]);
            };

            var connect = new Button { Name = "connect", Text = "Connect", DialogResult = DialogResult.OK, Location = new Point(210, 130) };
            var cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(300, 130) };
            AcceptButton = connect;
            CancelButton = cancel;
            int y = 15;
            foreach (var (label, field) in new (string, Control)[] { ("&Server name:", _server), ("&Login:", _login), ("&Database:", _database) })
            {
                Controls.Add(new Label { Text = label, Location = new Point(12, y + 3), AutoSize = true });
                field.Location = new Point(120, y);
                Controls.Add(field);
                y += 35;
            }
            Controls.Add(connect);
            Controls.Add(cancel);
        }

        public UIConnectionInfo ConnectionInfo
        {
            get
            {
                // Only a server, a login and a database are asked for, with no password or
                // authentication choice, and an empty login means Windows Authentication; SSMS's
                // Connect dialog has its own authentication and password fields.
                var info = new UIConnectionInfo { ServerName = _server.Text.Trim(), UserName = _login.Text.Trim() };
                if (_database.Text.Length > 0 && _database.Text != DefaultDatabase)
                    info.AdvancedOptions["DATABASE"] = _database.Text;
                return info;
            }
        }
    }

    /// <summary>The shell's message box, with the buttons asked for.</summary>
    internal sealed class MessageForm : Form
    {
        public MessageForm(string title, string text, OLEMSGBUTTON buttons)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
            layout.Controls.Add(new Label { Name = "message", Text = text, AutoSize = true, MaximumSize = new Size(560, 0) });
            var row = new FlowLayoutPanel { AutoSize = true };
            // Any button set other than Yes/No/Cancel gets a lone OK button in this stub, while
            // the shell's message box shows the buttons asked for.
            var answers = buttons == OLEMSGBUTTON.OLEMSGBUTTON_YESNOCANCEL
                ? new[] { ("&Yes", DialogResult.Yes), ("&No", DialogResult.No), ("Cancel", DialogResult.Cancel) }
                : new[] { ("OK", DialogResult.OK) };
            foreach (var (caption, result) in answers)
                row.Controls.Add(new Button { Text = caption, DialogResult = result });
            layout.Controls.Add(row);
            Controls.Add(layout);
            CancelButton = (IButtonControl)row.Controls[row.Controls.Count - 1];
        }
    }
}
