// Stand-in for the maker's repository UI library: UCRepository, a tree of the repository's groups and their
// servers, with buttons that ask the host for the add/edit server, add/edit group, config and server info
// windows, and DeployRepositoryDatabase, which creates the repository tables on a server and points the
// repository at them. Not the maker's code.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GalteZa.Common;
using UCRepository.GalteZaRepository.Repository;

namespace DLSqlServerObjectList
{
    public enum TreeFillStyleEnum { Grouped, Flat }
}

namespace UCRepository
{
    public delegate void RepositoryRequestAddEditServerWindowHandler(bool enforceInsert, string NewServerName, string NewServerAddress, DLRepositoryCollection RepositoryCollection);

    public delegate void RepositoryRequestAddEditGroupWindowHandler(string GroupName, DLRepositoryCollection RepositoryCollection);

    public delegate void RepositoryRequestConfigHandler();

    public delegate void RepositoryRequestServerInfoHandler(string ServerName, DLRepositoryCollection RepositoryCollection);

    public class UCRepository : UserControl
    {
        private readonly TreeView tree = new TreeView { Name = "tree", Dock = DockStyle.Fill, HideSelection = false };
        private readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Button okButton = new Button { Name = "btnOK", Text = "OK", Dock = DockStyle.Right };
        private readonly Button closeButton = new Button { Name = "btnClose", Text = "X", Dock = DockStyle.Right, Width = 28 };
        private DLRepositoryCollection repositoryItems;
        private bool okButtonVisible = true;
        private bool closeButtonShown = true;

