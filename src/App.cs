/*
 * Starts the Avalonia desktop app with the Fluent theme. Under the classic desktop lifetime it
 * shows a one-line status window and starts a Session on a new Smartcard, listening on the port in
 * the first argument, or 3495 when there is none.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using RenvoDex.Cards;

namespace RenvoDex;

public static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}

public class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            MainWindow window = new();
            desktop.MainWindow = window;
            // A first argument that isn't a number makes int.Parse throw here; Listen returns at
            // its first await and goes on serving in the background.
            new Session(new Smartcard(), window).Listen(desktop.Args?.Length > 0 ? int.Parse(desktop.Args[0]) : 3495);
        }
        base.OnFrameworkInitializationCompleted();
    }
}

/// <summary>The main window: one status line.</summary>
public class MainWindow : Window
{
    private readonly TextBlock status = new() { Margin = new Thickness(12) };

    public MainWindow()
    {
        Title = "RenvoDex";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        Content = status;
    }

    public string Status
    {
        set => status.Text = value;
    }
}
