// Stand-ins for the maker's UI controls library, used by frmAbout and frmRepositoryHost. Not the maker's code.
// DLAboutContainer: the about panel (title band with icon, product title and version, close button).
// DLWindowResizer: a grip that resizes its form when dragged.
// ShadowDemo.Dropshadow: the layered-window shadow renderer; Mono has no layered windows, so it draws nothing.
using System.Drawing;
using System.Windows.Forms;

public class DLAboutContainer : UserControl
{
    private const int BandHeight = 90;
    private readonly Button closeButton;
    private string productTitle = "";
    private string productDisplayVersion = "";
    private Color titleBackColor = SystemColors.Control;
    private bool overIcon;

    public DLAboutContainer()
    {
        DoubleBuffered = true;
        closeButton = new Button
        {
            Text = "X",
            FlatStyle = FlatStyle.Flat,
            Size = new Size(32, 28),
            TabStop = false,
        };
        closeButton.FlatAppearance.BorderSize = 0;
        closeButton.Click += (sender, e) => FindForm()?.Close();
        Controls.Add(closeButton);
    }

    public string ProductTitle
    {
        get { return productTitle; }
        set { productTitle = value ?? ""; Invalidate(); }
    }

    /// <summary>The bare version; shown as "v" + version.</summary>
    public string ProductDisplayVersion
    {
        get { return productDisplayVersion; }
        set { productDisplayVersion = value ?? ""; Invalidate(); }
    }

    public Icon IconRegular { get; set; }

    public Icon IconMouseOver { get; set; }

    public Color TitleBackColor
    {
        get { return titleBackColor; }
        set { titleBackColor = value; Invalidate(); }
    }

    public int ControlsAlphaLevel { get; set; }

    public int PanelAlphaLevel { get; set; }

    public bool RegistrationVisible { get; set; }

    private Rectangle IconBounds
    {
        get { return new Rectangle(16, (BandHeight - 48) / 2, 48, 48); }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        // Placed here, after any autoscaling, so the close button stays in the top-right corner.
        base.OnLayout(e);
        closeButton.Location = new Point(ClientSize.Width - closeButton.Width - 4, 4);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        SetOverIcon(IconBounds.Contains(e.Location));
    }

    protected override void OnMouseLeave(System.EventArgs e)
    {
        base.OnMouseLeave(e);
        SetOverIcon(false);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        using (var band = new SolidBrush(TitleBackColor))
        {
            g.FillRectangle(band, 0, 0, Width, BandHeight);
        }

        var icon = overIcon && IconMouseOver != null ? IconMouseOver : IconRegular;
        if (icon != null)
        {
            g.DrawIcon(icon, IconBounds);
        }

        using (var titleFont = new Font(Font.FontFamily, 24f, FontStyle.Regular))
        using (var text = new SolidBrush(ForeColor))
        {
            var left = IconBounds.Right + 12;
            g.DrawString(ProductTitle, titleFont, text, left, 12);
            g.DrawString("v" + ProductDisplayVersion, Font, text, left, 12 + titleFont.GetHeight(g) + 2);
        }
    }

    private void SetOverIcon(bool value)
    {
        if (overIcon != value)
        {
            overIcon = value;
            Invalidate(IconBounds);
        }
    }
}

public class DLWindowResizer : Control
{
    private Point dragStart;
    private Size formStart;
    private bool dragging;

    public DLWindowResizer()
    {
        Cursor = Cursors.SizeNWSE;
        DoubleBuffered = true;
    }

    public bool AnchorInParentWindow { get; set; }

    public int IconStyle { get; set; }

    public bool MoveDoEvents { get; set; }

    /// <summary>Refresh the form while it is being resized.</summary>
    public bool MoveRefresh { get; set; }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var form = FindForm();
        if (e.Button == MouseButtons.Left && form != null)
        {
            dragging = true;
            dragStart = MousePosition;
            formStart = form.Size;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var form = FindForm();
        if (!dragging || form == null)
        {
            return;
        }

        var now = MousePosition;
        form.Size = new Size(formStart.Width + now.X - dragStart.X, formStart.Height + now.Y - dragStart.Y);
        if (MoveRefresh)
        {
            form.Refresh();
        }

        if (MoveDoEvents)
        {
            Application.DoEvents();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        dragging = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The usual grip: dots in a triangle towards the bottom-right corner.
        for (var row = 0; row < 3; row++)
        {
            for (var col = 2 - row; col < 3; col++)
            {
                e.Graphics.FillRectangle(Brushes.Gray, Width - 5 - (2 - col) * 5, Height - 5 - (2 - row) * 5, 2, 2);
            }
        }
    }
}

namespace ShadowDemo
{
    public class Dropshadow
    {
        public Dropshadow(Form owner)
        {
        }

        public int ShadowBlur { get; set; }

        public int ShadowSpread { get; set; }

        public Color ShadowColor { get; set; }

        public void RefreshShadow(bool redraw)
        {
        }
    }
}
