/*
 * Entry point: configures Windows Forms, then runs the technician context until its last window
 * closes. "--local" points the relay and the sign-in at the stand-in on this machine.
 */
namespace Velravo;

internal static class Program {

	[STAThread]
	private static void Main(string[] args) {
		ApplicationConfiguration.Initialize();
		Application.Run(new TechnicianContext(allowLocal: args.Contains("--local")));
	}
}
