/*
 * Builds a fixed-size about dialog that reads a logo from an embedded resource and stacks it with
 * four labels and a close button in a one-column table. It then styles everything with the given
 * palette. The form keeps its own copy of the logo bitmap and frees it when disposed.
 */
namespace Velravo;

internal sealed class AboutForm : Form
{
    private readonly Image logo;

    internal AboutForm(RemotePalette palette)
    {
        Text = "À propos de Remote";
        Font = new Font("Segoe UI", 10);
        ClientSize = new Size(480, 340);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;

        StartPosition = FormStartPosition.CenterParent;

        // A missing resource throws here, so the dialog can never be built without its logo.
        using var stream = typeof(AboutForm).Assembly.GetManifestResourceStream("Remote.AlbedorLogo.png")
            ?? throw new InvalidOperationException("Le logo Albedor est absent de l’application.");
        using var original = Image.FromStream(stream);
        // Image.FromStream needs its stream kept open while the image lives, so copying into a new
        // Bitmap lets both usings dispose the stream and the decoded image at the end of the
        // constructor.
        logo = new Bitmap(original);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(28),
            ColumnCount = 1,
            RowCount = 6
        };
        // Five fixed rows hold the logo and four labels, and the sixth row takes what is left for
        // the button: 340 minus 2×28 padding is 284, minus 242 fixed pixels leaves 42.
        foreach (var height in new[] { 98, 48, 30, 38, 28 })
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        }
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        layout.Controls.Add(new PictureBox
        {
            Image = logo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            Tag = "logo-card",
            AccessibleName = "Logo Albedor"
        }, 0, 0);
        layout.Controls.Add(new Label { Text = "Remote", Font = new Font("Segoe UI", 24), TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill }, 0, 1);
        layout.Controls.Add(new Label { Text = $"Version {AppSettings.Version}", Tag = "accent-chip", TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill }, 0, 2);
        layout.Controls.Add(new Label { Text = "Solution éditée par Albedor", TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill }, 0, 3);
        layout.Controls.Add(new Label { Text = "Assistance à distance sur autorisation", Tag = "muted", TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill }, 0, 4);
        var close = new Button { Text = "Fermer", FlatStyle = FlatStyle.Flat, Dock = DockStyle.Right, Width = 110, DialogResult = DialogResult.OK };
        layout.Controls.Add(close, 0, 5);
        Controls.Add(layout);
        // One button serves as both Cancel and Accept, so Escape and Enter each close the dialog
        // with DialogResult.OK.
        CancelButton = close;
        AcceptButton = close;
        Appearance.Apply(this, palette);
        // HandleCreated fires on every handle creation, so the palette is applied again if the
        // handle is recreated.
        HandleCreated += (_, _) => Appearance.Apply(this, palette);
    }

    protected override void Dispose(bool disposing)
    {
        // The PictureBox does not dispose its Image, so the form frees the logo it owns, and only
        // on explicit disposal.
        if (disposing) logo.Dispose();
        base.Dispose(disposing);
    }
}
