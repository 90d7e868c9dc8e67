using System.Linq;
using GalteZa.Common;
using UCRepository;

namespace GalteZa {
    public class frmRepositoryHost : System.Windows.Forms.Form {
        private ShadowDemo.Dropshadow shadow;
        private UCRepository.UCRepository RepoListener;
        private System.ComponentModel.IContainer components;
        public UCRepository.UCRepository ucRepository1;

        public bool SimpleUi { get; set; }

        public frmRepositoryHost() {
            InitializeComponent();
            InitRepoListener();
        }


        private void InitRepoListener() {
            RepoListener = ucRepository1;
            RepoListener.RepositoryRequestAddEditServerWindow += RepoListener_AddServer;
            RepoListener.RepositoryRequestAddEditGroupWindow += RepoListener_AddGroup;
            RepoListener.RepositoryRequestConfig += RepoListener_Config;
            RepoListener.RepositoryRequestServerInfo += RepoListener_RepositoryRequestServerInfo;
        }

        private void RepoListener_RepositoryRequestServerInfo(string ServerName,
            UCRepository.GalteZaRepository.Repository.DLRepositoryCollection RepositoryCollection) {

            GalteZa.UI.Repo.frmRepositoryItemInfoHost frminfo = new GalteZa.UI.Repo.frmRepositoryItemInfoHost();
            frminfo.ucServerInfo1.logicalServerName = ServerName;
            SqlLib sqlLib1 = new SqlLib();
            SQLLibConnectionSettings s = RepositoryCollection.serverLoadSQLLibConnectionSettings(selectedServerName: ServerName);

            sqlLib1.Settings = s;
            frminfo.ucServerInfo1.sqlControl = sqlLib1;
            frminfo.ucServerInfo1.logicalServerName = ServerName;
            frminfo.Show();

        }

        private void RepoListener_Config() {
            foreach (System.Windows.Forms.Form frm in System.Windows.Forms.Application.OpenForms) {
                if (frm is GalteZa.UI.Repo.frmRepositoryConfigHost) {
                    frm.Focus();
                    return;
                }
            }

            GalteZa.UI.Repo.frmRepositoryConfigHost frmRepo = new GalteZa.UI.Repo.frmRepositoryConfigHost();
            frmRepo.ucRepositoryConfig1.AskingToCreateRepository += UcRepositoryConfig1_AskingToCreateRepository;
            frmRepo.Show();
        }

        private void UcRepositoryConfig1_AskingToCreateRepository(SqlLib sqlConn) {
            ucRepository1.DeployRepositoryDatabase(sqlConn);
        }

        private void RepoListener_AddGroup(string GroupName, UCRepository.GalteZaRepository.Repository.DLRepositoryCollection RepositoryCollection) {


            foreach (System.Windows.Forms.Form frm in System.Windows.Forms.Application.OpenForms) {
                if (frm is GalteZa.UI.Repo.frmRepositoryAddGroupHost) {
                    frm.Focus();
                    return;
                }
            }


            GalteZa.UI.Repo.frmRepositoryAddGroupHost frmAddGroup = new GalteZa.UI.Repo.frmRepositoryAddGroupHost();
            frmAddGroup.ucRepositoryAddGroup1.RepositoryCollection = RepositoryCollection;
            frmAddGroup.ucRepositoryAddGroup1.ExistingGroupname = ucRepository1.selectedGroup;
            frmAddGroup.Show();
        }

        private void RepoListener_AddServer(bool enforceInsert, string NewServerName, string NewServerAddress, UCRepository.GalteZaRepository.Repository.DLRepositoryCollection RepositoryCollection) {
            GalteZa.UI.Repo.frmRepositoryAddServerHost frmAddServer;
            foreach (GalteZa.UI.Repo.frmRepositoryAddServerHost netFrmWinAddServer in System.Windows.Forms.Application.OpenForms.OfType<GalteZa.UI.Repo.frmRepositoryAddServerHost>()) {
                netFrmWinAddServer.Focus();
                return;
            }

            frmAddServer = new GalteZa.UI.Repo.frmRepositoryAddServerHost();
            frmAddServer.ucRepositoryAddServer1.RepositoryCollection = RepositoryCollection;
            if (ucRepository1.selectedServer != "" && enforceInsert == false) {
                frmAddServer.ucRepositoryAddServer1.EditExistingServerName = ucRepository1.selectedServer;
            }

            frmAddServer.Show();

        }

