/*
 * Validates and normalizes Windows paths and moves files without replacing existing ones.
 * LocalPath accepts only drive or UNC paths whose components all pass IsSafeName, and Parent and
 * ExistingFile go through it, so they throw IOException on anything else. FileListing holds one
 * page of a directory listing, with Error set when listing failed.
 */
namespace Velravo;

internal sealed record FileEntry(string Name, bool IsDirectory);

internal sealed record FileListing(string Directory, int Page, bool More, FileEntry[] Entries, string? Error = null);

internal static class FileLocations
{
    private const int PageSize = 200;

    // Rejects empty, overlong, trailing-dot/space and reserved device names.
    internal static bool IsSafeName(string name)
    {
        if (name.Length is 0 or > 255 || name[^1] is ' ' or '.' || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        // The stem is the text before the first dot with trailing spaces cut, so "nul .txt" and
        // "Com1.log" both give reserved stems.
        string stem = name.Split('.', 2)[0].TrimEnd().ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") return false;
        // COM or LPT followed by one digit 1-9 or a superscript 1-3 is reserved; "COM0" passes,
        // and "COM10" passes because its stem is five characters.
        if (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT"))) return !"123456789¹²³".Contains(stem[3]);
        return true;
    }

    // Accepts only absolute drive paths (C:\...) and UNC paths with at least a server and a share.
    internal static string LocalPath(string path)
    {
        bool unc = path.StartsWith(@"\\", StringComparison.Ordinal);
        bool drive = path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\';
        // Components start after the "\\" or "C:\" prefix, and Math.Min keeps input shorter than
        // three characters from slicing past its end. "." and ".." end in a dot and fail
        // IsSafeName, so GetFullPath can only normalize the path and cannot climb out of it.
        string[] parts = path[(unc ? 2 : Math.Min(3, path.Length))..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (path.Length is < 3 or > 2048 || !unc && !drive || unc && parts.Length < 2 || parts.Any(part => !IsSafeName(part)))
            throw new IOException("Chemin de fichier Windows invalide.");
        return Path.GetFullPath(path);
    }

    // "" lists the drives as folders; a folder lists its folders, then its files, a page at a time.
    internal static FileListing List(string path, int page)
    {
        try
        {
            if (path.Length == 0)
                return new FileListing("", 0, false, [.. DriveInfo.GetDrives().Select(drive => new FileEntry(drive.Name, true))]);
            string directory = LocalPath(path);
            DirectoryInfo folder = new(directory);
            FileEntry[] entries = [.. folder.EnumerateDirectories().Select(entry => new FileEntry(entry.Name, true)).OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                .Concat(folder.EnumerateFiles().Select(entry => new FileEntry(entry.Name, false)).OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase))
                .Skip(page * PageSize).Take(PageSize + 1)];
            return new FileListing(directory, page, entries.Length > PageSize, [.. entries.Take(PageSize)]);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new FileListing(path, page, false, [], error.Message);
        }
    }

    internal static string Parent(string path)
    {
        path = LocalPath(path).TrimEnd('\\');
        // The root is compared without its trailing backslash: "C:\" gives "C:" on both sides and
        // returns "", while "C:\Temp" returns "C:\".
        string root = Path.GetPathRoot(path + "\\")!.TrimEnd('\\');
        return path.Equals(root, StringComparison.OrdinalIgnoreCase) ? "" : Path.GetDirectoryName(path) ?? "";
    }

    internal static string ExistingFile(string path)
    {
        path = LocalPath(path);
        if (!File.Exists(path)) throw new FileNotFoundException("Le fichier sélectionné est introuvable.");
        return path;
    }

    internal static IEnumerable<string> ClipboardDirectories()
    {
        // A flag is used because C# allows no yield return inside a try block that has a catch
        // clause. CreateDirectory also succeeds when the folder exists, and it runs only when
        // enumeration starts.
        bool temp = false;
        try
        {
            Directory.CreateDirectory(@"C:\Temp");
            temp = true;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        if (temp) yield return @"C:\Temp";
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (Directory.Exists(desktop)) yield return desktop;
    }

    // Moves the file, numbering the name "name (n).ext" while the target is taken.
    internal static string MoveWithoutOverwrite(string source, string target)
    {
        string extension = Path.GetExtension(target);
        string name = Path.GetFileNameWithoutExtension(target);
        // Stem plus extension are cut to at most 246 characters, leaving room for a " (999)"
        // counter under the 255-character name limit; the first attempt uses target unchanged.
        string suffix = extension[..Math.Min(extension.Length, 240)];
        string stem = name[..Math.Min(name.Length, 246 - suffix.Length)];
        for (int attempt = 0; attempt < 1000; attempt++)
        {
            string candidate = attempt == 0 ? target : Path.Combine(Path.GetDirectoryName(target)!, $"{stem} ({attempt}){suffix}");
            try
            {
                File.Move(source, candidate);
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate) || Directory.Exists(candidate)) { }
        }
        throw new IOException("Trop de fichiers portent ce nom.");
    }
}
