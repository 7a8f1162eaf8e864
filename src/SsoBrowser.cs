/*
 * Finds an installed Edge or Chrome executable and starts it in app mode on the sign-in address,
 * using a fresh temporary profile directory. The returned object owns both the process and that
 * directory. Open centres a window of at most 560 by 720 on the screen under the cursor. Disposal
 * first asks the browser to close its main window and falls back to killing the process tree. The
 * process handle and the profile are always released, and expected cleanup errors are swallowed.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Velravo;

/// <summary>Hosts the browser's sign-in flow in a disposable app-mode window.</summary>
internal sealed class SsoBrowser(Process process, DirectoryInfo profile) : IDisposable {

	/// <summary>Starts Microsoft Edge or Google Chrome in app mode to display the sign-in page.</summary>
	internal static SsoBrowser Open(Uri authorization) {
		string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
		string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
		string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		string[] roots = [programFilesX86, programFiles, localAppData];
		// Candidates are tried in order: Edge under each root, then Chrome under each root. Roots
		// that resolved to an empty or relative path are skipped, and the first existing file
		// wins.
		string browser = new[] {
				@"Microsoft\Edge\Application\msedge.exe",
				@"Google\Chrome\Application\chrome.exe"
			}
			.SelectMany(candidate => roots.Where(Path.IsPathRooted).Select(root => Path.Combine(root, candidate)))
			.FirstOrDefault(File.Exists)
			?? throw new InvalidOperationException("Microsoft Edge ou Google Chrome est requis pour ouvrir la fenêtre de connexion Albedor.");

		Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
		int width = Math.Min(area.Width, 560);
		int height = Math.Min(area.Height, 720);
		// On a 1920 by 1040 working area, the 560 by 720 window gets x = Left + 680 and y = Top +
		// 160; smaller screens shrink the window to fit.
		int x = area.Left + (area.Width - width) / 2;
		int y = area.Top + (area.Height - height) / 2;
		// A separate profile directory keeps this window's browser state apart from the user's
		// normal profile; it is deleted on disposal.
		DirectoryInfo profile = Directory.CreateTempSubdirectory("remote-sso-");
		ProcessStartInfo start = new(browser);
		start.ArgumentList.Add("--user-data-dir=" + profile.FullName);
		start.ArgumentList.Add("--no-first-run");
		start.ArgumentList.Add($"--window-size={width},{height}");
		start.ArgumentList.Add($"--window-position={x},{y}");
		start.ArgumentList.Add("--app=" + authorization.AbsoluteUri);
		try {
			Process process = Process.Start(start)
				?? throw new InvalidOperationException("Impossible d’ouvrir la fenêtre Albedor.");
			return new SsoBrowser(process, profile);
		} catch {
			// No SsoBrowser exists yet to own the directory, so a failed launch removes it before
			// the exception propagates.
			DeleteProfile(profile);
			throw;
		}
	}

	public void Dispose() {
		try {
			if (!process.HasExited) {
				// CloseMainWindow lets the browser clean up; Kill is the fallback.
				if (!process.CloseMainWindow() || !process.WaitForExit(500)) {
					process.Kill(entireProcessTree: true);
					process.WaitForExit(500);
				}
			}
		} catch (InvalidOperationException) {
			// The application can legally exit between HasExited and the cleanup call.
		} catch (Win32Exception) {
			// Windows may refuse to terminate a browser owned by another security context.
		} finally {
			// This runs even when closing throws, so the handle and profile are released in every
			// case.
			process.Dispose();
			DeleteProfile(profile);
		}
	}

	private static void DeleteProfile(DirectoryInfo profile) {
		try {
			profile.Delete(true);
		} catch (IOException) {
			// Temporary-profile cleanup failure must not hide the original connection failure.
		} catch (UnauthorizedAccessException) {
		}
	}
}
