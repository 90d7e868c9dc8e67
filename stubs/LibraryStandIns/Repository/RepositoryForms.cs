// Stand-in for the maker's repository UI library: the windows the repository host opens, each a Form
// hosting one UserControl laid out in code: config (Create asks the host to deploy the repository there),
// add/edit group and add/edit server (Save writes to the repository and closes the window) and server info
// (name, address, and the time and version read through the server's SqlLib). Not the maker's code.
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalteZa.Common;
using UCRepository.GalteZaRepository.Repository;

namespace GalteZa.UI.Repo
{
    public class frmRepositoryConfigHost : Form
    {
        public UCRepositoryConfig ucRepositoryConfig1 = new UCRepositoryConfig();

        public frmRepositoryConfigHost()
        {
            RepoFields.Host(this, "Repository configuration", ucRepositoryConfig1);
        }
    }

    public class frmRepositoryAddGroupHost : Form
    {
        public UCRepositoryAddGroup ucRepositoryAddGroup1 = new UCRepositoryAddGroup();

        public frmRepositoryAddGroupHost()
        {
            RepoFields.Host(this, "Repository group", ucRepositoryAddGroup1);
        }
    }

    public class frmRepositoryAddServerHost : Form
    {
        public UCRepositoryAddServer ucRepositoryAddServer1 = new UCRepositoryAddServer();

        public frmRepositoryAddServerHost()
        {
            RepoFields.Host(this, "Repository server", ucRepositoryAddServer1);
        }
    }

    public class frmRepositoryItemInfoHost : Form
    {
        public UCServerInfo ucServerInfo1 = new UCServerInfo();

        public frmRepositoryItemInfoHost()
        {
            RepoFields.Host(this, "Server info", ucServerInfo1);
        }
    }

    /// <summary>A window's fields, one labelled field a row, and a label under them where errors show.</summary>
    public class RepoFields : UserControl
    {
        private readonly Label status = new Label { Name = "lblStatus", Location = new Point(10, 10), Size = new Size(350, 45) };

        public RepoFields()
        {
            Controls.Add(status);
        }

        internal static void Host(Form form, string title, UserControl control)
        {
            control.Dock = DockStyle.Fill;
            form.Text = title;
            form.ClientSize = control.Size;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Controls.Add(control);
        }

        protected T Add<T>(string caption, T field) where T : Control
        {
            var top = status.Top;
            Controls.Add(new Label { Text = caption, Location = new Point(10, top + 3), AutoSize = true });
            field.Location = new Point(120, top);
            field.Width = field is Button ? 90 : 230;
            Controls.Add(field);
            status.Top = top + 30;
            Size = new Size(370, top + 80);
            return field;
        }

        /// <summary>Runs action, then closes the window when asked; shows the message instead when it fails.</summary>
        protected void Run(Action action, string message, bool close)
        {
            try
            {
                action();
                status.Text = message;
                if (close)
                {
                    FindForm()?.Close();
                }
            }
            catch (Exception e)
            {
                status.Text = e.Message;
            }
        }
    }

    /// <summary>Server address, database and login of the repository; Create asks the host to deploy it there.</summary>
    public class UCRepositoryConfig : RepoFields
    {
        public UCRepositoryConfig()
        {
            var server = Add("Server address", new TextBox { Name = "txtServer" });
            var database = Add("Database", new TextBox { Name = "txtDatabase" });
            var user = Add("User", new TextBox { Name = "txtUser" });
            var password = Add("Password", new TextBox { Name = "txtPassword", PasswordChar = '*' });
            Add("", new Button { Name = "btnCreate", Text = "Create" }).Click += (s, e) => Run(
                () => AskingToCreateRepository?.Invoke(new SqlLib
                {
                    Settings = new SQLLibConnectionSettings { Server_Address = server.Text.Trim(), Database_Name = database.Text.Trim(), User_Name = user.Text.Trim(), User_Password = password.Text },
                }),
                $"The repository is in {database.Text} on {server.Text}.",
                false);
        }

