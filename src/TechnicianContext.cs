/*
 * Runs sign-in once the message loop is idle, then keeps one shared session for every session
 * window it opens. AuthenticateAsync returns the cached session while it is unexpired. Otherwise
 * it joins a pending sign-in, or shows a new login form and caches the result when that form
 * closes. Each window can call back to authenticate, open another window or drop a rejected
 * credential. The thread exits when the first sign-in ends without a session, or when the last
 * window closes.
 */
namespace Velravo;

/// <summary>Keeps one technician authentication context shared by all session windows.</summary>
internal sealed class TechnicianContext : ApplicationContext {

	private readonly bool allowLocal;
	private readonly HashSet<SessionForm> windows = [];
	private readonly Func<TechnicianLoginForm> createLogin;
	private AlbedorSession? session;
	private Task<AlbedorSession>? authentication;
	private TechnicianLoginForm? login;

	internal TechnicianContext(bool allowLocal, Func<TechnicianLoginForm>? createLogin = null) {
		this.allowLocal = allowLocal;
		this.createLogin = createLogin ?? (() => new TechnicianLoginForm(new AlbedorLogin(), Relay(allowLocal), allowLocal));
		Application.Idle += Start;
	}

	/// <summary>The relay, and the sign-in service on its host; allowLocal means the stand-in here.</summary>
	internal static string Relay(bool allowLocal) => allowLocal ? "ws://127.0.0.1:8080/ws" : "wss://remote.example/ws";

	/// <summary>
	/// Fires on the first idle event, after the message loop has started, and unsubscribes so it
	/// runs only once.
	/// </summary>
	private async void Start(object? sender, EventArgs e) {
		Application.Idle -= Start;
		if (await AuthenticateAsync() is not null) {
			OpenSession();
		} else {
			ExitThread();
		}
	}

	private async Task<AlbedorSession?> AuthenticateAsync() {
		if (session is { } current && current.ExpiresAt > DateTimeOffset.UtcNow) {
			// A still-valid session is shared by every window.
			return current;
		}
		if (authentication is { } pending) {
			// Share the pending request instead of opening competing sign-in windows.
			if (login.WindowState == FormWindowState.Minimized) {
				login.WindowState = FormWindowState.Normal;
			}
			login.Activate();
			return await pending;
		}
		using TechnicianLoginForm form = createLogin();
		login = form;
		// The form's Session is read when the form closes, so closing without signing in yields
		// null. Asynchronous continuations keep awaiting code from running inside the FormClosed
		// handler.
		TaskCompletionSource<AlbedorSession?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
		form.FormClosed += (_, _) => completion.TrySetResult(form.Session);
		authentication = completion.Task;
		form.Show();
		try {
			// A null result also replaces the cached session.
			return session = await authentication;
		} finally {
			authentication = null;
			login = null;
		}
	}

	private void OpenSession() {
		SessionForm form = new(allowLocal: allowLocal, usePalette: true,
			authenticate: AuthenticateAsync,
			createSession: OpenSession,
			rejectCredential: credential => {
				// Forget the session only if it still holds the rejected credential.
				if (session?.Credential == credential) {
					session = null;
				}
			});
		windows.Add(form);
		form.FormClosed += (_, _) => {
			windows.Remove(form);
			if (windows.Count != 0) {
				return;
			}
			// If a sign-in is still pending when the last window closes, the thread exits only
			// after the login form has closed.
			if (login is { } activeLogin) {
				activeLogin.FormClosed += (_, _) => ExitThread();
				activeLogin.Close();
			} else {
				ExitThread();
			}
		};
		form.Show();
	}

	protected override void Dispose(bool disposing) {
		if (disposing) {
			Application.Idle -= Start;
		}
		base.Dispose(disposing);
	}
}
