/*
 * Boots the desktop app. It loads localization and a JSON config from the roaming application data
 * folder, runs a first-time setup dialog when needed, creates the data, servers and clusters
 * folders, and starts the agent service behind a loader window. Then it shows the main window and,
 * until it is finished once, a tutorial. The static fields on App hold the resolved folders and
 * the live config, and SaveConfig writes that config back.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using TorviLia.Services;
using TorviLia.Views;

namespace TorviLia;

/// <summary>
/// Stored as indented JSON in app.json. String properties default to empty, so keys missing from
/// the file never deserialize as null.
/// </summary>
public class AppConfig
{
    public bool SetupComplete { get; set; }
    public string Language { get; set; } = "";
    public string DataDir { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    public bool TutorialDone { get; set; }
    // Hub settings
    public string HubUrl { get; set; } = "https://hub.example";
    public string EnrollToken { get; set; } = "";
    public bool HubEnabled { get; set; }
    public string LastClusterId { get; set; } = "";
    public string LastClusterDir { get; set; } = "";
}

public partial class App : Application
{
    public static string DataDir = "";
    public static string ServersDir = "";
    public static string ClustersDir = "";
    public static AppConfig Config = new();

    private static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorviLia", "app.json");

    /// <summary>
    /// This is async void, so this catch is where startup errors from StartupCore surface; without
    /// it they would crash the dispatcher instead of showing a message.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try { await StartupCore(); }
        catch (Exception ex)
        {
            MessageBox.Show("TorviLia failed to start:\n\n" + ex.Message + "\n\n" + ex.StackTrace,
                "TorviLia", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    private async System.Threading.Tasks.Task StartupCore()
    {
        // localization
        string baseDir = System.IO.Path.Combine(AppContext.BaseDirectory, "i18n");
        Loc.Current.Init(baseDir);

        LoadConfig();
        if (!string.IsNullOrEmpty(Config.Language)) Loc.Current.SetLanguage(Config.Language);

        var loader = new LoaderWindow();
        loader.Show();

        if (!Config.SetupComplete)
        {
            // The loader is hidden during the modal setup dialog. A false or null dialog result
            // quits without saving anything.
            loader.Hide();
            var setup = new SetupWindow();
            var r = setup.ShowDialog();
            if (r != true) { Shutdown(); return; }
            Config.Language = Loc.Current.LanguageCode;
            Config.DataDir = setup.SelectedDataDir;
            Config.LicenseKey = setup.LicenseKey;
            Config.SetupComplete = true;
            SaveConfig();
            loader.Show();
        }

        // A blank DataDir falls back to the same AppData\TorviLia folder that holds app.json.
        DataDir = string.IsNullOrWhiteSpace(Config.DataDir)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorviLia")
            : Config.DataDir;
        Directory.CreateDirectory(DataDir);
        ServersDir = Path.Combine(DataDir, "servers");
        ClustersDir = Path.Combine(DataDir, "clusters");
        Directory.CreateDirectory(ServersDir);
        Directory.CreateDirectory(ClustersDir);

        try
        {
            // The numbers are progress fractions, for example 0.55 before the agent starts and 1.0
            // after. If StartAsync throws, the app stops before any main window exists.
            await loader.RunBootSequenceAsync(async report =>
            {
                report(Loc.Current.T("loader.loadingGames"), 0.3);
                report(Loc.Current.T("loader.checking"), 0.55);
                await AgentService.Current.StartAsync(DataDir, Config.LicenseKey);
                report(Loc.Current.T("loader.ready"), 1.0);
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to start the TorviLia engine:\n" + ex.Message,
                "TorviLia", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(); return;
        }

        var main = new MainWindow();
        // The main window is created and assigned before the loader closes, so the application
        // still has a window when the loader goes.
        MainWindow = main;
        loader.Close();
        main.Show();

        if (!Config.TutorialDone)
        {
            // The callback saves as soon as the tutorial finishes, so it is not shown again on the
            // next launch.
            main.ShowTutorial(() => { Config.TutorialDone = true; SaveConfig(); });
        }
    }

    private void LoadConfig()
    {
        try
        {
            if (File.Exists(ConfigPath))
                Config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
        }
        catch { Config = new AppConfig(); }
    }

    public static void SaveConfig()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // This rewrites the whole file and has no catch, so write errors go to the caller.
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(Config, new JsonSerializerOptions { WriteIndented = true }));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AgentService.Current.Dispose();
        base.OnExit(e);
    }
}
