/*
 * Lays out two Browser panes, this computer on the left and the remote machine on the right, above
 * an action row and a status line. The local pane lists through FileLocations.List on a pool
 * thread and the remote one through SessionFileTools.ListRemoteAsync. Each pane writes its settled
 * directory back to files.LocalDirectory or files.RemoteDirectory, and Shown starts from those
 * same properties. Every pane change raises Changed, which re-runs RefreshButtons. TransferAsync
 * sends or fetches the selected files one at a time, asks before replacing, then reloads the
 * destination pane.
 */
using System.Drawing;
using System.IO;
using WinForms = System.Windows.Forms;

namespace Velravo;

internal sealed class FileTransferForm : WinForms.Form
{
    private readonly SessionFileTools files;
    private readonly Browser local;
    private readonly Browser remote;
    private AppearanceMode appearance;
    /// <summary>
    /// Set for the whole transfer loop; it disables both transfer buttons and makes a second
    /// TransferAsync call return at once.
    /// </summary>
    private bool transferring;
    private readonly WinForms.Label status = new() { AutoEllipsis = true, Dock = WinForms.DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly WinForms.Button upload = new AppearanceButton { Text = "Envoyer →", AutoSize = true, MinimumSize = new Size(118, 32), Tag = "primary" };
    private readonly WinForms.Button download = new AppearanceButton { Text = "← Recevoir", AutoSize = true, MinimumSize = new Size(118, 32) };
    private readonly WinForms.ToolTip hints = new();

    internal FileTransferForm(SessionFileTools files, string sessionTitle, AppearanceMode appearance)
    {
        this.files = files;
        Text = "Transfert de fichiers · " + sessionTitle;
        Icon = RemoteIcon.Value;
        ShowInTaskbar = false;
        StartPosition = WinForms.FormStartPosition.CenterParent;
        AutoScaleMode = WinForms.AutoScaleMode.Dpi;
        ClientSize = new Size(1000, 560);
        MinimumSize = new Size(760, 430);
        Font = new Font("Segoe UI", 10f);
        // The local listing is wrapped in Task.Run so disk access happens off the UI thread; the
        // remote listing is already asynchronous.
        local = new Browser("Ce poste", (path, page) => Task.Run(() => FileLocations.List(path, page)), path => files.LocalDirectory = path, hints);
        remote = new Browser("Poste distant", files.ListRemoteAsync, path => files.RemoteDirectory = path, hints);

        // Row 0 holds the two panes at half width each, row 1 the 44-pixel action row and row 2
        // the 32-pixel status line, both spanning the two columns.
        WinForms.TableLayoutPanel layout = new() { Dock = WinForms.DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new WinForms.Padding(14) };
        layout.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 50f));
        layout.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 50f));
        layout.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Percent, 100f));
        layout.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 44f));
        layout.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 32f));
        layout.Controls.Add(local, 0, 0);
        layout.Controls.Add(remote, 1, 0);
        WinForms.FlowLayoutPanel actions = new() { Dock = WinForms.DockStyle.Fill, FlowDirection = WinForms.FlowDirection.LeftToRight };
        actions.Controls.Add(upload);
        actions.Controls.Add(download);
        layout.Controls.Add(actions, 0, 1);
        layout.SetColumnSpan(actions, 2);
        layout.Controls.Add(status, 0, 2);
        layout.SetColumnSpan(status, 2);
        Controls.Add(layout);

        upload.Click += async (_, _) => await TransferAsync(true);
        download.Click += async (_, _) => await TransferAsync(false);
        local.Changed += RefreshButtons;
        remote.Changed += RefreshButtons;
        // Both panes load at the same time; each has its own Loading flag, so neither waits for
        // the other.
        Shown += async (_, _) => await Task.WhenAll(local.NavigateAsync(files.LocalDirectory), remote.NavigateAsync(files.RemoteDirectory));
        // Reads the field rather than the constructor argument, so a recreated handle gets the
        // mode from the latest ApplyAppearance call.
        HandleCreated += (_, _) => ApplyAppearance(this.appearance);
        ApplyAppearance(appearance);
        RefreshButtons();
    }

    internal void ApplyAppearance(AppearanceMode mode)
    {
        appearance = mode;
        Appearance.Apply(this, Appearance.Resolve(mode));
    }

    internal void Report(string message)
    {
        // Skipped once the form is disposed, since callers reach this after awaits that can
        // outlast the window.
        if (!IsDisposed) status.Text = message;
    }

    /// <summary>
    /// Upload needs at least one selected local file and a listed remote folder; download needs the
    /// reverse. An empty DirectoryPath means the pane has not listed a folder, or sits at the top
    /// level.
    /// </summary>
    private void RefreshButtons()
    {
        bool idle = !transferring && !local.Loading && !remote.Loading;
        upload.Enabled = idle && local.SelectedFiles.Length != 0 && remote.DirectoryPath.Length > 0;
        download.Enabled = idle && remote.SelectedFiles.Length != 0 && local.DirectoryPath.Length > 0;
    }

    private async Task TransferAsync(bool outbound)
    {
        // Selection and destination are copied before the first await, so navigating a pane
        // mid-transfer changes neither the files nor the target.
        if (transferring) return;
        Browser from = outbound ? local : remote;
        Browser to = outbound ? remote : local;
        string[] selected = from.SelectedFiles;
        string destination = to.DirectoryPath;
        if (selected.Length == 0 || destination.Length == 0) return;
        transferring = true;
        RefreshButtons();
        try
        {
            int count = 0;
            foreach (string path in selected)
            {
                // Checked again after each await because the window can close while a check or
                // copy is still running.
                if (IsDisposed) break;
                string name = Path.GetFileName(path);
                status.Text = name;
                // Remote existence is found by paging through the destination listing; local
                // existence by File.Exists off the UI thread. Only files count, so a folder with
                // the same name raises no prompt.
                bool exists = outbound
                    ? await RemoteFileExistsAsync(destination, name)
                    : await Task.Run(() => File.Exists(Path.Combine(destination, name)));
                if (IsDisposed) break;
                bool overwrite = false;
                if (exists)
                {
                    // Button2 makes No the default, so pressing Enter skips the file instead of
                    // replacing it. Yes sets overwrite, No skips to the next file, and Cancel ends
                    // the loop.
                    WinForms.DialogResult answer = WinForms.MessageBox.Show(this,
                        $"Le fichier « {name} » existe déjà dans {destination}.\n\nVoulez-vous le remplacer ?\nNon permet de passer ce fichier. Annuler arrête la sélection.",
                        "Remplacer le fichier", WinForms.MessageBoxButtons.YesNoCancel, WinForms.MessageBoxIcon.Question, WinForms.MessageBoxDefaultButton.Button2);
                    if (IsDisposed || answer == WinForms.DialogResult.Cancel) break;
                    if (answer == WinForms.DialogResult.No) continue;
                    overwrite = true;
                }
                bool done = outbound
                    ? await files.UploadAsync(path, destination, overwrite)
                    : await files.DownloadAsync(path, destination, overwrite);
                // count includes only files whose upload or download reported success; with three
                // selected and one skipped, the status reads "2/3 fichier(s) transféré(s).".
                if (done) count++;
            }
            if (!IsDisposed)
            {
                // The destination is reloaded at its current page so new files appear; if that
                // pane is already loading, the call returns without reloading.
                await to.RefreshAsync();
                Report($"{count}/{selected.Length} fichier(s) transféré(s).");
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Any other failure stops the remaining files, including an IOException from a remote
            // listing error.
            Report("Transfert interrompu : " + error.Message);
        }
        finally
        {
            // Runs on every exit path, so the buttons come back after a cancel, an error or a
            // break.
            transferring = false;
            if (!IsDisposed) RefreshButtons();
        }
    }

    /// <summary>
    /// Requests pages from 0 until a case-insensitive file-name match is found or More is false, so
    /// a large remote folder may be listed in full for each selected file. A listing Error becomes
    /// an IOException for TransferAsync to report.
    /// </summary>
    private async Task<bool> RemoteFileExistsAsync(string directory, string name)
    {
        for (int page = 0; ; page++)
        {
            FileListing listing = await files.ListRemoteAsync(directory, page);
            if (listing.Error is not null) throw new IOException(listing.Error);
            if (listing.Entries.Any(entry => !entry.IsDirectory && entry.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) return true;
            if (!listing.More) return false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip component is not in the Controls tree, so it is disposed here.
        if (disposing) hints.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// One file pane: the list delegate maps (directory, page) to a FileListing, and current keeps
    /// the last successful listing. A failed listing leaves current, the entries and the path text
    /// as they were.
    /// </summary>
    private sealed class Browser : WinForms.TableLayoutPanel
    {
        private readonly Func<string, int, Task<FileListing>> list;
        private readonly WinForms.TextBox path = new() { Dock = WinForms.DockStyle.Fill, PlaceholderText = @"C:\Temp ou \\serveur\partage" };
        private readonly TransferFileList entries = new();
        private readonly WinForms.Label message = new() { Dock = WinForms.DockStyle.Fill, AutoEllipsis = true, Tag = "muted" };
        private readonly WinForms.Button up = new AppearanceButton { Text = "↑", AccessibleName = "Dossier parent", Size = new Size(30, 26), Enabled = false };
        private readonly WinForms.Button refresh = new AppearanceButton { Text = "⟳", AccessibleName = "Rafraîchir", Size = new Size(30, 26) };
        private readonly WinForms.Button previous = new AppearanceButton { Text = "Précédent", AutoSize = true, Enabled = false };
        private readonly WinForms.Button next = new AppearanceButton { Text = "Suivant", AutoSize = true, Enabled = false };
        /// <summary>
        /// Starts with an empty directory at page 0, so DirectoryPath stays "" until the first
        /// listing succeeds.
        /// </summary>
        private FileListing current = new("", 0, false, []);

        public event Action? Changed;

        public bool Loading { get; private set; }

        /// <summary>
        /// Comes from the last successful listing, not from the text box, which can hold an
        /// unsubmitted path.
        /// </summary>
        public string DirectoryPath => current.Directory;

        /// <summary>
        /// Folders are left out, and each full path joins current.Directory with the entry name.
        /// </summary>
        public string[] SelectedFiles => [.. entries.SelectedItems.Cast<FileEntry>().Where(entry => !entry.IsDirectory)
            .Select(entry => Path.Combine(current.Directory, entry.Name))];

        internal Browser(string title, Func<string, int, Task<FileListing>> list, Action<string> remember, WinForms.ToolTip hints)
        {
            this.list = list;
            Dock = WinForms.DockStyle.Fill;
            RowCount = 5;
            ColumnCount = 4;
            Padding = new WinForms.Padding(10);
            Margin = new WinForms.Padding(4, 4, 4, 8);
            Tag = "surface";
            ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100f));
            ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.AutoSize));
            ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.AutoSize));
            ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.AutoSize));
            foreach (int height in new[] { 30, 36 }) RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, height));
            RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Percent, 100f));
            RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 34f));
            RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 22f));

            AddRow(new WinForms.Label { Text = title, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Dock = WinForms.DockStyle.Fill }, 0);
            Controls.Add(path, 0, 1);
            WinForms.Button open = new AppearanceButton { Text = "Ouvrir", AutoSize = true, MinimumSize = new Size(72, 26) };
            Controls.Add(open, 1, 1);
            Controls.Add(up, 2, 1);
            Controls.Add(refresh, 3, 1);
            hints.SetToolTip(up, "Dossier parent");
            hints.SetToolTip(refresh, "Rafraîchir");
            AddRow(entries, 2);
            WinForms.FlowLayoutPanel pages = new() { Dock = WinForms.DockStyle.Fill, Tag = "surface" };
            pages.Controls.Add(previous);
            pages.Controls.Add(next);
            AddRow(pages, 3);
            AddRow(message, 4);

            open.Click += async (_, _) => await NavigateAsync(path.Text.Trim());
            path.KeyDown += async (_, e) =>
            {
                if (e.KeyCode != WinForms.Keys.Enter) return;
                // Stops the Enter keystroke from reaching the text box once it has triggered
                // navigation.
                e.SuppressKeyPress = true;
                await NavigateAsync(path.Text.Trim());
            };
            // The parent follows Windows path rules in both panes. At a drive or share root Parent
            // returns "", so the pane goes to the top level, where the button stays disabled.
            up.Click += async (_, _) => await NavigateAsync(current.Directory.Length == 0 ? "" : FileLocations.Parent(current.Directory));
            refresh.Click += async (_, _) => await RefreshAsync();
            // Previous and Next stay clickable during a load, but NavigateAsync returns at once
            // while Loading is set.
            previous.Click += async (_, _) => await NavigateAsync(current.Directory, current.Page - 1);
            next.Click += async (_, _) => await NavigateAsync(current.Directory, current.Page + 1);
            entries.SelectedIndexChanged += (_, _) => Changed?.Invoke();
            entries.DoubleClick += async (_, _) =>
            {
                if (entries.SelectedItem is FileEntry { IsDirectory: true } entry)
                    await NavigateAsync(Path.Combine(current.Directory, entry.Name));
            };
            // NavigateAsync raises Changed with Loading set at the start and cleared at the end,
            // so the stored directory is updated only once a load settles, and only from the last
            // successful listing.
            Changed += () =>
            {
                if (!Loading) remember(current.Directory);
            };
        }

        private void AddRow(WinForms.Control control, int row)
        {
            Controls.Add(control, 0, row);
            SetColumnSpan(control, 4);
        }

        internal Task RefreshAsync() => NavigateAsync(current.Directory, current.Page);

        internal async Task NavigateAsync(string directory, int page = 0)
        {
            // An overlapping request is dropped, not queued: a second click during a load has no
            // effect.
            if (Loading || IsDisposed) return;
            Loading = true;
            up.Enabled = refresh.Enabled = false;
            Changed?.Invoke();
            message.Text = "Chargement…";
            try
            {
                FileListing listing = await list(directory, page);
                // Returning here still runs finally, which skips the UI work because the pane is
                // disposed.
                if (IsDisposed) return;
                message.Text = listing.Error ?? "";
                if (listing.Error is not null) return;
                current = listing;
                // The directory returned by the listing replaces the typed text, so the box shows
                // the path that was actually opened.
                path.Text = listing.Directory;
                entries.Items.Clear();
                entries.Items.AddRange(listing.Entries);
                up.Enabled = current.Directory.Length > 0;
                previous.Enabled = current.Page > 0;
                next.Enabled = current.More;
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                if (!IsDisposed) message.Text = error.Message;
            }
            finally
            {
                Loading = false;
                if (!IsDisposed)
                {
                    // Applied again in finally because the start of the load disabled Up; after an
                    // error it follows the unchanged current directory.
                    up.Enabled = current.Directory.Length > 0;
                    refresh.Enabled = true;
                    Changed?.Invoke();
                }
            }
        }
    }
}