        private void frmRepositoryHost_Load(object sender, System.EventArgs e) {

            if (!DesignMode) {
                shadow = new ShadowDemo.Dropshadow(this);
                shadow.ShadowBlur = 15;
                shadow.ShadowSpread = 1;
                shadow.ShadowColor = System.Drawing.Color.FromArgb(150, System.Drawing.Color.Black);

                if (!SimpleUi) {
                    shadow.RefreshShadow(true);
                }
                else {
                    ControlBox = true;
                    FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
                }

            }

        }

        private void frmRepositoryHost_Resize(object sender, System.EventArgs e) {
            try {
                if (!SimpleUi) {
                    shadow.RefreshShadow(true);
                }
            }
            catch { }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmRepositoryHost));
            UCRepository.GalteZaRepository.Repository.DLRepositoryCollection dlRepositoryCollection1 = new UCRepository.GalteZaRepository.Repository.DLRepositoryCollection();
            this.ucRepository1 = new UCRepository.UCRepository();
            this.SuspendLayout();
            // 
            // ucRepository1
            // 
            this.ucRepository1.AllowExpandDatabases = true;
            this.ucRepository1.AllowSelectGroup = false;
            this.ucRepository1.AnchorInParentWindow = true;
            this.ucRepository1.AsyncLoad = false;
            this.ucRepository1.AutoExpandAfterGroupCheck = true;
            this.ucRepository1.AutoExpandAll = true;
            this.ucRepository1.AutoExpandAllIgnoreAboveThisNumber = 50;
            this.ucRepository1.AutoLoad = true;
            this.ucRepository1.BackColor = System.Drawing.Color.Transparent;
            this.ucRepository1.closeButtonVisible = true;
            this.ucRepository1.ConnectionSettings = ((SQLLibConnectionSettings)(resources.GetObject("ucRepository1.ConnectionSettings")));
            this.ucRepository1.DatabaseObjectsTreeFillStyle = DLSqlServerObjectList.TreeFillStyleEnum.Grouped;
            this.ucRepository1.debugShowMouseXY = false;
            this.ucRepository1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ucRepository1.EmbedNumberBackColor = System.Drawing.Color.Gray;
            this.ucRepository1.EmbedNumberForeColor = System.Drawing.Color.White;
            this.ucRepository1.EnableInstantGroups = false;
            this.ucRepository1.EnterActsAsDoubleClick = true;
            this.ucRepository1.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ucRepository1.GroupNumberDisplay = UCRepository.UCRepository.GroupNumberDisplayEnum.Embedded;
            this.ucRepository1.InstantServerSelection = true;
            this.ucRepository1.IsDockingWindow = false;
            this.ucRepository1.Location = new System.Drawing.Point(0, 0);
            this.ucRepository1.LoggerObject = null;
            this.ucRepository1.Moveable = true;
            this.ucRepository1.MultipleSelection = false;
            this.ucRepository1.Name = "ucRepository1";
            this.ucRepository1.OKButtonVisible = true;
            dlRepositoryCollection1.ConnectionSettings = ((SQLLibConnectionSettings)(resources.GetObject("dlRepositoryCollection1.ConnectionSettings")));
            dlRepositoryCollection1.MyLogger = null;
            dlRepositoryCollection1.Source_Type = UCRepository.GalteZaRepository.Repository.DLRepositoryCollection.Repository_Source_Type_Enum.SQL;
            dlRepositoryCollection1.WR = null;
            dlRepositoryCollection1.XMLFileLocation = "";
            this.ucRepository1.RepositoryItems = dlRepositoryCollection1;
            this.ucRepository1.ResizeVisible = true;
            this.ucRepository1.selectedServers = null;
            this.ucRepository1.ShowDatabases = true;
            this.ucRepository1.showLowerStats = false;
            this.ucRepository1.Size = new System.Drawing.Size(400, 520);
            this.ucRepository1.SqlMultiListener = null;
            this.ucRepository1.TabIndex = 0;
            this.ucRepository1.ThemeColor1 = System.Drawing.Color.White;
            this.ucRepository1.ThemeColor2 = System.Drawing.Color.Gainsboro;
            this.ucRepository1.treeBackColor = System.Drawing.SystemColors.Window;
            this.ucRepository1.TreeShowConnectedGroup = true;
            this.ucRepository1.TreeShowGroups = true;
            this.ucRepository1.UseDynamicFonts = false;
            // 
            // frmRepositoryHost
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 520);
            this.Controls.Add(this.ucRepository1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(200, 200);
            this.Name = "frmRepositoryHost";
            this.Text = "Shared Repository";
            this.Load += new System.EventHandler(this.frmRepositoryHost_Load);
            this.Resize += new System.EventHandler(this.frmRepositoryHost_Resize);
            this.ResumeLayout(false);
        }
    }
}
