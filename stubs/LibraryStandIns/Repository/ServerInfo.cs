// Stand-in for the maker's repository UI library: the server info window, which shows a repository
// server's name and address and, read through its SqlLib, its time and version, or why it can't be
// reached. Not the maker's code.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalteZa.Common;

namespace GalteZa.UI.Repo
{
    public class frmRepositoryItemInfoHost : Form
    {
        public UCServerInfo ucServerInfo1 = new UCServerInfo();

        public frmRepositoryItemInfoHost()
        {
            RepoLayout.Host(this, "Server info", ucServerInfo1);
        }
    }

    public class UCServerInfo : UserControl
    {
        private readonly Label info = new Label { Name = "lblInfo", Dock = DockStyle.Fill, Padding = new Padding(10) };

        public UCServerInfo()
        {
            Size = new System.Drawing.Size(420, 200);
            Controls.Add(info);
        }

        public string logicalServerName { get; set; } = "";

        public SqlLib sqlControl { get; set; }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var header = $"Server: {logicalServerName}\nAddress: {sqlControl?.Settings?.Server_Address}\n\n";
            info.Text = header + "Connecting…";
            var details = await Task.Run(() => ReadServer());
            if (!IsDisposed)
            {
                info.Text = header + details;
            }
        }

        private string ReadServer()
        {
            try
            {
                var time = sqlControl.GetServerTime();
                var version = sqlControl.OpenDataTable("SELECT @@VERSION").Rows[0][0];
                return $"Time: {time:yyyy-MM-dd HH:mm:ss}\nVersion: {version}";
            }
            catch (Exception e)
            {
                return "Error: " + e.Message;
            }
        }
    }
}
