using System;
using Avalonia.Controls;

namespace GarroRo.Views;

/// <summary>
/// The shell window: start-up, sign-in and main modes of ShellViewModel, which App sets as its
/// DataContext.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Set by the tray: while true, closing the window only hides it.
    /// </summary>
    public bool HideToTray { get; set; }

    public bool IsClosed { get; private set; }

    /// <summary>
    /// Shows the window again from the tray; throws InvalidOperationException once the window is
    /// closed.
    /// </summary>
    public void RestoreFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (HideToTray)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        IsClosed = true;
        base.OnClosed(e);
    }
}
