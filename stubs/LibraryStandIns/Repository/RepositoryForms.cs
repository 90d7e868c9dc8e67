// Stand-in for the maker's repository UI library: the repository windows the host opens (config, add/edit
// group, add/edit server), each a Form hosting one UserControl whose fields are laid out in code; Create
// asks the host to deploy the repository, Save writes to the repository and closes the window. Not the
// maker's code.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GalteZa.Common;
using UCRepository.GalteZaRepository.Repository;

namespace GalteZa.UI.Repo
{
    public delegate void AskingToCreateRepositoryHandler(SqlLib sqlConn);

    public class frmRepositoryConfigHost : Form
    {
        public UCRepositoryConfig ucRepositoryConfig1 = new UCRepositoryConfig();

        public frmRepositoryConfigHost()
        {
            RepoLayout.Host(this, "Repository configuration", ucRepositoryConfig1);
        }
    }

    public class frmRepositoryAddGroupHost : Form
    {
        public UCRepositoryAddGroup ucRepositoryAddGroup1 = new UCRepositoryAddGroup();

        public frmRepositoryAddGroupHost()
        {
            RepoLayout.Host(this, "Repository group", ucRepositoryAddGroup1);
        }
    }

    public class frmRepositoryAddServerHost : Form
    {
        public UCRepositoryAddServer ucRepositoryAddServer1 = new UCRepositoryAddServer();

        public frmRepositoryAddServerHost()
        {
            RepoLayout.Host(this, "Repository server", ucRepositoryAddServer1);
        }
    }

    /// <summary>Server address, database and login of the repository; Create asks the host to deploy it there.</summary>
    public class UCRepositoryConfig : UserControl
    {
        private readonly TextBox server, database, user, password;
        private readonly Label status;

        public UCRepositoryConfig()
        {
            server = RepoLayout.Add(this, "Server address", 0, new TextBox { Name = "txtServer" });
            database = RepoLayout.Add(this, "Database", 1, new TextBox { Name = "txtDatabase" });
            user = RepoLayout.Add(this, "User", 2, new TextBox { Name = "txtUser" });
            password = RepoLayout.Add(this, "Password", 3, new TextBox { Name = "txtPassword", PasswordChar = '*' });
            RepoLayout.Add(this, "", 4, new Button { Name = "btnCreate", Text = "Create" }).Click += (s, e) => Create();
            status = RepoLayout.Status(this, 5);
        }

        public event AskingToCreateRepositoryHandler AskingToCreateRepository;

        private void Create()
        {
            var sqlConn = new SqlLib
            {
                Settings = new SQLLibConnectionSettings { Server_Address = server.Text.Trim(), Database_Name = database.Text.Trim(), User_Name = user.Text.Trim(), User_Password = password.Text },
            };
            try
            {
                AskingToCreateRepository?.Invoke(sqlConn);
                status.Text = $"The repository is in {database.Text} on {server.Text}.";
            }
            catch (Exception e)
            {
                status.Text = e.Message;
            }
        }
    }

    /// <summary>A group's name: a new group, or ExistingGroupname renamed.</summary>
    public class UCRepositoryAddGroup : UserControl
    {
        private readonly TextBox name;
        private readonly Label status;
        private string existingGroupname = "";

        public UCRepositoryAddGroup()
        {
            name = RepoLayout.Add(this, "Group name", 0, new TextBox { Name = "txtGroup" });
            RepoLayout.Add(this, "", 1, new Button { Name = "btnSave", Text = "Save" }).Click += (s, e) => RepoLayout.Save(this, status, () => RepositoryCollection.SaveGroup(existingGroupname, name.Text));
            status = RepoLayout.Status(this, 2);
        }

        public DLRepositoryCollection RepositoryCollection { get; set; }

        public string ExistingGroupname
        {
            get => existingGroupname;
            set => name.Text = existingGroupname = value ?? "";
        }
    }

    /// <summary>A server's name, address, group and login: a new server, or EditExistingServerName changed.</summary>
    public class UCRepositoryAddServer : UserControl
    {
        private readonly TextBox name, address, user, password;
        private readonly ComboBox group;
        private readonly Label status;
        private DLRepositoryCollection repositoryCollection;
        private string editExistingServerName = "";

        public UCRepositoryAddServer()
        {
            name = RepoLayout.Add(this, "Server name", 0, new TextBox { Name = "txtName" });
            address = RepoLayout.Add(this, "Server address", 1, new TextBox { Name = "txtAddress" });
            group = RepoLayout.Add(this, "Group", 2, new ComboBox { Name = "cmbGroup" });
            user = RepoLayout.Add(this, "User", 3, new TextBox { Name = "txtUser" });
            password = RepoLayout.Add(this, "Password", 4, new TextBox { Name = "txtPassword", PasswordChar = '*' });
            RepoLayout.Add(this, "", 5, new Button { Name = "btnSave", Text = "Save" }).Click += (s, e) => RepoLayout.Save(this, status, () =>
                RepositoryCollection.SaveServer(editExistingServerName, new DLRepositoryServer { Name = name.Text.Trim(), Address = address.Text.Trim(), Group = group.Text.Trim(), User = user.Text.Trim(), Password = password.Text }));
            status = RepoLayout.Status(this, 6);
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

    /// <summary>Lays out the repository windows: a label and a field per row.</summary>
    internal static class RepoLayout
    {
        public static void Host(Form form, string title, UserControl control)
        {
            control.Dock = DockStyle.Fill;
            form.Text = title;
            form.ClientSize = control.Size;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Controls.Add(control);
        }

        public static T Add<T>(UserControl parent, string caption, int row, T field) where T : Control
        {
            parent.Controls.Add(new Label { Text = caption, Location = new Point(10, 13 + row * 30), AutoSize = true });
            field.Location = new Point(120, 10 + row * 30);
            field.Width = field is Button ? 90 : 230;
            parent.Controls.Add(field);
            parent.Size = new Size(370, 60 + row * 30);
            return field;
        }

        /// <summary>The label at the foot of a window where errors show.</summary>
        public static Label Status(UserControl parent, int row)
        {
            var status = new Label { Name = "lblStatus", Location = new Point(10, 10 + row * 30), Size = new Size(350, 45) };
            parent.Controls.Add(status);
            parent.Size = new Size(370, 60 + row * 30);
            return status;
        }

        /// <summary>Runs save and closes the window, or shows why it failed.</summary>
        public static void Save(UserControl control, Label status, Action save)
        {
            try
            {
                save();
                control.FindForm()?.Close();
            }
            catch (Exception e)
            {
                status.Text = e.Message;
            }
        }
    }
}
