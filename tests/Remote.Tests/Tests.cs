/*
 * Remote's tests, run under Mono and Xvfb by the README's command: each job once, through the
 * classes as the program joins them, then the rules those jobs rest on. They start the stand-in
 * server from stubs/ on 127.0.0.1:8080 and install the browser stand-in where SsoBrowser looks,
 * with the settings and both file sides in a temporary folder.
 */
using System.Diagnostics;
using System.Reflection;

namespace Velravo.Tests;

internal static class Tests {

	private static readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "remote-tests-" + Guid.NewGuid().ToString("N"))).FullName;
	private static readonly string remote = Path.Combine(temp, "machine", "C");
	private static Process? server;

	[STAThread]
	private static int Main() {
		// Mono takes both settings folders from these, and the launched browser inherits them.
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(temp, "config"));
		InstallBrowser();
		// Local Windows paths such as C:\Local name folders in the current directory under Mono.
		Environment.CurrentDirectory = temp;
		Directory.CreateDirectory(@"C:\Local");
		Application.EnableVisualStyles();
		StartServer();
		(string Name, Action Run)[] tests = [
			("Connexion, session, transfert, apparence, À propos, nouvelle session, identifiants refusés", SessionJobs),
			("Connexion refusée : adresse, configuration, fenêtre fermée", SignInRefusals),
			("Transfert aller-retour, écrasement et numérotation", TransferRoundTrip),
			("Transfert : erreurs du poste distant et du relais", TransferErrors),
			("Liste locale : pages, lecteurs, chemin refusé", LocalListing),
		];
		int failed = 0;
		foreach ((string name, Action run) in tests) {
			try {
				run();
				Console.WriteLine("PASS " + name);
			} catch (Exception error) {
				failed++;
				Console.WriteLine($"FAIL {name}: {error}");
			}
		}
		server?.Kill();
		Console.WriteLine($"{tests.Length - failed} passed, {failed} failed");
		return failed == 0 ? 0 : 1;
	}

	private static void SessionJobs() {
		using TechnicianContext context = new(allowLocal: true);
		Run(context, async () => {
			SignIn(await Single<TechnicianLoginForm>());
			await Until("la session ouverte sur POSTE-TEST", () => Sessions() == 1);
			SessionForm first = Open<SessionForm>().Single();
			Form palette = first.OwnedForms.Single();
			Point where = palette.Location;
			first.Invoke(palette.Close);
			await Until("la palette fermée", () => !palette.Visible);
			// Without a window manager Mono raises neither the activation that the close hands to the
			// window nor the click after it, so both are raised on the window's thread.
			void Raise(string name, EventArgs e) => first.Invoke(() => typeof(Form).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(first, [e]));
			Raise("OnActivated", EventArgs.Empty);
			Check(!palette.Visible, "la palette fermée par l’utilisateur reste fermée");
			Raise("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 300, 250, 0));
			await Until("la palette rouverte par sa fenêtre", () => palette.Visible && palette.Location == where && first.OwnedForms.Single() == palette);
			Click(palette, "Transfert de fichiers");
			await Single<FileTransferForm>();

			All(palette).OfType<ComboBox>().Single().SelectedIndex = (int)AppearanceMode.Dark;
			Check(Appearance.Load() == AppearanceMode.Dark, "le mode sombre est enregistré");
			Check(first.BackColor == Appearance.Resolve(AppearanceMode.Dark).Background, "le mode sombre est appliqué");
			Check(Appearance.Resolve(AppearanceMode.System) == Appearance.Resolve(AppearanceMode.Light), "Système suit le thème clair");

			// The dialog is modal, so it is opened from the message loop and checked inside its own.
			first.BeginInvoke(() => Click(palette, "À propos de Remote"));
			AboutForm about = await Single<AboutForm>();
			Check(All(about).Any(control => control.Text == "Version " + AppSettings.Version) && AppSettings.Version == "1.0.0", "la version affichée");
			Check(All(about).OfType<PictureBox>().Single().Image is not null, "le logo affiché");
			about.Close();

			Click(palette, "Nouvelle session");
			await Until("une deuxième session sans connexion", () => Sessions() == 2 && !Open<TechnicianLoginForm>().Any());

			// A restarted relay forgets the credential, so the next session signs in again.
			StartServer();
			Click(palette, "Nouvelle session");
			SignIn(await Single<TechnicianLoginForm>());
			await Until("une troisième session après une nouvelle connexion", () => Sessions() == 3);
			foreach (SessionForm session in Open<SessionForm>()) {
				session.Close();
			}
		});
	}

	private static void SignInRefusals() {
		async Task Refusal(string relay, bool allowLocal, string message) {
			using TechnicianLoginForm login = new(new AlbedorLogin(), relay, allowLocal);
			login.Show();
			SignIn(login);
			await Until(message, () => All(login).Any(control => control is Label && control.Text.StartsWith(message)) && login.AcceptButton is Control { Enabled: true });
		}
		using ApplicationContext refusals = new();
		Run(refusals, async () => {
			await Refusal("ws://127.0.0.1:8080/ws", allowLocal: false, "Adresse Albedor refusée");
			await Refusal("ws://127.0.0.1:9/ws", allowLocal: true, "Impossible de charger la configuration Albedor");
			refusals.ExitThread();
		});

		// A browser that never answers leaves the sign-in waiting until its window is closed.
		Environment.SetEnvironmentVariable("REMOTE_BROWSER", "/bin/true");
		try {
			using TechnicianContext context = new(allowLocal: true);
			Run(context, async () => {
				TechnicianLoginForm login = await Single<TechnicianLoginForm>();
				SignIn(login);
				await Until("l’attente de la fenêtre Albedor", () => All(login).Any(control => control.Text == "Connectez-vous dans la fenêtre Albedor…"));
				login.Close();
			});
		} finally {
			Environment.SetEnvironmentVariable("REMOTE_BROWSER", null);
		}
	}

	private static void TransferRoundTrip() {
		Directory.CreateDirectory(Path.Combine(remote, "Partage"));
		File.WriteAllText(@"C:\Local\rapport.txt", "premier");
		using SessionFileTools files = Connect();
		Check(Wait(() => files.UploadAsync(@"C:\Local\rapport.txt", @"C:\Partage", overwrite: false)), "l’envoi");
		Check(File.ReadAllText(Path.Combine(remote, "Partage", "rapport.txt")) == "premier", "le fichier envoyé");
		File.WriteAllText(@"C:\Local\rapport.txt", "second");
		Check(!Wait(() => files.UploadAsync(@"C:\Local\rapport.txt", @"C:\Partage", overwrite: false)), "l’envoi sans écrasement");
		Check(Wait(() => files.UploadAsync(@"C:\Local\rapport.txt", @"C:\Partage", overwrite: true)), "l’envoi avec écrasement");

		FileListing listing = Wait(() => files.ListRemoteAsync(@"C:\Partage", 0));
		Check(listing.Entries.Single() == new FileEntry("rapport.txt", false), "la liste distante");
		Directory.CreateDirectory(@"C:\Local\Retour");
		File.WriteAllText(Local(@"C:\Local\Retour", "rapport.txt"), "local");
		Check(Wait(() => files.DownloadAsync(@"C:\Partage\rapport.txt", @"C:\Local\Retour", overwrite: false)), "la réception");
		Check(File.ReadAllText(Local(@"C:\Local\Retour", "rapport (1).txt")) == "second", "le fichier numéroté");
		Check(File.ReadAllText(Local(@"C:\Local\Retour", "rapport.txt")) == "local", "le fichier gardé");
		Wait(() => files.DownloadAsync(@"C:\Partage\rapport.txt", @"C:\Local\Retour", overwrite: true));
		Check(File.ReadAllText(Local(@"C:\Local\Retour", "rapport.txt")) == "second", "le fichier écrasé");
		Check(Directory.GetFiles(Local(@"C:\Local\Retour", "")).Length == 2, "aucun fichier partiel ne reste");
	}

	private static void TransferErrors() {
		using SessionFileTools files = Connect();
		Check(Wait(() => files.ListRemoteAsync(@"C:\Absent", 0)).Error is not null, "le dossier distant absent");
		Throws<IOException>(() => Wait(() => files.DownloadAsync(@"C:\absent.txt", @"C:\Local", overwrite: false)));
		Throws<FileNotFoundException>(() => Wait(() => files.UploadAsync(@"C:\Local\absent.txt", @"C:\", overwrite: false)));
		Throws<UnauthorizedAccessException>(() => Wait(() => SessionFileTools.ConnectAsync(TechnicianContext.Relay(true), "inconnu")));
	}

	private static void LocalListing() {
		Directory.CreateDirectory(@"C:\Pages");
		for (int index = 0; index < 3; index++) {
			Directory.CreateDirectory(Local(@"C:\Pages", $"dossier {index}"));
		}
		for (int index = 0; index < 200; index++) {
			File.WriteAllText(Local(@"C:\Pages", $"fichier {index:000}.txt"), "");
		}
		FileListing first = FileLocations.List(@"C:\Pages", 0);
		FileListing second = FileLocations.List(@"C:\Pages", 1);
		Check(first.More && first.Entries.Length == 200 && first.Entries.Take(3).All(entry => entry.IsDirectory), "la première page, dossiers en tête");
		Check(!second.More && second.Entries.Length == 3 && second.Entries[^1].Name == "fichier 199.txt", "la dernière page");
		Check(FileLocations.List("", 0).Entries.All(entry => entry.IsDirectory), "les lecteurs");
		Check(FileLocations.List("relatif", 0).Error is not null && FileLocations.List(@"C:\CON", 0).Error is not null, "les chemins refusés");
	}

	private static void InstallBrowser() {
		// Mono finds the launcher under its Windows name but starts it by the path with slashes.
		string folder = Path.Combine(temp, "data");
		string nested = Path.Combine(folder, "Google", "Chrome", "Application");
		Directory.CreateDirectory(nested);
		string script = Path.Combine(Repository(), "stubs", "browser", "chrome.sh");
		File.Copy(script, Path.Combine(nested, "chrome.exe"));
		File.Copy(script, Path.Combine(folder, @"Google\Chrome\Application\chrome.exe"));
		Process.Start("chmod", $"+x \"{Path.Combine(nested, "chrome.exe")}\"")!.WaitForExit();
	}

	private static string Repository() {
		DirectoryInfo folder = new(AppDomain.CurrentDomain.BaseDirectory);
		while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) {
			folder = folder.Parent ?? throw new DirectoryNotFoundException("stubs/ introuvable");
		}
		return folder.FullName;
	}

	/// <summary>Starts the stand-in server, or restarts it so it forgets every credential.</summary>
	private static void StartServer() {
		server?.Kill();
		server?.WaitForExit();
		string standIn = Path.Combine(Repository(), "stubs", "RemoteStandIn", "bin", "Debug", "net10.0", "RemoteStandIn.dll");
		server = Process.Start(new ProcessStartInfo("dotnet", $"\"{standIn}\" --urls http://127.0.0.1:8080 --root \"{Path.GetDirectoryName(remote)}\" --machine POSTE-TEST") {
			UseShellExecute = false, RedirectStandardOutput = true
		})!;
		server.BeginOutputReadLine();
		using System.Net.Http.HttpClient client = new();
		for (int attempt = 0; ; attempt++) {
			try {
				client.GetStringAsync("http://127.0.0.1:8080/.well-known/openid-configuration").GetAwaiter().GetResult();
				return;
			} catch (System.Net.Http.HttpRequestException) when (attempt < 100) {
				Thread.Sleep(200);
			}
		}
	}

	// Under Mono a Windows path names one folder in the current directory, which holds the files below it.
	private static string Local(string folder, string name) => Path.Combine(FileLocations.LocalPath(folder), name);

	private static SessionFileTools Connect() {
		AlbedorSession session = Wait(() => new AlbedorLogin().AuthenticateAsync(TechnicianContext.Relay(true), true, CancellationToken.None, _ => { }));
		return Wait(() => SessionFileTools.ConnectAsync(TechnicianContext.Relay(true), session.Credential));
	}

	/// <summary>Runs the message loop with a script that starts once it idles; fails after two minutes.</summary>
	private static void Run(ApplicationContext context, Func<Task> script) {
		Exception? failure = null;
		using System.Windows.Forms.Timer watchdog = new() { Interval = 120_000 };
		watchdog.Tick += (_, _) => {
			failure = new TimeoutException("la boucle de messages ne s’est pas terminée");
			context.ExitThread();
		};
		async void Start(object? sender, EventArgs e) {
			Application.Idle -= Start;
			try {
				await script();
			} catch (Exception error) {
				failure = error;
				context.ExitThread();
			}
		}
		Application.Idle += Start;
		watchdog.Start();
		Application.Run(context);
		foreach (Form form in Open<Form>()) {
			form.Dispose();
		}
		if (failure is not null) {
			throw failure;
		}
	}

	private static async Task Until(string what, Func<bool> done) {
		for (int attempt = 0; !done(); attempt++) {
			if (attempt == 600) {
				throw new TimeoutException("attendu : " + what);
			}
			await Task.Delay(50);
		}
	}

	private static async Task<T> Single<T>() where T : Form {
		await Until(typeof(T).Name, () => Open<T>().Any());
		return Open<T>().Single();
	}

	private static List<T> Open<T>() where T : Form => [.. Application.OpenForms.OfType<T>()];

	private static int Sessions() => Open<SessionForm>().Count(form => form.Text == "Remote · POSTE-TEST");

	private static IEnumerable<Control> All(Control parent) =>
		parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

	private static void SignIn(Form login) => login.AcceptButton!.PerformClick();

	private static void Click(Form form, string text) => ((Button)All(form).Single(control => control.Text == text)).PerformClick();

	// The tasks run on the thread pool, so their continuations need no message loop.
	private static T Wait<T>(Func<Task<T>> start) => Task.Run(start).GetAwaiter().GetResult();

	private static void Check(bool condition, string what) {
		if (!condition) {
			throw new Exception("échec : " + what);
		}
	}

	private static void Throws<T>(Action action) where T : Exception {
		try {
			action();
		} catch (T) {
			return;
		}
		throw new Exception("attendu : " + typeof(T).Name);
	}
}
