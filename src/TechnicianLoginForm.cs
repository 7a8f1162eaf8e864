/*
 * Runs an injected authentication delegate when the sign-in button is clicked, shows its progress
 * messages or error in a status label, and exposes the result through Session. A user close during
 * authentication is deferred: the close is cancelled, the token passed to the delegate is
 * cancelled, and the form closes itself once the delegate returns. The form also closes itself
 * after a successful sign-in; after a failure the button is re-enabled for another try.
 */
namespace Velravo;

/// <summary>Opens the first authentication context and then reveals the shared session window.</summary>
internal sealed class TechnicianLoginForm : Form {

	internal AlbedorSession? Session { get; private set; }
	private bool authenticating;
	private bool closeRequested;
	private readonly CancellationTokenSource closing = new();

	/// <summary>
	/// Binds the production sign-in call, with its relay and local flag, into the delegate that the
	/// other constructor expects.
	/// </summary>
	internal TechnicianLoginForm(AlbedorLogin login, string relay, bool allowLocal)
		: this((token, reportProgress) => login.AuthenticateAsync(relay, allowLocal, token, reportProgress)) { }

	internal TechnicianLoginForm(Func<CancellationToken, Action<string>, Task<AlbedorSession>> authenticate) {
		Text = "Remote · Connexion Albedor";
		Icon = RemoteIcon.Value;
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(440, 220);
		FormBorderStyle = FormBorderStyle.FixedSingle;
		MaximizeBox = false;
		Font = new Font("Segoe UI", 10f);
		TableLayoutPanel layout = new() {
			Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(24)
		};
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
		layout.Controls.Add(new Label {
			Text = "Remote · Technicien",
			Dock = DockStyle.Fill,
			Font = new Font("Segoe UI", 19f, FontStyle.Bold)
		}, 0, 0);
		Label status = new() {
			Text = "Connectez-vous avec votre compte Albedor pour ouvrir une session d’assistance.",
			Dock = DockStyle.Fill
		};
		layout.Controls.Add(status, 0, 1);
		AppearanceButton signIn = new() {
			Text = "Se connecter avec Albedor", Tag = "primary",
			Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat
		};
		layout.Controls.Add(signIn, 0, 2);
		Controls.Add(layout);
		AcceptButton = signIn;
		Appearance.Apply(this, Appearance.Resolve(Appearance.Load()));
		// Applies the appearance again once the window handle exists, in addition to the immediate
		// call above.
		HandleCreated += (_, _) => Appearance.Apply(this, Appearance.Resolve(Appearance.Load()));
		FormClosing += (_, e) => {
			// Only a user close during authentication is intercepted. Other closes, such as the
			// Close call made after the delegate finishes, pass through.
			if (!authenticating || e.CloseReason != CloseReason.UserClosing) {
				return;
			}
			e.Cancel = true;
			closeRequested = true;
			closing.Cancel();
		};
		signIn.Click += async (_, _) => {
			signIn.Enabled = false;
			authenticating = true;
			status.Text = "Chargement de la configuration Albedor…";
			try {
				Session = await authenticate(
					closing.Token,
					message => {
						// Progress can arrive after the form is disposed, so those updates are
						// dropped.
						if (!IsDisposed) {
							status.Text = message;
						}
					});
			} catch (OperationCanceledException) when (closing.IsCancellationRequested) {
				// The user closed the window; nothing remains to report or retry.
			} catch (Exception ex) {
				if (!IsDisposed) {
					status.Text = ex.Message;
				}
			} finally {
				authenticating = false;
				if (!IsDisposed) {
					// A closed window is done even after success; an open window can return to its action.
					if (closeRequested || Session is not null) {
						Close();
					} else {
						signIn.Enabled = true;
					}
				}
			}
		};
	}

	protected override void Dispose(bool disposing) {
		if (disposing) {
			closing.Dispose();
		}
		base.Dispose(disposing);
	}
}
