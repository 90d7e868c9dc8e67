namespace GalteZa {
    public class frmAbout : System.Windows.Forms.Form {
        private ShadowDemo.Dropshadow shadow;
        private System.ComponentModel.IContainer components;
        private global::DLAboutContainer dlAboutContainer1;
        private global::DLWindowResizer dlWindowResizer1;
        private System.Windows.Forms.Button btnUpgrade;

        public frmAbout() {
            InitializeComponent();


            dlAboutContainer1.ProductDisplayVersion = ProductVersion;
            Load += FrmAbout_Load;
        }

        void FrmAbout_Load(object sender, System.EventArgs e) {

            if (!DesignMode) {
                shadow = new ShadowDemo.Dropshadow(this);
                shadow.ShadowBlur = 15;
                shadow.ShadowSpread = 1;
                shadow.ShadowColor = System.Drawing.Color.FromArgb(150, System.Drawing.Color.Black);
                shadow.RefreshShadow(true);
            }
        }

        protected override System.Windows.Forms.CreateParams CreateParams {
            get {
                System.Windows.Forms.CreateParams cp = base.CreateParams;
                cp.ClassStyle = cp.ClassStyle | 0x20000;
                return cp;
            }
        }

        private void btnUpgrade_Click(object sender, System.EventArgs e) {

        }

        private void frmAbout_Resize_1(object sender, System.EventArgs e) {
            if (shadow != null)
                shadow.RefreshShadow(true);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmAbout));
            this.dlWindowResizer1 = new global::DLWindowResizer();
            this.dlAboutContainer1 = new global::DLAboutContainer();
            this.btnUpgrade = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // dlWindowResizer1
            // 
            this.dlWindowResizer1.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.dlWindowResizer1.AnchorInParentWindow = true;
            this.dlWindowResizer1.BackColor = System.Drawing.Color.White;
            this.dlWindowResizer1.Font = new System.Drawing.Font("Calibri", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.dlWindowResizer1.IconStyle = 4;
            this.dlWindowResizer1.Location = new System.Drawing.Point(843, 421);
            this.dlWindowResizer1.MoveDoEvents = false;
            this.dlWindowResizer1.MoveRefresh = true;
            this.dlWindowResizer1.Name = "dlWindowResizer1";
            this.dlWindowResizer1.Size = new System.Drawing.Size(19, 20);
            this.dlWindowResizer1.TabIndex = 1;
            // 
            // dlAboutContainer1
            // 
            this.dlAboutContainer1.BackColor = System.Drawing.Color.White;
            this.dlAboutContainer1.ControlsAlphaLevel = 255;
            this.dlAboutContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dlAboutContainer1.Font = new System.Drawing.Font("Calibri Light", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.dlAboutContainer1.IconMouseOver = ((System.Drawing.Icon)(resources.GetObject("dlAboutContainer1.IconMouseOver")));
            this.dlAboutContainer1.IconRegular = ((System.Drawing.Icon)(resources.GetObject("dlAboutContainer1.IconRegular")));
            this.dlAboutContainer1.Location = new System.Drawing.Point(0, 0);
            this.dlAboutContainer1.Name = "dlAboutContainer1";
            this.dlAboutContainer1.PanelAlphaLevel = 255;
            this.dlAboutContainer1.ProductDisplayVersion = "v";
            this.dlAboutContainer1.ProductTitle = "SuperBulkCopy";
            this.dlAboutContainer1.RegistrationVisible = false;
            this.dlAboutContainer1.Size = new System.Drawing.Size(863, 442);
            this.dlAboutContainer1.TabIndex = 0;
            this.dlAboutContainer1.TitleBackColor = System.Drawing.Color.Lime;
            // 
            // btnUpgrade
            // 
            this.btnUpgrade.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btnUpgrade.Location = new System.Drawing.Point(513, 397);
            this.btnUpgrade.Name = "btnUpgrade";
            this.btnUpgrade.Size = new System.Drawing.Size(200, 35);
            this.btnUpgrade.TabIndex = 4;
            this.btnUpgrade.Text = "Click to Upgrade";
            this.btnUpgrade.UseVisualStyleBackColor = true;
            this.btnUpgrade.Visible = false;
            this.btnUpgrade.Click += new System.EventHandler(this.btnUpgrade_Click);
            // 
            // frmAbout
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(863, 442);
            this.Controls.Add(this.btnUpgrade);
            this.Controls.Add(this.dlWindowResizer1);
            this.Controls.Add(this.dlAboutContainer1);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Segoe UI Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MinimumSize = new System.Drawing.Size(300, 200);
            this.Name = "frmAbout";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "GalteZa SuperBulkCopy";
            this.TransparencyKey = System.Drawing.Color.Lime;
            this.Resize += new System.EventHandler(this.frmAbout_Resize_1);
            this.ResumeLayout(false);
        }
    }
}
