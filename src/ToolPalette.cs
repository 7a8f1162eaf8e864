/*
 * Tool window that stacks added controls top to bottom, each optionally preceded by a caption, and
 * keeps every child at the panel's usable width. A user close only hides the window, so the same
 * instance can be shown again.
 */
namespace Velravo;

/// <summary>Floats secondary commands in a tool window.</summary>
internal sealed class ToolPalette : Form {

	private readonly FlowLayoutPanel contents;

	public ToolPalette() {
		contents = new FlowLayoutPanel {
			Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
			AutoScroll = true, Padding = new Padding(14)
		};
		Text = "Remote · Outils";
		FormBorderStyle = FormBorderStyle.SizableToolWindow;
		ShowInTaskbar = false;
		Size = new Size(350, 790);
		MinimumSize = new Size(320, 500);
		Font = new Font("Segoe UI", 10f);
		BackColor = Color.FromArgb(245, 247, 250);
		Controls.Add(contents);
		contents.SizeChanged += (_, _) => ApplyWidths();
		Shown += (_, _) => ApplyWidths();
		FormClosing += (_, e) => {
			if (e.CloseReason == CloseReason.UserClosing) {
				e.Cancel = true;
				Hide();
			}
		};
	}

	public void Add(string label, Control control) {
		if (label.Length != 0) {
			contents.Controls.Add(new Label { Text = label, Tag = "muted", AutoSize = false, Height = 28, Padding = new Padding(0, 7, 0, 0) });
		}
		control.Margin = new Padding(0, 0, 0, 8);
		control.Dock = DockStyle.None;
		contents.Controls.Add(control);
		ApplyWidths();
	}

	private void ApplyWidths() {
		// The padding and a scrollbar width are subtracted whether or not a scrollbar is shown,
		// with a floor of 240. A client width of 320 with 14 padding per side and a 17-pixel
		// scrollbar gives 320 - 28 - 17 = 275.
		int width = Math.Max(240, contents.ClientSize.Width - contents.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
		foreach (Control control in contents.Controls) {
			control.Width = width;
		}
	}
}