        /// <summary>(sqlConn): deploy the repository where sqlConn points.</summary>
        public event Action<SqlLib> AskingToCreateRepository;
    }

    /// <summary>A group's name: a new group, or ExistingGroupname renamed.</summary>
    public class UCRepositoryAddGroup : RepoFields
    {
        private readonly TextBox name;
        private string existingGroupname = "";

        public UCRepositoryAddGroup()
        {
            name = Add("Group name", new TextBox { Name = "txtGroup" });
            Add("", new Button { Name = "btnSave", Text = "Save" }).Click += (s, e) => Run(() => RepositoryCollection.SaveGroup(existingGroupname, name.Text), "", true);
        }

        public DLRepositoryCollection RepositoryCollection { get; set; }

        public string ExistingGroupname
        {
            get => existingGroupname;
            set => name.Text = existingGroupname = value ?? "";
        }
    }

    /// <summary>A server's name, address, group and login: a new server, or EditExistingServerName changed.</summary>
    public class UCRepositoryAddServer : RepoFields
    {
        private readonly TextBox name, address, user, password;
        private readonly ComboBox group;
        private DLRepositoryCollection repositoryCollection;
        private string editExistingServerName = "";

        public UCRepositoryAddServer()
        {
            name = Add("Server name", new TextBox { Name = "txtName" });
            address = Add("Server address", new TextBox { Name = "txtAddress" });
            group = Add("Group", new ComboBox { Name = "cmbGroup" });
            user = Add("User", new TextBox { Name = "txtUser" });
            password = Add("Password", new TextBox { Name = "txtPassword", PasswordChar = '*' });
            Add("", new Button { Name = "btnSave", Text = "Save" }).Click += (s, e) => Run(
                () => RepositoryCollection.SaveServer(editExistingServerName, new DLRepositoryServer { Name = name.Text.Trim(), Address = address.Text.Trim(), Group = group.Text.Trim(), User = user.Text.Trim(), Password = password.Text }),
                "",
                true);
        }

        public DLRepositoryCollection RepositoryCollection
        {
            get => repositoryCollection;
            set
            {
                repositoryCollection = value;
                group.Items.Clear();
                group.Items.AddRange(value?.Groups.Cast<object>().ToArray() ?? new object[0]);
            }
        }

        public string EditExistingServerName
        {
            get => editExistingServerName;
            set
            {
                editExistingServerName = value ?? "";
                var server = repositoryCollection?.FindServer(editExistingServerName);
                if (server != null)
                {
                    name.Text = server.Name;
                    address.Text = server.Address;
                    group.Text = server.Group;
                    user.Text = server.User;
                    password.Text = server.Password;
                }
            }
        }
    }

    /// <summary>logicalServerName, its address and, read through sqlControl, its time and version or its error.</summary>
    public class UCServerInfo : UserControl
    {
        private readonly Label info = new Label { Name = "lblInfo", Dock = DockStyle.Fill, Padding = new Padding(10) };

        public UCServerInfo()
        {
            Size = new Size(420, 200);
            Controls.Add(info);
        }

        public string logicalServerName { get; set; } = "";

        public SqlLib sqlControl { get; set; }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var header = $"Server: {logicalServerName}\nAddress: {sqlControl?.Settings?.Server_Address}\n\n";
            info.Text = header + "Connecting…";
            var details = await Task.Run(() =>
            {
                try
                {
                    return $"Time: {sqlControl.GetServerTime():yyyy-MM-dd HH:mm:ss}\nVersion: {sqlControl.OpenDataTable("SELECT @@VERSION").Rows[0][0]}";
                }
                catch (Exception ex)
                {
                    return "Error: " + ex.Message;
                }
            });
            if (!IsDisposed)
            {
                info.Text = header + details;
            }
        }
    }
}
