using System.Text.Json.Nodes;
using WinForms = System.Windows.Forms;

namespace Busted.Service;

// The window people see when they double-click Busted.
public sealed class MainForm : WinForms.Form
{
    // The Windows tray icon.
    private readonly WinForms.NotifyIcon _tray = new();
    /// <summary>
    /// 2 s is the base tick. Hidden polling and memory trimming are counted in multiples of it.
    /// </summary>
    private readonly WinForms.Timer _timer = new() { Interval = 2000 };
    private readonly WinForms.Label _title = Ui.Text("Busted", Ui.Title);
    private readonly WinForms.Label _detail = Ui.Text("");
    private readonly WinForms.Label _code = Ui.Text("", Ui.Code);
    private readonly WinForms.Label _error = Ui.Text("");
    private readonly WinForms.Label _nameLabel =
        Ui.Text("Name for this PC (your friends don't see it):");
    private readonly WinForms.TextBox _name = new()
    {
        Font = Ui.Body,
        Width = 280,
        MaxLength = 40,
        Margin = new WinForms.Padding(0, 0, 0, 12),
    };
    private readonly WinForms.Button _link = Ui.Action("Link this PC", primary: true);
    private readonly WinForms.Button _cancelLink = Ui.Action("Cancel");
    private readonly WinForms.Button _lock = Ui.Action("Turn off browser lock");
    private readonly WinForms.Button _remove = Ui.Action("Remove Busted from this PC");
    private readonly bool _startHidden;
    private readonly RegisteredWaitHandle _showWait;
    private readonly Agent _agent = new();
    private bool _busy;
    private bool _lockOn;
    private bool _refreshing; // an older reply must not repaint over a newer one
    private bool _quitting;
    private int _ticks;

