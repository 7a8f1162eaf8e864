/*
 * The Windows Forms members of newer .NET that the forms call and .NET Framework 4.8 lacks, as
 * extension members so the calling files stay as they are.
 */
namespace Velravo;

internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class WindowsFormsCompatibility {

	extension(Application) {
		/// <summary>
		/// .NET Framework takes its DPI awareness from the application manifest before any code
		/// runs, so the mode cannot change here; false reports that, as the newer call does.
		/// </summary>
		internal static bool SetHighDpiMode(HighDpiMode mode) => false;
	}

	extension(TextBox box) {
		/// <summary>
		/// .NET Framework draws no placeholder, so the hint is kept where screen readers find it.
		/// </summary>
		internal string PlaceholderText {
			get => box.AccessibleDescription;
			set => box.AccessibleDescription = value;
		}
	}
}