        public UCRepository()
        {
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62 };
            AddButton(buttons, "btnAddServer", "Add server", () => RepositoryRequestAddEditServerWindow?.Invoke(true, "", "", RepositoryItems));
            AddButton(buttons, "btnEditServer", "Edit server", () => WithServer(s => RepositoryRequestAddEditServerWindow?.Invoke(false, s.Name, s.Address, RepositoryItems)));
            AddButton(buttons, "btnServerInfo", "Server info", () => WithServer(s => RepositoryRequestServerInfo?.Invoke(s.Name, RepositoryItems)));
            AddButton(buttons, "btnNewGroup", "New group", () =>
            {
                tree.SelectedNode = null;
                RepositoryRequestAddEditGroupWindow?.Invoke("", RepositoryItems);
            });
            AddButton(buttons, "btnEditGroup", "Edit group", () =>
            {
                if (selectedGroup == "")
                {
                    status.Text = "Select a group first.";
                    return;
                }

                RepositoryRequestAddEditGroupWindow?.Invoke(selectedGroup, RepositoryItems);
            });
            AddButton(buttons, "btnConfig", "Config", () => RepositoryRequestConfig?.Invoke());
            var top = new Panel { Dock = DockStyle.Top, Height = 28 };
            top.Controls.Add(new Label { Text = "Shared Repository", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Font, FontStyle.Bold) });
            top.Controls.Add(closeButton);
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 28 };
            bottom.Controls.Add(status);
            bottom.Controls.Add(okButton);
            Controls.Add(tree);
            Controls.Add(buttons);
            Controls.Add(top);
            Controls.Add(bottom);
            okButton.Click += (s, e) => FindForm()?.Close();
            closeButton.Click += (s, e) => FindForm()?.Close();
            tree.AfterSelect += (s, e) => selectedServers = selectedServer == "" ? new List<string>() : new List<string> { selectedServer };
            RepositoryItems = new DLRepositoryCollection();
        }

        public enum GroupNumberDisplayEnum { Embedded, None }

        public event RepositoryRequestAddEditServerWindowHandler RepositoryRequestAddEditServerWindow;

        public event RepositoryRequestAddEditGroupWindowHandler RepositoryRequestAddEditGroupWindow;

        public event RepositoryRequestConfigHandler RepositoryRequestConfig;

        public event RepositoryRequestServerInfoHandler RepositoryRequestServerInfo;

        // Settings of the maker's control that the stand-in has no use for.
        public bool AllowExpandDatabases { get; set; }
        public bool AllowSelectGroup { get; set; }
        public bool AnchorInParentWindow { get; set; }
        public bool AsyncLoad { get; set; }
        public bool AutoExpandAfterGroupCheck { get; set; }
        public SQLLibConnectionSettings ConnectionSettings { get; set; }
        public DLSqlServerObjectList.TreeFillStyleEnum DatabaseObjectsTreeFillStyle { get; set; }
        public bool debugShowMouseXY { get; set; }
        public Color EmbedNumberBackColor { get; set; }
        public Color EmbedNumberForeColor { get; set; }
        public bool EnableInstantGroups { get; set; }
        public bool EnterActsAsDoubleClick { get; set; }
        public bool InstantServerSelection { get; set; }
        public bool IsDockingWindow { get; set; }
        public bool Moveable { get; set; }
        public bool MultipleSelection { get; set; }
        public bool ResizeVisible { get; set; }
        public bool ShowDatabases { get; set; }
        public bool showLowerStats { get; set; }
        public object SqlMultiListener { get; set; }
        public Color ThemeColor1 { get; set; }
        public Color ThemeColor2 { get; set; }
        public bool TreeShowConnectedGroup { get; set; }
        public bool UseDynamicFonts { get; set; }

        // Settings the stand-in uses.
        public bool AutoExpandAll { get; set; } = true;

        public int AutoExpandAllIgnoreAboveThisNumber { get; set; } = 50;

        public bool AutoLoad { get; set; } = true;

        public GroupNumberDisplayEnum GroupNumberDisplay { get; set; }

        public DLLogger LoggerObject { get; set; }

        public bool TreeShowGroups { get; set; } = true;

        public List<string> selectedServers { get; set; }

        public bool closeButtonVisible
        {
            get => closeButtonShown;
            set => closeButton.Visible = closeButtonShown = value;
        }

        public bool OKButtonVisible
        {
            get => okButtonVisible;
            set => okButton.Visible = okButtonVisible = value;
        }

        public Color treeBackColor
        {
            get => tree.BackColor;
            set => tree.BackColor = value;
        }

        public DLRepositoryCollection RepositoryItems
        {
            get => repositoryItems;
            set
            {
                if (repositoryItems != null)
                {
                    repositoryItems.Changed -= RepositoryChanged;
                }

                repositoryItems = value ?? new DLRepositoryCollection();
                repositoryItems.Changed += RepositoryChanged;
                FillTree();
            }
        }

        /// <summary>The selected server's name, "" when no server is selected.</summary>
        public string selectedServer => (tree.SelectedNode?.Tag as DLRepositoryServer)?.Name ?? "";

        /// <summary>The selected group's name, "" when no group is selected.</summary>
        public string selectedGroup => tree.SelectedNode?.Tag as string ?? "";

        /// <summary>Creates the repository tables where sqlConn points when missing, and shows that repository.</summary>
        public void DeployRepositoryDatabase(SqlLib sqlConn)
        {
            var settings = sqlConn.Settings;
            if (settings == null)
            {
                var builder = new SqlConnectionStringBuilder(sqlConn.ConnectionString);
                settings = new SQLLibConnectionSettings { Server_Address = builder.DataSource, Database_Name = builder.InitialCatalog, User_Name = builder.UserID, User_Password = builder.Password };
            }

            foreach (var table in DLRepositoryCollection.Tables.Where(t => !sqlConn.ObjectExists(t.Key)))
            {
                sqlConn.ExecuteCommand("CREATE TABLE " + table.Key + " " + table.Value, false);
            }

            RepositoryItems.ConnectionSettings = settings;
            RepositoryItems.Source_Type = DLRepositoryCollection.Repository_Source_Type_Enum.SQL;
            RepositoryItems.Load();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (AutoLoad)
            {
                try
                {
                    RepositoryItems.Load();
                }
                catch (Exception ex)
                {
                    status.Text = ex.Message;
                    LoggerObject?.Write(ex.Message, "Repository", DLLogger.LogSeverity_Enum.Error);
                }
            }
        }

        private static void AddButton(Control parent, string name, string text, Action click)
        {
            var button = new Button { Name = name, Text = text, Width = 88 };
            button.Click += (s, e) => click();
            parent.Controls.Add(button);
        }

        private void WithServer(Action<DLRepositoryServer> action)
        {
            var server = tree.SelectedNode?.Tag as DLRepositoryServer;
            if (server == null)
            {
                status.Text = "Select a server first.";
                return;
            }

            action(server);
        }

        private void RepositoryChanged(object sender, EventArgs e)
        {
            FillTree();
        }

        private void FillTree()
        {
            var servers = repositoryItems.Servers;
            var groups = repositoryItems.Groups.Union(servers.Select(s => s.Group).Where(g => g != ""), StringComparer.OrdinalIgnoreCase).OrderBy(g => g).ToList();
            tree.BeginUpdate();
            tree.Nodes.Clear();
            foreach (var group in TreeShowGroups ? groups : new List<string>())
            {
                var members = servers.Where(s => s.Group.Equals(group, StringComparison.OrdinalIgnoreCase)).ToList();
                var node = tree.Nodes.Add(GroupNumberDisplay == GroupNumberDisplayEnum.Embedded ? $"{group} ({members.Count})" : group);
                node.Tag = group;
                members.ForEach(s => node.Nodes.Add(new TreeNode(s.Name) { Tag = s }));
            }

            foreach (var server in servers.Where(s => !TreeShowGroups || s.Group == ""))
            {
                tree.Nodes.Add(new TreeNode(server.Name) { Tag = server });
            }

            if (AutoExpandAll && servers.Count <= AutoExpandAllIgnoreAboveThisNumber)
            {
                tree.ExpandAll();
            }

            tree.EndUpdate();
            status.Text = $"{groups.Count} groups, {servers.Count} servers";
        }
    }
}
