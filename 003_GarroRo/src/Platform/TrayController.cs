/*
 * Builds the system tray icon and menu for the main window and keeps them in step with the shell
 * and dashboard view models. The constructor renders a brand icon and wires the open, connect,
 * auto and exit items. It then switches the window to hide-to-tray, subscribes to both view
 * models' PropertyChanged events and syncs once. After that, every property change refreshes the
 * tooltip, the connect label and the enabled and checked states. Dispose unsubscribes and hides
 * the icon. Exit turns hide-to-tray off before shutdown, so closing the window really closes it.
 */
namespace GarroRo.Platform;

using System;
using System.ComponentModel;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GarroRo.Core.ViewModels;
using GarroRo.Views;

internal sealed class TrayController : IDisposable
{
    private readonly MainWindow _window;
    private readonly ShellViewModel _shell;
    private readonly IClassicDesktopStyleApplicationLifetime _desktop;
    private readonly TrayIcon _tray;
    private readonly NativeMenuItem _connect;
    private readonly NativeMenuItem _auto;

    public TrayController(Application app, MainWindow window, ShellViewModel shell,
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        _window = window;
        _shell = shell;
        _desktop = desktop;

        var show = new NativeMenuItem(GarroRo.Core.Localization.Strings.TrayOpen);
        show.Click += (_, _) => ShowWindow();
        _connect = new NativeMenuItem(GarroRo.Core.Localization.Strings.Connect);
        _connect.Click += (_, _) =>
        {
            // The command is checked before it runs, and its task is discarded, so a tray click
            // does not wait for the command to finish.
            if (shell.Dashboard.ToggleConnectionCommand.CanExecute(null))
                _ = shell.Dashboard.ToggleConnectionCommand.ExecuteAsync(null);
        };
        _auto = new NativeMenuItem(GarroRo.Core.Localization.Strings.AutoTitle) { ToggleType = MenuItemToggleType.CheckBox };
        _auto.Click += (_, _) =>
        {
            if (shell.Dashboard.ToggleAutoCommand.CanExecute(null))
                _ = shell.Dashboard.ToggleAutoCommand.ExecuteAsync(null);
        };
        var exit = new NativeMenuItem(GarroRo.Core.Localization.Strings.TrayExit);
        exit.Click += (_, _) => App.ExitApplication();

        var icon = BrandIcon(app);
        window.Icon = icon;
        _tray = new TrayIcon
        {
            Icon = icon,
            Menu = new NativeMenu { Items = { show, _connect, _auto, new NativeMenuItemSeparator(), exit } },
            IsVisible = true,
        };
        _tray.Clicked += (_, _) => ShowWindow();
        TrayIcon.SetIcons(app, [_tray]);

        window.HideToTray = true;
        _shell.PropertyChanged += OnStateChanged;
        shell.Dashboard.PropertyChanged += OnStateChanged;
        Sync();
    }

    public void ShowWindow()
    {
        // A closed window cannot be restored, so opening from the tray exits the application
        // instead. The same happens when restoring throws InvalidOperationException.
        if (_window.IsClosed) { Exit(); return; }
        try { _window.RestoreFromTray(); }
        catch (InvalidOperationException) { Exit(); }
    }

    public void Dispose()
    {
        _shell.PropertyChanged -= OnStateChanged;
        _shell.Dashboard.PropertyChanged -= OnStateChanged;
        _tray.IsVisible = false;
        _tray.Dispose();
    }

    public void Exit()
    {
        _window.HideToTray = false;
        _desktop.Shutdown(0);
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e) => Sync();

    private void Sync()
    {
        _tray.ToolTipText = GarroRo.Core.Formatting.DisplayFormat.Format(
            GarroRo.Core.Localization.Strings.TrayTooltipFormat, _shell.ConnectionStatusText);
        _connect.Header = _shell.Dashboard.ConnectButtonText;
        // Enabled state is read from CanExecute during each sync, so it refreshes only when one of
        // the two watched view models raises PropertyChanged.
        _connect.IsEnabled = _shell.Dashboard.ToggleConnectionCommand.CanExecute(null);
        _auto.IsChecked = _shell.Dashboard.IsAutoEnabled;
        _auto.IsEnabled = _shell.Dashboard.IsAutoAvailable;
    }

    private static WindowIcon BrandIcon(Application app)
    {
        var geometry = (Geometry)app.FindResource("BrandMarkGeometry")!;
        var brush = (IBrush)app.FindResource("BrandMarkBrush")!;
        using var bitmap = new RenderTargetBitmap(new PixelSize(64, 64), new Avalonia.Vector(96, 96));
        using (var context = bitmap.CreateDrawingContext())
        {
            var bounds = geometry.Bounds;
            // Scales the geometry's longer side to 58 px inside the 64 px bitmap, leaving a 3 px
            // margin. For example, bounds of 20×29 give a scale of 2.
            var scale = 58 / Math.Max(bounds.Width, bounds.Height);
            // The transform moves the geometry's centre to the origin, scales it, then moves it to
            // the bitmap centre at (32, 32).
            var transform = Matrix.CreateTranslation(-bounds.Center.X, -bounds.Center.Y)
                * Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(32, 32);
            using var _ = context.PushTransform(transform);
            context.DrawGeometry(brush, null, geometry);
        }
        // The bitmap is encoded to PNG in memory and rewound so that WindowIcon reads it from the
        // start. The window and the tray share this one icon.
        using var stream = new MemoryStream();
        bitmap.Save(stream, new PngBitmapEncoderOptions());
        stream.Position = 0;
        return new WindowIcon(stream);
    }
}
