using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using WinForms = System.Windows.Forms;

namespace Busted.Service;

/// <summary>The window's building blocks. Fonts come from the system's own families: one that isn't
/// installed throws under Wine's GDI+.</summary>
public static class Ui
{
    private const int Width = 460;

    public static readonly Font Body = new(SystemFonts.MessageBoxFont?.FontFamily ?? SystemFonts.DefaultFont.FontFamily, 10);
    public static readonly Font Title = new(Body.FontFamily, 16, FontStyle.Bold);
    public static readonly Font Code = new(Body.FontFamily, 28, FontStyle.Bold);

    /// <summary>A label that wraps to the window's width.</summary>
    public static WinForms.Label Text(string text, Font? font = null) => new()
    {
        Text = text,
        Font = font ?? Body,
        AutoSize = true,
        MaximumSize = new Size(Width, 0),
        Margin = new WinForms.Padding(0, 0, 0, 10),
    };

    public static WinForms.Button Action(string text, bool primary = false) => new()
    {
        Text = text,
        Font = primary ? new Font(Body, FontStyle.Bold) : Body,
        AutoSize = true,
        Padding = new WinForms.Padding(8, 4, 8, 4),
        Margin = new WinForms.Padding(0, 0, 8, 0),
    };

    /// <summary>The window's column: everything stacked, top to bottom.</summary>
    public static WinForms.FlowLayoutPanel Column() => new()
    {
        FlowDirection = WinForms.FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink,
        Padding = new WinForms.Padding(20),
    };

    /// <summary>The buttons, side by side.</summary>
    public static WinForms.FlowLayoutPanel Row() => new()
    {
        FlowDirection = WinForms.FlowDirection.LeftToRight,
        AutoSize = true,
        AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink,
        Margin = new WinForms.Padding(0, 8, 0, 0),
    };

    /// <summary>The program's own icon; a blank one when the executable has none.</summary>
    public static Icon AppIcon() =>
        (Environment.ProcessPath is { } path ? Icon.ExtractAssociatedIcon(path) : null) ?? SystemIcons.Application;

    /// <summary>Asks whether to remove Busted from this PC; on yes starts this program's uninstall as
    /// administrator. True once that started.</summary>
    public static bool RemoveQuestion(WinForms.IWin32Window owner)
    {
        if (WinForms.MessageBox.Show(owner,
                "Remove Busted from this PC?\n\nIt is unlinked from your account, and your friends will be told.",
                "Busted", WinForms.MessageBoxButtons.YesNo, WinForms.MessageBoxIcon.Warning,
                WinForms.MessageBoxDefaultButton.Button2) != WinForms.DialogResult.Yes)
            return false;
        try
        {
            using var started = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "uninstall")
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            return started is not null;
        }
        // Declined at the administrator prompt.
        catch (Win32Exception) { return false; }
    }
}
