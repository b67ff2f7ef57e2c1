/*
 * Builds the main window: a left rail of page buttons, five pages for managing, adding, unlocking,
 * verifying and reading about folders, and a footer with status, progress and cancel. Every vault
 * action goes through RunOperation, which locks the UI, sends throttled progress to the footer,
 * runs the library or VaultEngine call on a worker thread, and always clears password fields and
 * refreshes the list afterwards. A one-second timer works with an AppIdlePolicy, fed by a message
 * filter, to relock folders after idle time, and the closing handler cancels exit until that
 * relock finishes. Shared flags (busy, autoRelocking, closeRequested, allowProtectedClose) decide
 * which of these paths may run at any moment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace FolderLocker {
internal sealed class MainForm : Form {
    private static readonly Color Ink = Color.FromArgb(24, 37, 52);
    private static readonly Color Muted = Color.FromArgb(99, 115, 131);
    private static readonly Color Accent = Color.FromArgb(16, 112, 98);
    private readonly Panel content = new Panel();
    private readonly Label status = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button cancel = new Button();
    /// <summary>
    /// Kept in the same order as pages, so SwitchPage can use one index for both lists; the five
    /// rail labels line up with the five Build*Page calls in the constructor.
    /// </summary>
    private readonly List<Button> navigation = new List<Button>();
    private readonly List<Panel> pages = new List<Panel>();
    private readonly ListView folderList = new ListView();
    private readonly Label folderDetails = new Label();
    private readonly Label managementBadge = new Label();
    /// <summary>
    /// Created by AddField and the page builders, so they are null until those builders run;
    /// SuggestDestination and the removal cleanup read them across pages.
    /// </summary>
    private TextBox source, lockVault, lockPassword, confirmPassword, unlockVault, destination, unlockPassword, verifyVault, verifyPassword;
    private Button lockAction, unlockSelected, lockSelected, removeSelected, lockAll;
    private Button stayUnlockedSelected;
    /// <summary>
    /// Not null only while RunOperation is running; the Cancel button and the closing handler both
    /// check for null before calling Cancel.
    /// </summary>
    private CancellationTokenSource cancellation;
    /// <summary>
    /// True from the start to the end of RunOperation; every entry point returns early while it is
    /// set, so only one vault operation runs at a time.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Path that "Open result location" reveals; each successful operation overwrites it with its
    /// vault or folder path.
    /// </summary>
    private string lastOutput;
    private readonly FolderLibrary library;
    private readonly AppIdlePolicy idlePolicy;
    private System.Windows.Forms.Timer managementTimer;
    private ActivityFilter activityFilter;
    /// <summary>
    /// Set only while a credential prompt is shown modally, so the idle timer can cancel that
    /// prompt instead of relocking under it.
    /// </summary>
    private CredentialDialog activeCredential;
    /// <summary>
    /// autoRelocking marks a RelockManaged pass; closeRequested records a pending exit;
    /// allowProtectedClose lets the final Close pass the closing handler; idleFailureShown stops
    /// the same idle failure message from repeating on every retry.
    /// </summary>
    private bool autoRelocking, closeRequested, allowProtectedClose, idleFailureShown;
    /// <summary>
    /// Compared with idlePolicy.Elapsed by the timer; it starts at zero, so idle relock can fire at
    /// once, and each failure pushes it one minute past the current elapsed time.
    /// </summary>
    private TimeSpan retryAfter;

    /// <summary>
    /// Public entry point; passes null so the internal constructor builds a default AppIdlePolicy.
    /// </summary>
    public MainForm(string initialPath, FolderLibrary folderLibrary) : this(initialPath, folderLibrary, null) { }

    /// <summary>
    /// Builds the controls in a fixed order: the pages must exist before SwitchPage runs, and
    /// InitializeManagement comes last because it places controls in the rail through
    /// navigation[0].Parent and fills folderList.
    /// </summary>
    internal MainForm(string initialPath, FolderLibrary folderLibrary, AppIdlePolicy activityPolicy) {
        library = folderLibrary; idlePolicy = activityPolicy ?? new AppIdlePolicy();
        SuspendLayout(); AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi; Text = "Folder Locker & Hider 1.4.3"; Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(245, 247, 249); ForeColor = Ink;
        StartPosition = FormStartPosition.CenterScreen; MinimumSize = new Size(1020, 800);
        Size = new Size(1100, 900); Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // The rail is docked left first, and the fill shell is brought to the front later so it
        // takes only the width the rail leaves.
        var rail = new Panel { Dock = DockStyle.Left, Width = 226, BackColor = Color.FromArgb(19, 34, 49) }; Controls.Add(rail);
        rail.Controls.Add(new ShieldMark { Location = new Point(27, 30), Size = new Size(42, 47) });
        var railTitle = LabelAt("FOLDER LOCKER", 27, 94, 180, 26, 13, Color.White, true); railTitle.AutoSize = true; rail.Controls.Add(railTitle);
        rail.Controls.Add(LabelAt("& HIDER", 27, 122, 170, 24, 11, Color.FromArgb(123, 202, 188), true));
        rail.Controls.Add(LabelAt("PRIVATE BY DESIGN", 27, 163, 180, 22, 8, Color.FromArgb(142, 163, 181), false));
        var labels = new[] { "01    My folders", "02    Add folder", "03    Unlock / import", "04    Verify a vault", "       Security & help" };
        for (int i = 0; i < labels.Length; i++) {
            // index copies i so each Click handler keeps its own page number; otherwise every
            // handler would share the loop variable. Buttons are spaced 52 pixels apart, so the
            // fifth one (i = 4) sits at 215 + 208 = 423.
            int index = i; var button = new Button { Text = labels[i], Left = 15, Top = 215 + i * 52, Width = 196, Height = 44, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(13, 0, 0, 0), ForeColor = Color.FromArgb(186, 202, 215), BackColor = rail.BackColor, Cursor = Cursors.Hand, TabStop = true, UseMnemonic = false };
            button.FlatAppearance.BorderSize = 0; button.Click += delegate { SwitchPage(index); }; navigation.Add(button); rail.Controls.Add(button);
        }
        var promise = new LinkLabel { Text = "LOCAL STORAGE ONLY\nPasswords stay in memory.\nYour folder list stays saved.\n\nDeveloped by melsatra.com", Dock = DockStyle.Bottom, Height = 126, Padding = new Padding(27, 0, 19, 34), UseMnemonic = false, ForeColor = Color.FromArgb(142,163,181), Font=new Font("Segoe UI",8.5F), LinkColor = Color.FromArgb(123, 202, 188), ActiveLinkColor = Color.FromArgb(138, 231, 205), VisitedLinkColor = Color.FromArgb(123, 202, 188), LinkBehavior = LinkBehavior.AlwaysUnderline, AccessibleDescription = "Open melsatra.com in your default web browser." };
        // Only the last occurrence of the site name becomes clickable, and that link's LinkData
        // holds the address that the handler below hands to the shell.
        promise.Links.Clear(); promise.Links.Add(promise.Text.LastIndexOf("melsatra.com", StringComparison.Ordinal), "melsatra.com".Length, "https://melsatra.com/");
        promise.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs e) {
            // UseShellExecute lets Windows open the address with the default browser; a failure
            // becomes a warning and does not throw.
            try { Process.Start(new ProcessStartInfo((string)e.Link.LinkData) { UseShellExecute = true }); }
            catch (Exception error) { Warn("Windows could not open the website.\n\n" + error.Message); }
        };
        rail.Controls.Add(promise);

        var shell = new Panel { Dock = DockStyle.Fill, Padding = new Padding(36, 25, 36, 18) }; Controls.Add(shell); shell.BringToFront();
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 118 };
        status.Text = "Ready. Choose a folder to get started."; status.ForeColor = Muted; status.SetBounds(0, 10, 600, 40);
        status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        footer.Controls.Add(status);
        progress.SetBounds(0, 60, 600, 8); progress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        footer.Controls.Add(progress);
        // Cancel only signals the token; the running operation decides when to stop and throws
        // OperationCanceledException, which RunOperation handles.
        cancel.Text = "Cancel"; cancel.SetBounds(0, 78, 94, 34); cancel.FlatStyle = FlatStyle.Flat; cancel.FlatAppearance.BorderColor=Color.FromArgb(205,216,223); cancel.Enabled = false; cancel.Click += delegate { if (cancellation != null) { cancellation.Cancel(); status.Text = "Cancelling safely…"; } };
        footer.Controls.Add(cancel);
        var openResult = new Button { Text = "Open result location", Left=108, Top=78, Width=180, Height=34, FlatStyle=FlatStyle.Flat }; openResult.FlatAppearance.BorderColor=Color.FromArgb(205,216,223); openResult.Click += delegate { if (!string.IsNullOrEmpty(lastOutput)) ShowInExplorer(lastOutput); }; footer.Controls.Add(openResult);
        shell.Controls.Add(footer);
        // The status label and progress bar are anchored, but their widths are also set on every
        // footer layout so they always match the footer's client width.
        footer.Layout += delegate { status.Width = footer.ClientSize.Width; progress.Width = footer.ClientSize.Width; };

        // content is added after the footer and brought to the front so that it fills the space
        // above the bottom-docked footer.
        content.Dock = DockStyle.Fill; shell.Controls.Add(content); content.BringToFront();
        pages.Add(BuildLibraryPage()); pages.Add(BuildLockPage()); pages.Add(BuildUnlockPage()); pages.Add(BuildVerifyPage()); pages.Add(BuildHelpPage());
        foreach (Panel page in pages) { page.Dock = DockStyle.Fill; page.Visible = false; content.Controls.Add(page); }
        // With an empty library the app opens on the Add folder page (index 1); otherwise it opens
        // on My folders (index 0).
        SwitchPage(library.Folders.Count == 0 ? 1 : 0);
        // A starting path that is a directory fills the lock page; an existing file is treated as
        // a vault for the unlock page, with its destination suggested. Any other path is ignored.
        if (!string.IsNullOrEmpty(initialPath)) {
            if (Directory.Exists(initialPath)) { SetSource(initialPath); SwitchPage(1); }
            else if (File.Exists(initialPath)) { unlockVault.Text = Path.GetFullPath(initialPath); SuggestDestination(); SwitchPage(2); }
        }
        InitializeManagement();
        ResumeLayout(true);
    }

    /// <summary>
    /// Stacks eyebrow, title, subtitle and body in four auto-sized rows inside a scrolling panel;
    /// callers place their controls in body by absolute coordinates, and its 680-pixel minimum
    /// width keeps those fixed 680-wide rows from being clipped.
    /// </summary>
    private Panel NewPage(string eyebrow, string title, string subtitle, out Panel body) {
        var outer = new Panel { AutoScroll = true };
        var page = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty, Padding = Padding.Empty };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (int i = 0; i < 4; i++) page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var titleLabel = LabelAt(title, 0, 0, 680, 46, 25, Ink, true);
        var descriptionLabel = LabelAt(subtitle, 0, 0, 680, 49, 10, Muted, false);
        var eyebrowLabel = LabelAt(eyebrow, 0, 0, 680, 23, 9, Accent, true);
        foreach (var label in new[] { eyebrowLabel, titleLabel, descriptionLabel }) {
            label.AutoSize = true; label.Dock = DockStyle.Fill; label.Margin = Padding.Empty;
        }
        titleLabel.Margin = new Padding(0, 12, 0, 4);
        descriptionLabel.Margin = new Padding(0, 0, 0, 30);
        // The body grows and shrinks with its absolutely placed children, so the outer AutoScroll
        // panel shows a scrollbar only when the page is taller than the window.
        body = new Panel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(0, 0, 0, 16), MinimumSize = new Size(680, 1) };
        page.Controls.Add(eyebrowLabel, 0, 0); page.Controls.Add(titleLabel, 0, 1); page.Controls.Add(descriptionLabel, 0, 2); page.Controls.Add(body, 0, 3);
        outer.Controls.Add(page); return outer;
    }

    /// <summary>
    /// Lays out the add-and-lock form; AddField puts each label at y, the text box at y + 32 and
    /// its button at y + 29, so the fields at 3 and 87 leave room for the password row at 172.
    /// </summary>
    private Panel BuildLockPage() {
        Panel body; var page = NewPage("ADD • ENCRYPT • MANAGE", "Protection that stays on.", "Add a folder from a USB drive, SSD or HDD. It stays managed until you remove it.", out body);
        AddField(body, "Folder to protect", 3, out source, "Choose folder", delegate {
            using (var dialog = new FolderBrowserDialog { Description = "Choose the folder to encrypt", ShowNewFolderButton = false })
                if (dialog.ShowDialog(this) == DialogResult.OK) SetSource(dialog.SelectedPath);
        });
        AddField(body, "Save encrypted vault as", 87, out lockVault, "Save as…", delegate {
            // Suggests the current vault file name, or a fixed default when the box is empty, and
            // relies on the dialog's own prompt before overwriting an existing file.
            using (var dialog = new SaveFileDialog { Filter = "Folder Locker vault (*.flhv)|*.flhv", DefaultExt = "flhv", AddExtension = true, FileName = string.IsNullOrWhiteSpace(lockVault.Text) ? "Private.flhv" : Path.GetFileName(lockVault.Text), OverwritePrompt = true })
                if (dialog.ShowDialog(this) == DialogResult.OK) lockVault.Text = dialog.FileName;
        });
        body.Controls.Add(LabelAt("Vault password", 0, 172, 320, 24, 10, Ink, true));
        lockPassword = Input(0, 202, 320, true); body.Controls.Add(lockPassword);
        body.Controls.Add(LabelAt("Confirm password", 338, 172, 320, 24, 10, Ink, true));
        confirmPassword = Input(338, 202, 320, true); body.Controls.Add(confirmPassword);
        // One checkbox controls both password boxes, so they are always shown or hidden together.
        var show = Check("Show passwords", 0, 246, 170, false); show.CheckedChanged += delegate { lockPassword.UseSystemPasswordChar = confirmPassword.UseSystemPasswordChar = !show.Checked; }; body.Controls.Add(show);
        body.Controls.Add(LabelAt("Use a long, unique passphrase (12+ characters). There is no password reset.", 0, 279, 680, 27, 9, Muted, false));
        body.Controls.Add(LabelAt("ALWAYS MANAGED", 0, 329, 650, 25, 10, Accent, true));
        body.Controls.Add(LabelAt("Temporary unlocks lock on idle and exit. Choose Stay unlocked in My folders\nto keep files readable while retaining their entry, then lock again whenever needed.", 0, 364, 680, 54, 10, Muted, false));
        lockAction = Primary("Add, lock & hide folder  →", 0, 451, 315);
        lockAction.Click += async delegate { await LockFolder(); };
        body.Controls.Add(lockAction);
        body.Controls.Add(LabelAt("AES-256  /  HMAC-SHA256  /  PBKDF2-SHA256", 0, 518, 680, 23, 8.5F, Muted, false));
        return page;
    }

    private Panel BuildUnlockPage() {
        Panel body; var page = NewPage("TEMPORARY UNLOCK", "Open it. Stay protected.", "Unlock a managed folder, or import a vault from another drive or an older version.", out body);
        AddField(body, "Encrypted vault", 3, out unlockVault, "Browse…", delegate { BrowseVault(unlockVault); SuggestDestination(); });
        var hidden = Secondary("Find hidden vault…", 0, 80, 180); hidden.Click += delegate { FindHidden(unlockVault); SuggestDestination(); }; body.Controls.Add(hidden);
        // Whatever parent is chosen, a subfolder named by RestoreName is appended; for the vault
        // D:\Work.flhv and parent E:\ the destination becomes E:\Work restored.
        AddField(body, "Temporary folder (existing records keep their saved location)", 138, out destination, "Choose parent", delegate {
            using (var dialog = new FolderBrowserDialog { Description = "Choose the parent location; a NEW subfolder will be created" })
                if (dialog.ShowDialog(this) == DialogResult.OK) destination.Text = Path.Combine(dialog.SelectedPath, RestoreName(unlockVault.Text));
        });
        body.Controls.Add(LabelAt("Vault password", 0, 236, 600, 24, 10, Ink, true));
        unlockPassword = Input(0, 267, 658, true); body.Controls.Add(unlockPassword);
        var show = Check("Show password", 0, 315, 190, false); show.CheckedChanged += delegate { unlockPassword.UseSystemPasswordChar = !show.Checked; }; body.Controls.Add(show);
        body.Controls.Add(LabelAt("Temporary unlocks lock on 10-minute app idle or exit. For a readable folder that\nstays in your list, choose Stay unlocked in My folders. Remove from app forgets it.", 0, 363, 680, 64, 10, Muted, false));
        var button = Primary("Unlock temporarily  →", 0, 452, 290); button.Click += async delegate { await UnlockFolder(); }; body.Controls.Add(button);
        return page;
    }

    private Panel BuildVerifyPage() {
        Panel body; var page = NewPage("INTEGRITY CHECK", "Know your vault is intact.", "Check the password and detect vault damage or tampering without restoring files.", out body);
        AddField(body, "Encrypted vault", 3, out verifyVault, "Browse…", delegate { BrowseVault(verifyVault); });
        var hidden = Secondary("Find hidden vault…", 0, 80, 180); hidden.Click += delegate { FindHidden(verifyVault); }; body.Controls.Add(hidden);
        var reveal = Secondary("Unhide vault", 195, 80, 150); reveal.Click += delegate { Reveal(verifyVault.Text.Trim()); }; body.Controls.Add(reveal);
        body.Controls.Add(LabelAt("Vault password", 0, 155, 600, 24, 10, Ink, true));
        verifyPassword = Input(0, 187, 658, true); body.Controls.Add(verifyPassword);
        var show = Check("Show password", 0, 236, 190, false); show.CheckedChanged += delegate { verifyPassword.UseSystemPasswordChar = !show.Checked; }; body.Controls.Add(show);
        body.Controls.Add(LabelAt("Verification checks the authentication tag over the entire encrypted vault.\nKeep a second copy of important vaults on another drive.", 0, 295, 680, 55, 10, Muted, false));
        var button = Primary("Verify encrypted vault  →", 0, 390, 290); button.Click += async delegate { await VerifyVault(); }; body.Controls.Add(button);
        return page;
    }
    private Panel BuildHelpPage() {
        Panel body; var page = NewPage("UNDERSTAND YOUR PROTECTION", "Strong encryption. Clear limits.", "Your files are protected by encryption; the hidden attribute is a convenience.", out body);
        string[] headings = { "Managed until you remove it", "What automatic locking does", "Passwords & recovery", "Failure protection", "Original files & drives" };
        string[] text = { "The list survives app restarts. Stay unlocked keeps a folder readable on idle\nand exit, without removing it. Lock & hide now protects it again; no re-adding needed.",
            "Temporary unlocks relock on 10-minute app idle or normal exit. Stay unlocked\npauses those automatic locks. Lock all now explicitly includes every unlocked folder.",
            "Use a long random passphrase and save it in a trusted password manager.\nThere is no backdoor, password reset or recovery key. A lost password means lost access.",
            "Open documents or missing drives can prevent relocking. The app stays open\nand warns you. A forced stop or power loss needs recovery after reopening.",
            "Deletion is not secure erasure. SSDs, flash memory and backups may retain\nplaintext. Hiding is reversible; encryption protects names and contents." };
        for (int i = 0; i < headings.Length; i++) {
            body.Controls.Add(LabelAt(headings[i], 0, 4 + i * 99, 680, 26, 11, Ink, true));
            body.Controls.Add(LabelAt(text[i], 0, 36 + i * 99, 680, 53, 9.5F, Muted, false));
        }
        body.Controls.Add(LabelAt("No app can promise ‘impossible to bypass’. Malware can read unlocked files or\ncapture passwords.", 0, 515, 680, 52, 9, Accent, false));
        return page;
    }

    /// <summary>
    /// Checks in order that the folder exists, a vault path is given, the password has at least 12
    /// characters and the confirmation matches, then asks a Yes/No question whose default button is
    /// No before anything changes.
    /// </summary>
    private async System.Threading.Tasks.Task LockFolder() {
        if (busy) return;
        string original = source.Text.Trim(), path = lockVault.Text.Trim(), password = lockPassword.Text;
        if (!Directory.Exists(original)) { Warn("Choose an existing folder to protect."); return; }
        if (string.IsNullOrWhiteSpace(path)) { Warn("Choose where to save the encrypted vault."); return; }
        if (password.Length < 12) { Warn("Use a password with at least 12 characters. A long random passphrase is best."); return; }
        if (password != confirmPassword.Text) { Warn("The passwords do not match."); return; }
        if (MessageBox.Show(this, "The app will encrypt and verify this folder, remove its readable files, and hide the encrypted vault.\n\n" + original + "\n\nThe folder stays in My folders. Temporary unlocks relock on 10-minute app idle and before exit. Stay unlocked lets you pause automatic locking later without removing the entry.\n\nClose files using this folder and keep a backup. Deletion is not secure erasure; passwords cannot be reset.\n\nAdd, lock and hide this folder?", "Add managed folder", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        await RunOperation(async (token, report) => {
            // AddAndLock runs on a worker thread; the code after await runs back on the UI thread,
            // so the text boxes can be filled with the new vault path.
            ManagedFolder managed = await System.Threading.Tasks.Task.Run(() => library.AddAndLock(original, path, password, token, report));
            lastOutput = managed.VaultPath; unlockVault.Text = verifyVault.Text = managed.VaultPath; SuggestDestination(); status.Text = "Folder added, locked and hidden. Find it in My folders.";
        }, delegate { lockPassword.Clear(); confirmPassword.Clear(); });
    }

    /// <summary>
    /// Requires an existing vault file, a non-blank destination and a non-empty password; unlike
    /// locking, no minimum length applies because the password must match one set earlier.
    /// </summary>
    private async System.Threading.Tasks.Task UnlockFolder() {
        if (busy) return;
        string path = unlockVault.Text.Trim(), output = destination.Text.Trim(), password = unlockPassword.Text;
        if (!File.Exists(path)) { Warn("Choose an existing encrypted vault. Use ‘Find hidden vault’ if needed."); return; }
        if (string.IsNullOrWhiteSpace(output)) { Warn("Choose a new folder for the restored files."); return; }
        if (password.Length == 0) { Warn("Enter the vault password."); return; }
        await RunOperation(async (token, report) => {
            // A vault already in the library keeps its saved folder, so the destination box is
            // ignored; only an unknown vault is imported with that destination, creating its
            // record first.
            ManagedFolder record = library.FindVault(path);
            if (record == null) record = await System.Threading.Tasks.Task.Run(() => library.ImportVault(path, output, password, token, report));
            // Passes false for the last argument, where the Stay unlocked path passes true, and
            // then resets the idle clock so the relock countdown starts from this unlock.
            await System.Threading.Tasks.Task.Run(() => library.Unlock(record, password, token, report, false));
            lastOutput = record.FolderPath; idlePolicy.NotifyActivity(); status.Text = "Temporarily unlocked. Auto-lock: 10 minutes idle in this app, or before exit.";
        }, delegate { unlockPassword.Clear(); });
    }

    private async System.Threading.Tasks.Task VerifyVault() {
        if (busy) return;
        string path = verifyVault.Text.Trim(), password = verifyPassword.Text;
        if (!File.Exists(path)) { Warn("Choose an existing encrypted vault."); return; }
        if (password.Length == 0) { Warn("Enter the vault password."); return; }
        await RunOperation(async (token, report) => {
            // Verification touches only VaultEngine and does not change the library; the vault
            // path becomes lastOutput so its location can be revealed.
            await System.Threading.Tasks.Task.Run(() => VaultEngine.Verify(path, password, token, report));
            lastOutput = path; status.Text = "Verified. The password and authentication tag are valid.";
            MessageBox.Show(this, "The vault's authentication check passed.\n\nThe password is correct, and no encrypted data was changed.\nNo files were restored.", "Vault verified", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }, delegate { verifyPassword.Clear(); });
    }

    /// <summary>
    /// Shared wrapper for every vault action: disables the pages and rail, enables Cancel, runs the
    /// operation with a fresh token and a throttled progress reporter, and in all cases restores
    /// the UI, clears secrets, disposes the token source and reloads the folder list.
    /// </summary>
    private async System.Threading.Tasks.Task RunOperation(Func<CancellationToken, IProgress<VaultProgress>, System.Threading.Tasks.Task> operation, Action clearSecrets) {
        busy = true; cancellation = new CancellationTokenSource(); content.Enabled = false;
        foreach (Button navigationButton in navigation) navigationButton.Enabled = false; cancel.Enabled = true; progress.Value = 0; progress.Style = ProgressBarStyle.Marquee; status.Text = "Preparing…";
        // The Progress instance is created on the UI thread, so its callback runs there even when
        // reports come from a worker; the busy check drops reports that arrive after the operation
        // has finished.
        var report = new ThrottledProgress(new Progress<VaultProgress>(delegate(VaultProgress value) {
            if (!busy) return; status.Text = value.Message;
            // A report with no total size shows a moving marquee; otherwise its percent is clamped
            // to 0–100, so a value of 130 shows as 100.
            progress.Style = value.TotalBytes <= 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            progress.Value = Math.Max(0, Math.Min(100, value.Percent));
        }));
        try {
            await operation(cancellation.Token, report);
            progress.Style = ProgressBarStyle.Continuous; progress.Value = 100;
        } catch (OperationCanceledException) {
            // After a cancel or failure, idle relocking waits one minute: if Elapsed is 12
            // minutes, retryAfter becomes 13 minutes and the timer skips relocking until then.
            status.Text = "Cancelled. Check the selected location for any files retained for safety."; progress.Style = ProgressBarStyle.Continuous; progress.Value = 0; retryAfter = idlePolicy.Elapsed + TimeSpan.FromMinutes(1.0);
        } catch (Exception error) {
            status.Text = "Operation stopped: " + error.Message; retryAfter = idlePolicy.Elapsed + TimeSpan.FromMinutes(1.0); progress.Style = ProgressBarStyle.Continuous; progress.Value = 0;
            // Any other error is shown in a dialog and is not rethrown, so callers that await
            // RunOperation continue normally after a failure.
            MessageBox.Show(this, error.Message, "Operation could not finish", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        } finally {
            clearSecrets(); content.Enabled = true;
            foreach (Button navigationButton in navigation) navigationButton.Enabled = true; cancel.Enabled = false; busy = false;
            cancellation.Dispose(); cancellation = null; RefreshLibrary(); UpdateManagementBadge();
        }
    }

    /// <summary>
    /// Ignored while an operation runs, because the rail buttons are disabled then; the selected
    /// page gets highlight colors and all the others get the rail colors.
    /// </summary>
    private void SwitchPage(int index) {
        if (busy) return;
        for (int i = 0; i < pages.Count; i++) { pages[i].Visible = i == index; navigation[i].BackColor = i == index ? Color.FromArgb(36, 62, 76) : Color.FromArgb(19, 34, 49); navigation[i].ForeColor = i == index ? Color.FromArgb(138, 231, 205) : Color.FromArgb(186, 202, 215); }
    }

    /// <summary>
    /// Suggests a vault beside the folder: trailing separators are trimmed first, so D:\Photos\
    /// gives D:\Photos.flhv rather than a file inside the folder. A drive root has nothing beside
    /// it, so no vault is suggested for D:\.
    /// </summary>
    private void SetSource(string path) {
        source.Text = path; string folder = path.TrimEnd(Path.DirectorySeparatorChar); lockVault.Text = Path.GetDirectoryName(path) == null ? "" : folder + ".flhv";
    }

    /// <summary>
    /// For a vault in the library, shows that record's folder and makes the box read-only; for any
    /// other vault, suggests a sibling folder, so E:\Backup\Work.flhv gives E:\Backup\Work
    /// restored. Path errors are ignored and the previous text stays.
    /// </summary>
    private void SuggestDestination() {
        if (string.IsNullOrWhiteSpace(unlockVault.Text)) { destination.Clear(); destination.ReadOnly = false; return; }
        try { ManagedFolder record = library.FindVault(unlockVault.Text); destination.Text = record == null ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(unlockVault.Text)), RestoreName(unlockVault.Text)) : record.FolderPath; destination.ReadOnly = record != null; } catch {}
    }

    /// <summary>
    /// Builds the default restore folder name from the vault's file name without its extension,
    /// with a fixed fallback for a blank path.
    /// </summary>
    private static string RestoreName(string path) {
        return string.IsNullOrWhiteSpace(path) ? "Restored folder" : Path.GetFileNameWithoutExtension(path) + " restored";
    }

    private void BrowseVault(TextBox target) {
        using (var dialog = new OpenFileDialog { Filter = "Folder Locker vault (*.flhv)|*.flhv|All files (*.*)|*.*", CheckFileExists = true })
            if (dialog.ShowDialog(this) == DialogResult.OK) target.Text = dialog.FileName;
    }

    /// <summary>
    /// Directory.GetFiles also returns files marked hidden, so hidden vaults can be picked even
    /// though File Explorer may not show them; only the chosen folder itself is searched, not its
    /// subfolders.
    /// </summary>
    private void FindHidden(TextBox target) {
        using (var dialog = new FolderBrowserDialog { Description = "Choose the folder or drive containing your encrypted vault", ShowNewFolderButton = false }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try {
                string[] vaults = Directory.GetFiles(dialog.SelectedPath, "*.flhv", SearchOption.TopDirectoryOnly);
                if (vaults.Length == 0) { Warn("No .flhv vaults found directly in this location. Choose the folder that contains the vault."); return; }
                using (var picker = new Form { Text = "Choose a vault (including hidden files)", Size = new Size(720, 340), StartPosition = FormStartPosition.CenterParent, Font = Font, MinimizeBox = false, MaximizeBox = false })
                using (var list = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true })
                using (var use = new Button { Text = "Use selected vault", Dock = DockStyle.Bottom, Height = 44, DialogResult = DialogResult.OK }) {
                    // Sorts paths without regard to case and selects the first one, so pressing
                    // the button at once uses a real vault; double-clicking an entry also accepts
                    // it.
                    Array.Sort(vaults, StringComparer.OrdinalIgnoreCase); list.Items.AddRange(vaults); list.SelectedIndex = 0;
                    picker.Controls.Add(list); picker.Controls.Add(use); picker.AcceptButton = use; list.DoubleClick += delegate { picker.DialogResult = DialogResult.OK; picker.Close(); };
                    if (picker.ShowDialog(this) == DialogResult.OK && list.SelectedItem != null) target.Text = list.SelectedItem.ToString();
                }
            } catch (Exception error) { Warn(error.Message); }
        }
    }

    /// <summary>
    /// Removes only the Hidden attribute and leaves all other attributes and the vault contents as
    /// they are.
    /// </summary>
    private void Reveal(string path) {
        try {
            if (!File.Exists(path)) { Warn("Choose a vault first."); return; }
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.Hidden);
            status.Text = "Vault is visible in File Explorer. Encryption is unchanged.";
        } catch (Exception error) { Warn(error.Message); }
    }

    private void Warn(string message) { MessageBox.Show(this, message, "Folder Locker & Hider", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    /// <summary>
    /// A directory is opened directly; any other path is passed with /select so Explorer opens its
    /// parent and highlights it. Quotes keep paths with spaces intact.
    /// </summary>
    private static void ShowInExplorer(string path) { try { Process.Start("explorer.exe", Directory.Exists(path) ? "\"" + path + "\"" : "/select,\"" + path + "\""); } catch (Exception error) { MessageBox.Show(error.Message); } }

    private static Label LabelAt(string text, int x, int y, int width, int height, float size, Color color, bool bold) { return new Label { Text = text, Left = x, Top = y, Width = width, Height = height, ForeColor = color, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), UseMnemonic = false }; }
    /// <summary>
    /// Password boxes accept up to 1024 characters and path boxes up to 260.
    /// </summary>
    private static TextBox Input(int x, int y, int width, bool secret) { return new TextBox { Left = x, Top = y, Width = width, Height = 36, Font = new Font("Segoe UI", 12F), BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = secret, BackColor = Color.White, MaxLength = secret ? 1024 : 260 }; }
    private static CheckBox Check(string text, int x, int y, int width, bool check) { return new CheckBox { Text = text, Left = x, Top = y, Width = width, Height = 28, Checked = check, AutoSize = false, Cursor = Cursors.Hand }; }
    private static Button Primary(string text, int x, int y, int width) { var button = new Button { Text = text, Left = x, Top = y, Width = width, Height = 47, BackColor = Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11F, FontStyle.Bold), Cursor = Cursors.Hand, UseMnemonic = false }; button.FlatAppearance.BorderSize=0; return button; }
    private static Button Secondary(string text, int x, int y, int width) { var button = new Button { Text = text, Left = x, Top = y, Width = width, Height = 35, BackColor = Color.White, ForeColor = Accent, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, UseMnemonic = false }; button.FlatAppearance.BorderColor=Color.FromArgb(207,219,225); return button; }
    /// <summary>
    /// Adds a bold title, a 498-pixel text box and a side button, returning the text box through
    /// input so the caller can store it in a field.
    /// </summary>
    private static void AddField(Panel panel, string title, int y, out TextBox input, string buttonText, EventHandler action) { panel.Controls.Add(LabelAt(title, 0, y, 650, 24, 10, Ink, true)); input = Input(0, y + 32, 498, false); panel.Controls.Add(input); var button = Secondary(buttonText, 512, y + 29, 146); button.Click += action; panel.Controls.Add(button); }

    /// <summary>
    /// True during a user operation or an automatic relock pass, which RunOperation alone does not
    /// show because a relock also sets autoRelocking.
    /// </summary>
    internal bool OperationInProgress { get { return busy || autoRelocking; } }

    /// <summary>
    /// Builds the My folders page on the folderList field so RefreshLibrary can fill it later; the
    /// action buttons are stored in fields so UpdateFolderDetails can enable them to match the
    /// selection.
    /// </summary>
    private Panel BuildLibraryPage() {
        Panel body; var page = NewPage("YOUR FOLDERS, SAVED", "Your protected folders.", "Temporary unlocks auto-lock. Choose Stay unlocked to keep files readable without re-adding.", out body);
        folderList.SetBounds(0, 0, 680, 273); folderList.View = View.Details; folderList.FullRowSelect = true; folderList.MultiSelect = false; folderList.HideSelection = false;
        folderList.BackColor = Color.White; folderList.BorderStyle = BorderStyle.FixedSingle;
        folderList.Columns.Add("Folder", 166); folderList.Columns.Add("Protection", 184); folderList.Columns.Add("Folder location", 330);
        folderList.SelectedIndexChanged += delegate { UpdateFolderDetails(); }; body.Controls.Add(folderList);
        folderDetails.SetBounds(0, 293, 680, 93); folderDetails.Font = new Font("Segoe UI", 9F); folderDetails.ForeColor = Muted; folderDetails.UseMnemonic = false;
        body.Controls.Add(folderDetails);
        unlockSelected = Primary("Unlock temporarily", 0, 400, 207); unlockSelected.Click += async delegate { await UnlockSelected(); }; body.Controls.Add(unlockSelected);
        lockSelected = Secondary("Lock & hide now", 222, 400, 190); lockSelected.Height = 47; lockSelected.Click += async delegate { await LockSelected(); }; body.Controls.Add(lockSelected);
        removeSelected = Secondary("Remove from app…", 427, 400, 230); removeSelected.Height = 47; removeSelected.Click += async delegate { await RemoveSelected(); }; body.Controls.Add(removeSelected);
        var open = Secondary("Open unlocked folder", 0, 465, 207); open.Click += delegate { ManagedFolder folder = SelectedFolder(); if (folder != null && folder.IsOpen && Directory.Exists(folder.FolderPath)) ShowInExplorer(folder.FolderPath); else Warn("Select an unlocked folder first."); }; body.Controls.Add(open);
        stayUnlockedSelected = Secondary("Stay unlocked…", 222, 465, 245); stayUnlockedSelected.Click += async delegate { await StayUnlockedSelected(); }; body.Controls.Add(stayUnlockedSelected);
        var details = Secondary("Show details…", 482, 465, 175); details.Click += delegate {
            ManagedFolder folder = SelectedFolder(); if (folder == null) return;
            // Adds the partial-restore path, last error and recovery copies only when each exists,
            // and uses a warning icon while the folder is readable.
            MessageBox.Show(this, "Vault:\n" + folder.VaultPath + "\n\nFolder:\n" + folder.FolderPath + "\n\nMode:\n" + (folder.StayUnlocked ? "Stay unlocked — readable; idle and exit auto-lock paused." : "Temporary unlocks lock after 10 minutes of app inactivity and before exit.") + (folder.RestoreStagePath == null ? "" : "\n\nPartial restore to inspect:\n" + folder.RestoreStagePath) + (string.IsNullOrEmpty(folder.LastError) ? "" : "\n\nLast error:\n" + folder.LastError) + (folder.RecoveryPaths.Count == 0 ? "" : "\n\nEncrypted recovery copies:\n" + string.Join("\n", folder.RecoveryPaths)), folder.Name + " — protection details", MessageBoxButtons.OK, folder.IsOpen ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }; body.Controls.Add(details);
        body.Controls.Add(LabelAt("Stay unlocked keeps the folder in this list. Use Lock & hide now to protect it again.", 0, 522, 680, 30, 9, Accent, false));
        return page;
    }

    private ManagedFolder SelectedFolder() {
        // Each list row carries its ManagedFolder in Tag, so the selection maps straight back to
        // the record.
        return folderList.SelectedItems.Count == 0 ? null : folderList.SelectedItems[0].Tag as ManagedFolder;
    }

    /// <summary>
    /// Rebuilds every row from library.Folders and reselects the record with the same Id, because
    /// clearing the items discards the old selection; if that record is gone, the first row is
    /// selected.
    /// </summary>
    private void RefreshLibrary() {
        string selectedId = SelectedFolder() == null ? null : SelectedFolder().Id;
        folderList.BeginUpdate();
        try {
            folderList.Items.Clear();
            foreach (ManagedFolder folder in library.Folders) {
                // Status order: a folder that is not open is locked; an open stay-unlocked folder
                // that needs no automatic lock stays unlocked; an open folder with an in-memory
                // session is temporarily unlocked; any other open folder needs its password to
                // recover.
                string status = !folder.IsOpen ? "Locked & hidden" : folder.StayUnlocked && !folder.RequiresAutomaticLock ? "Stays unlocked" : library.HasSession(folder) ? "Temporarily unlocked" : "Recovery needs password";
                // Any recorded error on a readable folder replaces the status chosen above.
                if (folder.IsOpen && !string.IsNullOrEmpty(folder.LastError)) status = "Needs attention • readable";
                var item = new ListViewItem(new[] { folder.Name, status, folder.FolderPath }); item.Tag = folder;
                item.ForeColor = folder.IsOpen ? Color.FromArgb(158, 94, 20) : Accent; folderList.Items.Add(item);
                if (folder.Id == selectedId) item.Selected = true;
            }
            if (folderList.SelectedItems.Count == 0 && folderList.Items.Count > 0) folderList.Items[0].Selected = true;
        } finally { folderList.EndUpdate(); }
        UpdateFolderDetails();
    }

    /// <summary>
    /// Button rules: Unlock only for a locked folder, Lock only for an open one, Remove for any
    /// selection, and Stay unlocked only when the folder is not already staying unlocked and has no
    /// Checkpoint or RestoreStagePath. All are disabled while busy.
    /// </summary>
    private void UpdateFolderDetails() {
        ManagedFolder folder = SelectedFolder();
        folderDetails.Text = folder == null ? "No managed folders yet. Use Add folder to start protecting one.\nThe folder list is saved for this Windows user. Passwords are never saved to disk." : "Vault: " + folder.VaultPath + "\n" + (folder.IsOpen ? "Readable files: " + folder.FolderPath : "Temporarily unlocks to: " + folder.FolderPath) + (string.IsNullOrEmpty(folder.LastError) ? (folder.StayUnlocked ? "\nAuto-lock paused. Lock & hide now requires the password; no re-adding needed." : "\nTemporary unlocks lock on idle/exit. Stay unlocked pauses automatic locking.") : "\nAttention: " + folder.LastError);
        // The null checks let this run before BuildLibraryPage has created the buttons.
        if (unlockSelected != null) unlockSelected.Enabled = !busy && folder != null && !folder.IsOpen;
        if (lockSelected != null) lockSelected.Enabled = !busy && folder != null && folder.IsOpen;
        if (removeSelected != null) removeSelected.Enabled = !busy && folder != null;
        if (stayUnlockedSelected != null) { stayUnlockedSelected.Text = folder != null && folder.StayUnlocked ? "Staying unlocked" : "Stay unlocked…"; stayUnlockedSelected.Enabled = !busy && folder != null && !folder.StayUnlocked && folder.Checkpoint == null && folder.RestoreStagePath == null; }
    }

    /// <summary>
    /// Adds the badge and Lock all button to the rail, installs the activity filter that feeds the
    /// idle policy, and starts a one-second timer that handles both idle relocking and a pending
    /// exit.
    /// </summary>
    private void InitializeManagement() {
        var parent = navigation[0].Parent;
        managementBadge.SetBounds(27, 498, 182, 80); managementBadge.ForeColor = Color.FromArgb(138, 231, 205);
        managementBadge.Font = new Font("Segoe UI", 8.5F);
        managementBadge.UseMnemonic = false; parent.Controls.Add(managementBadge);
        // Lock all passes true for the last argument, so folders set to stay unlocked are relocked
        // too.
        lockAll = Secondary("Lock all now", 27, 585, 170); lockAll.Click += async delegate { await RelockManaged(false, true, true); }; parent.Controls.Add(lockAll);
        activityFilter = new ActivityFilter(idlePolicy); Application.AddMessageFilter(activityFilter);
        RefreshLibrary(); UpdateManagementBadge();
        managementTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        managementTimer.Tick += async delegate {
            // A tick does nothing while any operation is running; a pending close comes before
            // idle checks and relocks with exit when done.
            if (busy || autoRelocking) return;
            if (closeRequested) { await RelockManaged(true, true); return; }
            if (idlePolicy.Elapsed >= retryAfter && idlePolicy.ShouldRelock(false, library.HasAutomaticLockFolders)) {
                // When relocking is due while a credential prompt is open, this tick only cancels
                // the prompt; the next tick, after that prompt's operation has been abandoned,
                // starts the relock.
                if (activeCredential != null) { activeCredential.DialogResult = DialogResult.Cancel; activeCredential.Close(); return; }
                await RelockManaged(false, false);
            }
        };
        managementTimer.Start();
        FormClosing += HandleManagedClosing;
        // When the form closes, the timer is stopped and disposed and the message filter is
        // removed, so neither outlives the form.
        FormClosed += delegate { managementTimer.Stop(); managementTimer.Dispose(); Application.RemoveMessageFilter(activityFilter); };
        Shown += delegate {
            // A folder that needs an automatic lock but has no in-memory session means an earlier
            // run ended while it was readable, so the user is sent to My folders with a warning.
            if (!library.Folders.Any(delegate(ManagedFolder folder) { return folder.RequiresAutomaticLock && !library.HasSession(folder); })) return;
            SwitchPage(0);
            status.Text = "An earlier session was interrupted. Select each readable folder and use Lock & hide now to recover.";
            MessageBox.Show(this, "An earlier session did not finish relocking. Some files may still be readable.\n\nSelect each folder marked ‘Needs attention’ and choose ‘Lock & hide now’. Its password is needed because passwords are never saved to disk. Keep any recovery vaults and remaining files.", "Recovery needs attention", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
    }

    protected override void Dispose(bool disposing) {
        // Also stops the timer and removes the message filter for the case where the form is
        // disposed without the FormClosed handler running.
        if (disposing) { if (managementTimer != null) { managementTimer.Stop(); managementTimer.Dispose(); } if (activityFilter != null) Application.RemoveMessageFilter(activityFilter); }
        base.Dispose(disposing);
    }

    private void UpdateManagementBadge() {
        if (managementBadge == null) return;
        // Counts open folders kept readable on purpose; these are the only ones the idle and exit
        // relock passes.
        int staying = library.Folders.Count(delegate(ManagedFolder folder) { return folder.IsOpen && folder.StayUnlocked && !folder.RequiresAutomaticLock; });
        managementBadge.Text = staying == 0 ? "AUTO-LOCK DEFAULT\n10 min app idle • before exit\nStay unlocked pauses it" : "AUTO-LOCK DEFAULT\n" + staying + " folder(s) stay unlocked\nOthers lock on idle & exit";
        // Lock all is enabled only when some folder is open and nothing is running.
        if (lockAll != null) lockAll.Enabled = !busy && !autoRelocking && library.HasOpenFolders;
    }

    /// <summary>
    /// First close attempt: a running operation is cancelled (unless it is a relock) and the close
    /// is deferred; folders needing relock also defer it. The timer then relocks and calls Close
    /// again with allowProtectedClose set, which lets that second pass through.
    /// </summary>
    private void HandleManagedClosing(object sender, FormClosingEventArgs e) {
        if (allowProtectedClose) return;
        if (busy) { e.Cancel = true; closeRequested = true; if (!autoRelocking && cancellation != null) cancellation.Cancel(); status.Text = "Finishing safely, then locking and hiding folders before exit…"; return; }
        if (!AppIdlePolicy.RequiresRelockOnClose(false, library.HasAutomaticLockFolders)) return;
        e.Cancel = true; closeRequested = true; status.Text = "Locking and hiding managed folders before exit…";
    }

    /// <summary>
    /// Relocks open folders one by one: normally only those needing an automatic lock, or every
    /// open folder when includeStayUnlocked is true. It closes the form afterwards when an exit was
    /// requested and nothing is left open.
    /// </summary>
    private async System.Threading.Tasks.Task RelockManaged(bool exitWhenDone, bool showFailures, bool includeStayUnlocked = false) {
        if (busy || autoRelocking) return;
        closeRequested = closeRequested || exitWhenDone;
        // With nothing to relock, a pending close goes through at once.
        if (!(includeStayUnlocked ? library.HasOpenFolders : library.HasAutomaticLockFolders)) { if (closeRequested) { allowProtectedClose = true; Close(); } return; }
        autoRelocking = true; var failures = new List<string>();
        try {
            await RunOperation(async delegate(CancellationToken ignored, IProgress<VaultProgress> report) {
                // Cancel is disabled and each relock gets CancellationToken.None, so a relock,
                // once started, runs to completion.
                cancel.Enabled = false;
                // Folders with an in-memory session come first, so those that need no prompt are
                // locked before the user is asked for any password.
                foreach (ManagedFolder folder in library.Folders.Where(delegate(ManagedFolder x) { return x.IsOpen && (includeStayUnlocked || x.RequiresAutomaticLock); }).OrderByDescending(delegate(ManagedFolder x) { return library.HasSession(x); }).ToList()) {
                    string supplied = null;
                    if (!library.HasSession(folder)) {
                        // Without a session the password must be typed again; cancelling this
                        // prompt, including when the idle timer closes it, records a failure and
                        // moves on to the next folder.
                        using (CredentialDialog prompt = new CredentialDialog("Lock & hide folder", "Enter the password for “" + folder.Name + "” to save its latest changes and lock it again.", null, false)) {
                            activeCredential = prompt;
                            try { if (prompt.ShowDialog(this) == DialogResult.OK) supplied = prompt.Password; }
                            finally { activeCredential = null; }
                        }
                        if (supplied == null) { failures.Add(folder.Name + ": password is required to finish relocking."); continue; }
                    }
                    // One folder's error is added to failures and does not stop the remaining
                    // folders from being relocked.
                    try { try { await System.Threading.Tasks.Task.Run(delegate () { library.Relock(folder, supplied, CancellationToken.None, report); }); lastOutput = folder.VaultPath; } catch (Exception error) { failures.Add(folder.Name + ": " + error.Message); } }
                    finally { supplied = null; }
                }
            }, delegate { });
        } finally { autoRelocking = false; UpdateManagementBadge(); }
        // If any folder that should be locked is still open, or any step failed, exit is abandoned
        // and idle relocking waits a minute before trying again.
        if ((includeStayUnlocked ? library.HasOpenFolders : library.HasAutomaticLockFolders) || failures.Count > 0) {
            closeRequested = false; retryAfter = idlePolicy.Elapsed + TimeSpan.FromMinutes(1.0);
            status.Text = "Auto-lock incomplete. Plaintext may remain. The app stays open; close files or reconnect the drive, then retry.";
            // Lock all and exit always show the failure list; idle relocks show it only once until
            // a relock succeeds or a new unlock resets idleFailureShown.
            if (showFailures || !idleFailureShown) {
                idleFailureShown = true;
                MessageBox.Show(this, string.Join("\n\n", failures) + "\n\nThe app will stay open because some folders may still be readable. Close open documents or reconnect the drive, then use Lock all now. Keep saved vaults and any remaining files.", "Auto-lock needs attention", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return;
        }
        idleFailureShown = false;
        status.Text = library.HasOpenFolders ? "Temporary sessions locked. Stay unlocked folders remain readable by choice." : "All folders locked and hidden. Changes saved.";
        if (closeRequested) { allowProtectedClose = true; Close(); }
    }

    /// <summary>
    /// The prompt is created outside the using block so the clear action can refer to it; the block
    /// also encloses the awaited operation, so the dialog is disposed only after its password box
    /// has been cleared.
    /// </summary>
    private async System.Threading.Tasks.Task UnlockSelected() {
        if (busy) return; ManagedFolder folder = SelectedFolder(); if (folder == null || folder.IsOpen) return;
        CredentialDialog prompt = new CredentialDialog("Unlock temporarily", "This folder will lock and hide after 10 minutes of app inactivity and before the app closes.", null, false); Action clear = delegate () { prompt.ClearPassword(); };
        using (prompt) {
            activeCredential = prompt;
            try { if (prompt.ShowDialog(this) != DialogResult.OK) return; } finally { activeCredential = null; }
            string password = prompt.Password;
            await RunOperation(async (token, report) => { await System.Threading.Tasks.Task.Run(delegate () { library.Unlock(folder, password, token, report, false); }); lastOutput = folder.FolderPath; idlePolicy.NotifyActivity(); idleFailureShown = false; status.Text = "Temporarily unlocked. This folder locks on idle or exit."; }, clear);
        }
    }
    private async System.Threading.Tasks.Task LockSelected() {
        if (busy) return; ManagedFolder folder = SelectedFolder(); if (folder == null || !folder.IsOpen) return;
        string password = null;
        // A password is asked for only when the library holds no session for the folder; otherwise
        // null is passed to Relock.
        if (!library.HasSession(folder)) using (CredentialDialog prompt = new CredentialDialog("Lock & hide folder", "Enter this folder's password to save its latest changes and lock it again. It will stay in My folders.", null, false)) { activeCredential = prompt; try { if (prompt.ShowDialog(this) != DialogResult.OK) return; password = prompt.Password; } finally { activeCredential = null; } }
        await RunOperation(async (token, report) => { await System.Threading.Tasks.Task.Run(delegate () { library.Relock(folder, password, token, report); }); lastOutput = folder.VaultPath; status.Text = "Folder locked and hidden. Changes saved."; }, delegate () { password = null; });
    }

    /// <summary>
    /// An open folder is switched to stay unlocked after a Yes/No question, with no password
    /// needed; a locked folder must be unlocked first, so the password is asked for and Unlock gets
    /// true as its last argument.
    /// </summary>
    private async System.Threading.Tasks.Task StayUnlockedSelected() {
        if (busy) return; ManagedFolder folder = SelectedFolder();
        if (folder == null || folder.StayUnlocked) return;
        if (folder.IsOpen) {
            if (MessageBox.Show(this, "Keep “" + folder.Name + "” readable after inactivity and closing the app?\n\nIt will stay in My folders. Automatic locking is paused until you choose Lock & hide now. Anyone with access to the drive can read these files while unlocked. Relocking will require the password.", "Stay unlocked", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            await RunOperation(async delegate(CancellationToken ignored, IProgress<VaultProgress> report) { await System.Threading.Tasks.Task.Run(delegate () { library.KeepUnlocked(folder); }); lastOutput = folder.FolderPath; status.Text = "Stays unlocked, including after app exit. Use Lock & hide now when ready; no re-adding needed."; }, delegate { });
            return;
        }
        CredentialDialog prompt = new CredentialDialog("Stay unlocked", "This leaves the folder readable after inactivity and app exit, while keeping it in My folders. Choose Lock & hide now later to protect it again. Anyone with drive access can read it while unlocked.", null, false); Action clear = delegate () { prompt.ClearPassword(); };
        using (prompt) {
            activeCredential = prompt;
            try { if (prompt.ShowDialog(this) != DialogResult.OK) return; } finally { activeCredential = null; }
            string password = prompt.Password;
            await RunOperation(async delegate(CancellationToken token, IProgress<VaultProgress> report) { await System.Threading.Tasks.Task.Run(delegate () { library.Unlock(folder, password, token, report, true); }); lastOutput = folder.FolderPath; idlePolicy.NotifyActivity(); status.Text = "Stays unlocked after app exit. Lock & hide now protects it again without re-adding."; }, clear);
        }
    }

    private async System.Threading.Tasks.Task RemoveSelected() {
        if (busy) return; ManagedFolder folder = SelectedFolder(); if (folder == null) return;
        // A separate plaintext copy is needed when the folder is locked, a removal was
        // interrupted, a partial restore exists, or its folder is missing; otherwise the readable
        // folder already on disk is kept.
        bool createCopy = !folder.IsOpen || folder.Checkpoint != null || folder.RestoreStagePath != null || !Directory.Exists(folder.FolderPath);
        // If a copy is needed and the saved path is taken, a suffix is added, so D:\Photos becomes
        // D:\Photos permanently unlocked.
        string permanent = folder.FolderPath; if (createCopy && (Directory.Exists(permanent) || File.Exists(permanent))) permanent += " permanently unlocked";
        string promptText = "Removing “" + folder.Name + "” leaves it permanently readable and stops automatic locking. The encrypted vault is kept as a backup.";
        if (folder.Checkpoint != null) promptText += " An interrupted removal needs a new folder for the full saved copy. Any remaining files are kept separately; combine later changes yourself.";
        if (folder.RestoreStagePath != null) promptText += " A partial restore may remain at " + folder.RestoreStagePath + ". Review it separately; it is kept for recovery.";
        // The output box in the dialog can be edited only when a copy will be created; the
        // location typed there is passed to RemoveFromApp.
        CredentialDialog prompt = new CredentialDialog("Remove from app — permanent unlock", promptText, permanent, createCopy); Action clear = delegate () { prompt.ClearPassword(); };
        using (prompt) {
            activeCredential = prompt;
            try { if (prompt.ShowDialog(this) != DialogResult.OK) return; } finally { activeCredential = null; }
            string password = prompt.Password, location = prompt.OutputFolder;
            // After a successful removal, any form fields still pointing at this folder or vault
            // are cleared along with their passwords.
            await RunOperation(async delegate(CancellationToken token, IProgress<VaultProgress> report) { string saved = await System.Threading.Tasks.Task.Run(delegate () { return library.RemoveFromApp(folder, password, location, token, report); }); ClearRemovedFolderFields(folder); lastOutput = saved; status.Text = "Removed from app. This folder is permanently unlocked and will not auto-lock."; }, clear);
        }
    }

    /// <summary>
    /// Clears each page's inputs only when they refer to the removed record; the lock page is
    /// cleared when either its source or its vault path matches.
    /// </summary>
    private void ClearRemovedFolderFields(ManagedFolder folder) {
        if (SameFormPath(source.Text, folder.FolderPath) || SameFormPath(lockVault.Text, folder.VaultPath)) { source.Clear(); lockVault.Clear(); lockPassword.Clear(); confirmPassword.Clear(); }
        if (SameFormPath(unlockVault.Text, folder.VaultPath)) { unlockVault.Clear(); destination.Clear(); unlockPassword.Clear(); destination.ReadOnly = false; }
        if (SameFormPath(verifyVault.Text, folder.VaultPath)) { verifyVault.Clear(); verifyPassword.Clear(); }
    }

    /// <summary>
    /// Compares full paths without regard to case after trimming trailing separators, so d:\photos\
    /// equals D:\Photos; blank or malformed input counts as different and does not throw.
    /// </summary>
    private static bool SameFormPath(string input, string saved) {
        if (string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(saved)) return false;
        try { return string.Equals(Path.GetFullPath(input.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), Path.GetFullPath(saved).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); }
        catch (ArgumentException) { return false; } catch (NotSupportedException) { return false; } catch (PathTooLongException) { return false; }
    }

    /// <summary>
    /// Paints the rail logo in fixed coordinates within its 42×47 size: a filled polygon, then an
    /// arc and a rectangle in the rail color on top of it.
    /// </summary>
    private sealed class ShieldMark : Control { protected override void OnPaint(PaintEventArgs e) { e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; using (var path = new System.Drawing.Drawing2D.GraphicsPath()) { path.AddPolygon(new[] { new Point(20,2), new Point(38,9), new Point(36,28), new Point(30,37), new Point(20,44), new Point(10,37), new Point(4,28), new Point(2,9) }); using (var brush=new SolidBrush(Color.FromArgb(113,221,190))) e.Graphics.FillPath(brush,path); using (var pen=new Pen(Color.FromArgb(19,34,49),2.6F)) e.Graphics.DrawArc(pen,14,13,12,14,180,180); using (var brush=new SolidBrush(Color.FromArgb(19,34,49))) e.Graphics.FillRectangle(brush,12,21,17,13); } } }
    /// <summary>
    /// Forwards the first report at once, then at most one every 100 ms; reports at 0, 40 and 120
    /// ms send only the first and last. The lock serializes reports from worker threads.
    /// </summary>
    private sealed class ThrottledProgress : IProgress<VaultProgress> { private readonly IProgress<VaultProgress> target; private readonly Stopwatch elapsed = Stopwatch.StartNew(); private bool first = true; public ThrottledProgress(IProgress<VaultProgress> target) { this.target = target; } public void Report(VaultProgress value) { lock (elapsed) { if (!first && elapsed.ElapsedMilliseconds < 100) return; first = false; elapsed.Restart(); target.Report(value); } } }
    private sealed class ActivityFilter : IMessageFilter {
        private readonly AppIdlePolicy policy; public ActivityFilter(AppIdlePolicy policy) { this.policy = policy; }
        public bool PreFilterMessage(ref Message message) {
            // Any message whose ID falls in the listed ranges resets the idle clock; returning
            // false lets every message continue to the window unchanged.
            int m=message.Msg; if((m>=0x0100&&m<=0x0109)||(m>=0x0200&&m<=0x020E)||(m>=0x00A0&&m<=0x00AD)||m==0x0240) policy.NotifyActivity(); return false;
        }
    }
    /// <summary>
    /// Modal prompt for a password and, when a folder path is given, an output location; Password
    /// reads the live text box, so callers copy it before the dialog is cleared.
    /// </summary>
    private sealed class CredentialDialog : Form {
        private readonly TextBox password, output;
        public string Password { get { return password.Text; } }
        public string OutputFolder { get { return output == null ? null : output.Text.Trim(); } }
        public void ClearPassword() { password.Clear(); }
        public CredentialDialog(string title, string explanation, string folder, bool editableFolder) {
            Text=title;Font=new Font("Segoe UI",10F);BackColor=Color.FromArgb(245,247,249);
            StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MinimizeBox=MaximizeBox=false;ShowInTaskbar=false;
            // The dialog is taller when it has a folder field, and the buttons are placed from the
            // bottom edge so they sit below whichever set of fields is shown.
            ClientSize=new Size(650,folder==null?310:405);
            Controls.Add(LabelAt(explanation,25,22,600,110,10f,Ink,false));
            Controls.Add(LabelAt("Folder password",25,138,580,25,10f,Ink,true));
            password=Input(25,171,600,true);Controls.Add(password);
            var show=Check("Show password",25,215,240,false);show.CheckedChanged+=delegate{password.UseSystemPasswordChar=!show.Checked;};Controls.Add(show);
            if(folder!=null){
                Controls.Add(LabelAt("Permanently unlocked folder",25,253,590,25,10f,Ink,true));
                output=Input(25,286,600,false);output.Text=folder;output.ReadOnly=!editableFolder;Controls.Add(output);
            }
            var ok=Primary(folder==null?"Continue":"Remove & unlock permanently",25,ClientSize.Height-58,folder==null?180:335);ok.Height=36;ok.DialogResult=DialogResult.OK;Controls.Add(ok);AcceptButton=ok;
            var cancel=Secondary("Cancel",480,ClientSize.Height-58,145);cancel.DialogResult=DialogResult.Cancel;Controls.Add(cancel);CancelButton=cancel;
            // Pressing OK with an empty password, or a blank folder where one is shown, cancels
            // the close and explains why; Cancel always closes.
            FormClosing+=delegate(object sender,FormClosingEventArgs e){ if(DialogResult==DialogResult.OK&&(password.Text.Length==0||(output!=null&&string.IsNullOrWhiteSpace(output.Text)))){e.Cancel=true;MessageBox.Show(this,"Enter the password and a folder location where requested.");}};
        }
        /// <summary>
        /// Empties the password box when the dialog is disposed, whatever result it ended with.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) password.Clear(); base.Dispose(disposing); }
    }
}
}
