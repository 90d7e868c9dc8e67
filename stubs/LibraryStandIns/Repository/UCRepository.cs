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
    public class UCRepository : UserControl
    {
        private readonly TreeView tree = new TreeView { Name = "tree", Dock = DockStyle.Fill, HideSelection = false };
        private readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Button okButton = new Button { Name = "btnOK", Text = "OK", Dock = DockStyle.Right };
        private readonly Button closeButton = new Button { Name = "btnClose", Text = "X", Dock = DockStyle.Right, Width = 28 };
        private DLRepositoryCollection repositoryItems;

        public UCRepository()
        {
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62 };
            AddButton(buttons, "btnAddServer", "Add server", () => RepositoryRequestAddEditServerWindow?.Invoke(true, "", "", RepositoryItems));
            AddButton(buttons, "btnEditServer", "Edit server", () => WithSelected<DLRepositoryServer>(s => RepositoryRequestAddEditServerWindow?.Invoke(false, s.Name, s.Address, RepositoryItems)));
            AddButton(buttons, "btnServerInfo", "Server info", () => WithSelected<DLRepositoryServer>(s => RepositoryRequestServerInfo?.Invoke(s.Name, RepositoryItems)));
            AddButton(buttons, "btnNewGroup", "New group", () =>
            {
                tree.SelectedNode = null;
                RepositoryRequestAddEditGroupWindow?.Invoke("", RepositoryItems);
            });
            AddButton(buttons, "btnEditGroup", "Edit group", () => WithSelected<string>(g => RepositoryRequestAddEditGroupWindow?.Invoke(g, RepositoryItems)));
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

        /// <summary>(enforceInsert, NewServerName, NewServerAddress, RepositoryCollection).</summary>
        public event Action<bool, string, string, DLRepositoryCollection> RepositoryRequestAddEditServerWindow;

        /// <summary>(GroupName, RepositoryCollection).</summary>
        public event Action<string, DLRepositoryCollection> RepositoryRequestAddEditGroupWindow;

        public event Action RepositoryRequestConfig;

        /// <summary>(ServerName, RepositoryCollection).</summary>
        public event Action<string, DLRepositoryCollection> RepositoryRequestServerInfo;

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
        public bool TreeShowGroups { get; set; }
        public GroupNumberDisplayEnum GroupNumberDisplay { get; set; }
        public bool UseDynamicFonts { get; set; }

        // Settings the stand-in uses.
        public bool AutoExpandAll { get; set; } = true;

        public int AutoExpandAllIgnoreAboveThisNumber { get; set; } = 50;

        public bool AutoLoad { get; set; } = true;

        public DLLogger LoggerObject { get; set; }

        public List<string> selectedServers { get; set; }

        public bool closeButtonVisible { get; set; } = true;

        public bool OKButtonVisible { get; set; } = true;

        public Color treeBackColor { get; set; } = SystemColors.Window;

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

        /// <summary>The selected server's or group's name, "" when none is selected.</summary>
        public string selectedServer => (tree.SelectedNode?.Tag as DLRepositoryServer)?.Name ?? "";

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
            okButton.Visible = OKButtonVisible;
            closeButton.Visible = closeButtonVisible;
            tree.BackColor = treeBackColor;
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

        private void WithSelected<T>(Action<T> action) where T : class
        {
            if (tree.SelectedNode?.Tag is T item)
            {
                action(item);
            }
            else
            {
                status.Text = "Select a " + (typeof(T) == typeof(string) ? "group" : "server") + " first.";
            }
        }

        private void RepositoryChanged(object sender, EventArgs e) => FillTree();

        private void FillTree()
        {
            var servers = repositoryItems.Servers;
            var groups = repositoryItems.Groups.Union(servers.Select(s => s.Group).Where(g => g != ""), StringComparer.OrdinalIgnoreCase).OrderBy(g => g).ToList();
            tree.BeginUpdate();
            tree.Nodes.Clear();
            foreach (var group in groups)
            {
                var members = servers.Where(s => s.Group.Equals(group, StringComparison.OrdinalIgnoreCase)).ToList();
                var node = tree.Nodes.Add($"{group} ({members.Count})");
                node.Tag = group;
                members.ForEach(s => node.Nodes.Add(new TreeNode(s.Name) { Tag = s }));
            }

            servers.Where(s => s.Group == "").ToList().ForEach(s => tree.Nodes.Add(new TreeNode(s.Name) { Tag = s }));
            if (AutoExpandAll && servers.Count <= AutoExpandAllIgnoreAboveThisNumber)
            {
                tree.ExpandAll();
            }

            tree.EndUpdate();
            status.Text = $"{groups.Count} groups, {servers.Count} servers";
        }
    }
}
