/*
 * Owner-drawn list box that shows FileEntry items by name, each row starting with an 18-unit icon
 * scaled to the control's DPI. Row height is recomputed when the font or DPI changes, and drawing
 * uses the palette last passed to ApplyAppearance. Folders get a filled folder shape. Files get a
 * page outline with a one-character mark and a colour chosen by extension, switching to a second
 * colour set when the palette is dark. Other extensions get two plain lines in the muted colour.
 */
namespace Velravo;

/// <summary>
/// Multi-selectable file-picking list with file-type icons drawn to match the palette.
/// </summary>
internal sealed class TransferFileList : ListBox {

	private readonly Font badge = new("Segoe UI", 8f, FontStyle.Bold, GraphicsUnit.Pixel);
	private RemotePalette colors = Appearance.Resolve(AppearanceMode.System);

	internal TransferFileList() {
		DrawMode = DrawMode.OwnerDrawFixed;
		DisplayMember = nameof(FileEntry.Name);
		Dock = DockStyle.Fill;
		BorderStyle = BorderStyle.None;
		SelectionMode = SelectionMode.MultiExtended;
		IntegralHeight = false;
		SetRowHeight();
	}

	internal void ApplyAppearance(RemotePalette palette) {
		colors = palette;
		BackColor = palette.Input;
		ForeColor = palette.Text;
	}

	protected override void OnFontChanged(EventArgs e) {
		base.OnFontChanged(e);
		SetRowHeight();
	}

	protected override void OnDpiChangedAfterParent(EventArgs e) {
		base.OnDpiChangedAfterParent(e);
		SetRowHeight();
	}

	/// <summary>
	/// Mono's Windows Forms has no Control.DeviceDpi, so the screen's DPI stands in for it.
	/// </summary>
	private new int DeviceDpi {
		get {
			using Graphics screen = Graphics.FromHwnd(IntPtr.Zero);
			return (int)screen.DpiX;
		}
	}

	/// <summary>
	/// Converts 96-DPI units to device pixels; at 144 DPI, 26 becomes 39.
	/// </summary>
	private int Scale(int value) => (int)Math.Round(value * DeviceDpi / 96.0);

	/// <summary>
	/// Rows are at least 26 scaled units tall and at least six scaled pixels taller than the font.
	/// </summary>
	private void SetRowHeight() => ItemHeight = Math.Max(Scale(26), Font.Height + Scale(6));

	protected override void OnDrawItem(DrawItemEventArgs e) {
		Color background = (e.State & DrawItemState.Selected) != 0 ? colors.AccentBackground : colors.Input;
		using SolidBrush fill = new(background);
		// The background is filled before the index check, so empty or out-of-range rows are still
		// painted.
		e.Graphics.FillRectangle(fill, e.Bounds);
		if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not FileEntry entry) {
			return;
		}
		int iconSize = Scale(18);
		int iconLeft = e.Bounds.Left + Scale(7);
		DrawIcon(e.Graphics, new Rectangle(iconLeft, e.Bounds.Top + (e.Bounds.Height - iconSize) / 2, iconSize, iconSize), entry);
		int textLeft = iconLeft + iconSize + Scale(8);
		// The right edge is clamped to textLeft, so a very narrow row gives an empty rectangle
		// rather than a negative width.
		Rectangle text = Rectangle.FromLTRB(textLeft, e.Bounds.Top, Math.Max(textLeft, e.Bounds.Right - Scale(6)), e.Bounds.Bottom);
		TextRenderer.DrawText(e.Graphics, entry.Name, Font, text, colors.Text,
			TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
		if ((e.State & DrawItemState.Focus) != 0) {
			ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(e.Bounds, -1, -1), colors.Text, background);
		}
	}

	private void DrawIcon(Graphics graphics, Rectangle bounds, FileEntry entry) {
		var state = graphics.Save();
		try {
			graphics.TranslateTransform(bounds.X, bounds.Y);
			// After this, icon geometry is written in an 18 by 18 space; a 27-pixel icon at 144
			// DPI scales it by 1.5.
			graphics.ScaleTransform(bounds.Width / 18f, bounds.Height / 18f);
			graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			if (entry.IsDirectory) {
				PointF[] folder = [new(1.5f, 4), new(7, 4), new(9, 6), new(16.5f, 6), new(16.5f, 15), new(1.5f, 15)];
				using Pen folderOutline = new(colors.Accent, 1.25f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
				using SolidBrush fill = new(colors.AccentBackground);
				graphics.FillPolygon(fill, folder);
				graphics.DrawPolygon(folderOutline, folder);
				return;
			}
			// Extension matching ignores case. Each tuple holds the mark, the light-theme colour
			// and the dark-theme colour.
			var (mark, lightColor, darkColor) = Path.GetExtension(entry.Name).ToLowerInvariant() switch {
				".pdf" => ("P", "#A13B40", "#F5A0A5"),
				".txt" or ".rtf" or ".md" or ".docx" or ".doc" or ".odt" => ("T", "#2A5D96", "#9DC6F5"),
				".csv" or ".xlsx" or ".xlsm" or ".xls" or ".ods" => ("+", "#367044", "#A9DEA6"),
				".pptx" or ".ppt" or ".odp" => ("S", "#A44D27", "#F8B184"),
				".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp" or ".tif" or ".tiff" or ".svg" or ".ico" => ("I", "#735394", "#D9B8F6"),
				".zip" or ".rar" or ".7z" or ".tar" or ".gz" or ".cab" => ("Z", "#835D24", "#EBC27E"),
				".mp4" or ".avi" or ".mov" or ".mkv" or ".webm" or ".mp3" or ".wav" or ".flac" => ("▶", "#386D76", "#9BD7DF"),
				".ps1" or ".py" or ".sql" or ".js" or ".ts" or ".cs" or ".json" or ".xml" or ".html" or ".css" => (">", "#386D76", "#9BD7DF"),
				_ => ("", "", ""),
			};
			using Pen outline = new(mark.Length == 0 ? colors.Muted : ColorTranslator.FromHtml(colors.Dark ? darkColor : lightColor), 1.15f) {
				LineJoin = System.Drawing.Drawing2D.LineJoin.Round
			};
			PointF[] page = [new(3.5f, 1.5f), new(10.5f, 1.5f), new(14.5f, 5.5f), new(14.5f, 16.5f), new(3.5f, 16.5f)];
			graphics.DrawPolygon(outline, page);
			graphics.DrawLines(outline, [new PointF(10.5f, 1.5f), new PointF(10.5f, 5.5f), new PointF(14.5f, 5.5f)]);
			if (mark.Length > 0) {
				// Pen.Brush hands back a new brush on each read, so it is released here.
				using Brush markBrush = outline.Brush;
				graphics.DrawString(mark, badge, markBrush, 5, 7);
			} else {
				graphics.DrawLine(outline, 6, 9, 12, 9);
				graphics.DrawLine(outline, 6, 12, 11, 12);
			}
		} finally {
			// Restores the transform and smoothing mode, including after the early return for
			// folders.
			graphics.Restore(state);
		}
	}

	protected override void Dispose(bool disposing) {
		if (disposing) {
			badge.Dispose();
		}
		base.Dispose(disposing);
	}
}
