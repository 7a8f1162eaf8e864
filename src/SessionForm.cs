/*
 * The main window of one remote session. Once shown it takes the shared sign-in from authenticate
 * (null closes the window) and connects to the remote machine through the relay with its
 * credential. A credential the relay refuses goes to rejectCredential and the window signs in
 * again. Its commands, in a tool palette or in the window itself, open file transfer windows, open
 * another session, switch the appearance of every open window and show the about dialog.
 */
namespace Velravo;

internal sealed class SessionForm : Form {

	private readonly bool allowLocal;
	private readonly Func<Task<AlbedorSession?>> authenticate;
	private readonly Action<string> rejectCredential;
	private readonly ToolPalette? palette;
	private readonly Label machine = new() { Text = "Poste distant", Dock = DockStyle.Top, Height = 44, Font = new Font("Segoe UI", 16f, FontStyle.Bold) };
	private readonly Label state = new() { Text = "Connexion Albedor…", Dock = DockStyle.Top, Height = 30, Tag = "muted" };
	private readonly AppearanceButton transfer = new() { Text = "Transfert de fichiers", Tag = "primary", Height = 34, Enabled = false };
	private readonly ComboBox appearanceChoice = new() { DropDownStyle = ComboBoxStyle.DropDownList };
	private AppearanceMode appearance = Appearance.Load();
	private SessionFileTools? files;

	internal SessionForm(bool allowLocal, bool usePalette, Func<Task<AlbedorSession?>> authenticate, Action createSession, Action<string> rejectCredential) {
		this.allowLocal = allowLocal;
		this.authenticate = authenticate;
		this.rejectCredential = rejectCredential;
		Text = "Remote · Session";
		Icon = RemoteIcon.Value;
		ClientSize = new Size(720, 420);
		Font = new Font("Segoe UI", 10f);
		FlowLayoutPanel commands = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 12, 0, 0) };
		Controls.Add(commands);
		Controls.Add(state);
		Controls.Add(machine);
		Padding = new Padding(24);
		if (usePalette) {
			palette = new ToolPalette();
		}
		void AddCommand(string label, Control control) {
			if (palette is not null) {
				palette.Add(label, control);
				return;
			}
			if (label.Length != 0) {
				commands.Controls.Add(new Label { Text = label, Tag = "muted", AutoSize = true });
			}
			control.Width = 260;
			commands.Controls.Add(control);
		}
		AppearanceButton newSession = new() { Text = "Nouvelle session", Height = 34 };
		AppearanceButton about = new() { Text = "À propos de Remote", Height = 34 };
		appearanceChoice.Items.AddRange(["Système", "Clair", "Sombre"]);
		appearanceChoice.SelectedIndex = (int)appearance;
		AddCommand("Fichiers", transfer);
		AddCommand("Session", newSession);
		AddCommand("Apparence", appearanceChoice);
		AddCommand("", about);

		transfer.Click += (_, _) => new FileTransferForm(files!, files!.Machine, appearance).Show(this);
		newSession.Click += (_, _) => createSession();
		appearanceChoice.SelectedIndexChanged += (_, _) => {
			// Selecting the mode that is already applied, as ApplyAppearance does, changes nothing.
			AppearanceMode mode = (AppearanceMode)appearanceChoice.SelectedIndex;
			if (mode == appearance) {
				return;
			}
			Appearance.Save(mode);
			foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) {
				if (form is SessionForm session) {
					session.ApplyAppearance(mode);
				} else if (form is FileTransferForm files) {
					files.ApplyAppearance(mode);
				}
			}
		};
		about.Click += (_, _) => {
			using AboutForm dialog = new(Appearance.Resolve(appearance));
			dialog.ShowDialog(this);
		};
		ApplyAppearance(appearance);
		Shown += async (_, _) => {
			if (palette is not null) {
				palette.StartPosition = FormStartPosition.Manual;
				palette.Location = new Point(Right + 8, Top);
				palette.Show(this);
			}
			await ConnectAsync();
		};
		// A palette the user closed is only hidden; a click in its window, or bringing the window back
		// to the front, shows it again where it was. The activation that the palette's own close hands
		// to this window is no return to it, or the palette could never stay closed.
		bool closedWhenLeft = false;
		void ShowClosedPalette() {
			if (palette is { Visible: false, Owner: not null }) {
				palette.Show();
			}
		}
		Deactivate += (_, _) => closedWhenLeft = palette is { Visible: false };
		Activated += (_, _) => {
			if (closedWhenLeft) {
				ShowClosedPalette();
			}
		};
		foreach (Control part in new Control[] { this, commands, state, machine }) {
			part.MouseDown += (_, _) => ShowClosedPalette();
		}
		FormClosed += (_, _) => files?.Dispose();
	}

	internal void ApplyAppearance(AppearanceMode mode) {
		appearance = mode;
		appearanceChoice.SelectedIndex = (int)mode;
		RemotePalette colors = Appearance.Resolve(mode);
		Appearance.Apply(this, colors);
		if (palette is not null) {
			Appearance.Apply(palette, colors);
		}
	}

	/// <summary>
	/// Signs in again for as long as the relay refuses the credential; a sign-in closed without a
	/// session closes the window.
	/// </summary>
	private async Task ConnectAsync() {
		while (await authenticate() is { } session) {
			if (IsDisposed) {
				return;
			}
			state.Text = "Connexion au poste distant…";
			try {
				files = await SessionFileTools.ConnectAsync(TechnicianContext.Relay(allowLocal), session.Credential);
			} catch (UnauthorizedAccessException) {
				rejectCredential(session.Credential);
				continue;
			} catch (Exception error) {
				if (!IsDisposed) {
					state.Text = "Connexion impossible : " + error.Message;
				}
				return;
			}
			if (IsDisposed) {
				files.Dispose();
				return;
			}
			Text = "Remote · " + files.Machine;
			machine.Text = files.Machine;
			state.Text = "Connecté au poste distant par le relais.";
			transfer.Enabled = true;
			return;
		}
		if (!IsDisposed) {
			Close();
		}
	}
}
