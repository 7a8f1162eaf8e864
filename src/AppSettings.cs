/*
 * Values that come from the build: the version shown in the about dialog and the window icon,
 * both read from this assembly.
 */
namespace Velravo;

internal static class AppSettings {

	/// <summary>Major, minor and build of the assembly version, for example "1.0.0".</summary>
	internal static string Version { get; } = typeof(AppSettings).Assembly.GetName().Version!.ToString(3);
}

internal static class RemoteIcon {

	/// <summary>One shared icon; forms do not dispose their Icon, so sharing it is safe.</summary>
	internal static Icon Value { get; } = new(typeof(RemoteIcon).Assembly.GetManifestResourceStream("Remote.Remote.ico")!);
}