    public MainForm(bool startHidden, EventWaitHandle show)
    {
        _startHidden = startHidden;
        Text = "Busted";
        Icon = Ui.AppIcon();
        FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = WinForms.FormStartPosition.CenterScreen;

        // The window sizes to fit its contents. AutoSize tracks every label
        // change, so nothing is clipped.
        AutoSize = true;
        AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink;
        MinimumSize = new System.Drawing.Size(500, 0);

        // The PC name defaults to the machine name. It is trimmed when sent and capped at 40
        // characters by the box.
        _name.Text = Environment.MachineName;
        _error.ForeColor = System.Drawing.Color.Firebrick;
        _code.Margin = new WinForms.Padding(0, 0, 0, 16);

        var panel = Ui.Column();
        panel.Controls.AddRange(new WinForms.Control[] { _title, _detail, _code, _nameLabel, _name, _error });
        var buttons = Ui.Row();
        buttons.Controls.AddRange(new WinForms.Control[] { _link, _cancelLink, _lock, _remove });
        panel.Controls.Add(buttons);
        Controls.Add(panel);

        _tray.Icon = Icon;
        _tray.Text = "Busted";
        _tray.Visible = true;
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left) ShowWindow();
        };
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Open Busted", null, (_, _) => ShowWindow());
        _tray.ContextMenuStrip = menu;

        // Linking waits up to 30 s for the service, longer than the 5 s default for other
        // commands.
        _link.Click += async (_, _) => await Send(new JsonObject
        {
            ["cmd"] = "link",
            ["name"] = _name.Text.Trim(),
        }, timeoutMs: 30_000);

        _cancelLink.Click += async (_, _) => await Send(new JsonObject { ["cmd"] = "cancel" });

        _lock.Click += async (_, _) => await ToggleLock();

        _remove.Click += (_, _) =>
        {
            if (!Ui.RemoveQuestion(this)) return;
            // Release the tray icon and close.
            _quitting = true;
            WinForms.Application.Exit();
        };

        // Every 2 s while the window is up (so "waiting for your iPhone" clears
        // as soon as the phone finishes); a couple of times a minute while
        // hidden. Memory is trimmed from time to time while hidden.
        _timer.Tick += async (_, _) =>
        {
            _ticks++;
            // The timer ticks every 2 s. While hidden, refresh only every 15th tick, so once every
            // 30 s.
            if (Visible || _ticks % 15 == 0) await Refresh();
            // Trim every 300 ticks (10 minutes) while hidden. The offset of 5 is never a multiple
            // of 15, so a trim never lands on the same tick as a hidden refresh.
            if (!Visible && _ticks % 300 == 5) Installer.TrimMemory();
        };
        _timer.Start();

        // A second double-click reopens this instead of failing.
        _showWait = ThreadPool.RegisterWaitForSingleObject(show, (_, _) =>
        {
            // This runs on a thread-pool thread, so the call is moved onto the UI thread.
            // BeginInvoke throws InvalidOperationException when the handle doesn't exist yet or is
            // already gone; the signal is then ignored.
            try { BeginInvoke(new Action(ShowWindow)); }
            catch (InvalidOperationException) { }
        }, null, -1, false);

        Shown += async (_, _) => await Refresh();
        Show(null, "Busted", "Checking…");
    }

    protected override void SetVisibleCore(bool value)
    {
        // On autostart the window stays hidden, on the tray. The handle must
        // still be created, or IsDisposed stays true and nothing ever works.
        if (_startHidden && !IsHandleCreated)
        {
            CreateHandle();
            // Only the first show is forced hidden. After the handle exists, later Show calls pass
            // through unchanged.
            value = false;
            _ = Refresh(); // fills the window in ready for when it's shown
        }
        base.SetVisibleCore(value);
    }

    protected override void OnFormClosing(WinForms.FormClosingEventArgs e)
    {
        // Closing the window is not quitting Busted: it stays on the tray. Only
        // Remove actually exits.
        if (e.CloseReason == WinForms.CloseReason.UserClosing && !_quitting)
        {
            // Only the user's own close is turned into hiding. Shutdown and Application.Exit still
            // close the form.
            e.Cancel = true;
            Hide();
            return;
        }
        _tray.Visible = false;
        // Stop listening for a second launch so the callback can't reach a form that is closing.
        _showWait.Unregister(null);
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _tray.Dispose(); _timer.Dispose(); }
        base.Dispose(disposing);
    }

    private void ShowWindow()
    {
        Show();
        WindowState = WinForms.FormWindowState.Normal;
        Activate();
        _ = Refresh();
    }

    private async Task ToggleLock()
    {
        // Only turning the lock off asks first, and Cancel is the default button. Turning it on is
        // sent directly.
        if (_lockOn && WinForms.MessageBox.Show(this,
                "Turn off the browser lock?\n\nYour friends will be told.",
                "Busted", WinForms.MessageBoxButtons.OKCancel,
                WinForms.MessageBoxIcon.Warning, WinForms.MessageBoxDefaultButton.Button2)
            != WinForms.DialogResult.OK) return;
        await Send(new JsonObject { ["cmd"] = "browserlock", ["on"] = !_lockOn });
    }

    private async Task Send(JsonObject request, int timeoutMs = 5_000)
    {
        // Only one command at a time. A click while one is in flight is ignored rather than
        // queued, and every button stays disabled until the reply has been painted.
        if (_busy) return;
        _busy = true;
        foreach (var button in new[] { _link, _cancelLink, _lock, _remove })
            button.Enabled = false;
        try
        {
            // The pipe call blocks, so it runs on the thread pool to keep the window responsive.
            await Refresh(await Task.Run(() => SafeSend(request, timeoutMs)));
        }
        finally
        {
            _busy = false;
            foreach (var button in new[] { _link, _cancelLink, _lock, _remove })
                button.Enabled = true;
        }
    }

    /// <summary>
    /// Transport and parse failures become null. Refresh shows a null answer as "isn't running".
    /// </summary>
    private static JsonObject? SafeSend(JsonObject request, int timeoutMs)
    {
        try { return ControlServer.Send(request, timeoutMs); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private async Task Refresh(JsonObject? reply = null)
    {
        // The error comes only from a command's reply whose "ok" is not true. Timer and status
        // refreshes pass no reply, so they clear any earlier error.
        var failed = reply != null && reply["ok"]?.GetValue<bool>() != true ? reply["error"]?.GetValue<string>() : null;
        // A command's reply waits for a refresh in flight, so its error is painted after that
        // older answer and not dropped.
        while (reply != null && _refreshing) await Task.Delay(50);
        if (_refreshing) return; // a newer answer is already on its way
        _refreshing = true;
        JsonObject? answer;
        try
        {
            // Status first, then the family's answer, sent in a second envelope:
            // checking in never waits on the family, and can't make the status
            // answer go stale.
            answer = await Task.Run(() => SafeSend(new JsonObject { ["cmd"] = "status" }, 3_000));
            // The form may have closed during the status wait; if so, skip the check-in and the
            // repaint.
            if (IsDisposed || _quitting) return;
            await _agent.Seen(answer, req => SafeSend(req, 5_000));
        }
        finally
        {
            _refreshing = false;
        }
        if (IsDisposed) return;
        var status = answer?["status"];

        if (answer == null || status == null)
        {
            Show(failed, "Busted isn't running on this PC", "Restart the PC. If this stays, install Busted again.");
            _tray.Text = "Busted isn't running";
            return;
        }

        // A missing "owner" counts as not the owner, which hides the lock button.
        var owner = (bool?)answer["owner"] ?? false;
        var who = (string?)status["ownerName"] is { Length: > 0 } name ? name : "someone";

        if (status["linked"]?.GetValue<bool>() == true)
        {
            // The lock counts as on unless the status explicitly says browserLockOff is true.
            _lockOn = (bool?)status["browserLockOff"] != true;
            _lock.Text = _lockOn ? "Turn off browser lock" : "Turn on browser lock";

            var on = (bool?)status["protecting"] == true;
            var lines = new List<string>();
            if (owner)
            {
                lines.Add($"This PC is linked to your Busted account ({who}).");
                lines.Add("Porn blocker: " + ((bool?)status["shieldOn"] == true ? "on" : "off")
                    + " (you change it on your iPhone)");
                lines.Add("Browser lock: " + ((bool?)status["browserLock"] == true ? "on" : "off"));
            }
            else
            {
                lines.Add($"This PC has Busted, linked to {who}'s account.");
                lines.Add($"Websites only count while {who} is the one using this PC. "
                    + "Nothing you open is recorded or sent.");
            }
            if ((bool?)status["lastCheckinFailed"] == true)
                lines.Add("Busted can't reach its server right now. It keeps trying.");

            Show(failed, on ? "Busted is on" : "Busted isn't working right now",
                string.Join("\n\n", lines), lockButton: owner, remove: true);
            _tray.Text = on ? $"Busted is on ({who})" : "Busted isn't working right now";
            return;
        }

        var linking = status["linking"];
        // An expired code falls through to the link screen below, where it shows as "The code ran
        // out".
        if (linking != null && (bool?)linking["expired"] != true)
        {
            Show(failed, "Enter this code on your iPhone",
                "Open Busted on your iPhone, then Me › Computers › Link a computer, and enter:",
                code: (string?)linking["code"], cancel: true);
            _tray.Text = "Busted: waiting for your iPhone";
            return;
        }

        // A linkError from the service takes precedence over the expired-code message.
        var cantLink = (string?)status["linkError"]
            ?? (linking != null ? "The code ran out. Try again for a new one." : null);
        var removedByAccount = (bool?)status["unlinkedByServer"] == true
            ? "This PC was removed from the Busted account it was linked to.\n\n" : "";
        // An error from the command just sent outranks the status's own link error.
        Show(failed ?? cantLink, "Link this PC to Busted", removedByAccount
            + "Busted is installed. Link it to your Busted account to switch it on. You'll get a code to enter on your iPhone.",
            link: true, cancel: false, remove: true);
        _tray.Text = "Busted isn't linked yet";
    }

    // The whole picture the window has right now. One call so nothing drifts:
    // every state shows its own things, and only the things that belong.
    private void Show(string? error, string title, string detail,
        string? code = null, bool link = false, bool cancel = false, bool lockButton = false,
        bool remove = false)
    {
        // Suspend layout so AutoSize recalculates once for the whole state change, not once per
        // control.
        SuspendLayout();
        _title.Text = title;
        _detail.Text = detail;
        _code.Text = code ?? "";
        _code.Visible = code != null;
        _error.Text = error ?? "";
        _error.Visible = !string.IsNullOrEmpty(error);
        _nameLabel.Visible = link;
        _name.Visible = link;
        _link.Visible = link;
        _cancelLink.Visible = cancel;
        _lock.Visible = lockButton;
        _remove.Visible = remove;
        ResumeLayout(true);
    }
}
