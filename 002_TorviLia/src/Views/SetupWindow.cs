/*
 * Runs a three-page first-run wizard whose results the caller reads from SelectedDataDir and
 * LicenseKey after the window closes with a true dialog result. Picking a language switches the
 * shared Loc.Current and relabels the window at once. Next and Back move through GoToStep, which
 * keeps the page index in range, shows one page with a fade and updates the progress dots and
 * labels; on the last page Next collects the inputs and closes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using TorviLia.Services;

namespace TorviLia.Views;

/// <summary>Welcome / first-run wizard: language → data directory → (optional) license key.</summary>
public partial class SetupWindow : Window
{
    /// <summary>
    /// Index of the visible page, starting at 0 and kept within 0 to 2 by GoToStep; on 2, Next
    /// finishes instead of advancing.
    /// </summary>
    private int _step;

    public string SelectedDataDir { get; private set; } = "";
    public string LicenseKey { get; private set; } = "";

    public SetupWindow()
    {
        InitializeComponent();
        // Default data folder, for example %AppData%\TorviLia; shown in the box until the user
        // types or browses.
        SelectedDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorviLia");
        DataDirBox.Text = SelectedDataDir;
        BuildLanguageList();
        ApplyTexts();
    }

    /// <summary>
    /// DragMove needs the left button held, so other buttons are ignored; this lets the borderless
    /// window be moved.
    /// </summary>
    private void Drag(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragMove(); }

    private void BuildLanguageList()
    {
        LangList.Items.Clear();
        foreach (var (code, name) in Loc.Current.Available)
        {
            var rb = new RadioButton
            {
                Content = name,
                Tag = code,
                GroupName = "lang",
                Margin = new Thickness(0, 0, 0, 10),
                Foreground = (Brush)FindResource("Text"),
                FontSize = 15,
                Cursor = Cursors.Hand,
                IsChecked = code == Loc.Current.LanguageCode
            };
            // Each handler captures its own code; choosing a language updates Loc.Current and
            // relabels every text here.
            rb.Checked += (_, _) => { Loc.Current.SetLanguage(code); ApplyTexts(); };
            LangList.Items.Add(rb);
        }
    }

    private void ApplyTexts()
    {
        var l = Loc.Current;
        WelcomeTitle.Text = l.T("setup.welcome");
        ChooseLang.Text = l.T("setup.chooseLanguage");
        DataDirTitle.Text = l.T("setup.dataDir");
        DataDirHint.Text = l.T("setup.dataDirHint");
        BrowseBtn.Content = l.T("common.browse");
        LicenseTitle.Text = l.T("setup.license");
        LicenseHint.Text = l.T("setup.licenseHint");
        ProLine.Text = $"{l.T("pro.unlimited")} · {l.T("pro.web")} · {l.T("pro.schedule")}";
        // Reads finish only on the last page, so this must run after _step changes.
        NextBtn.Content = _step == 2 ? l.T("setup.finish") : l.T("setup.continue");
    }

    private void Browse(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = DataDirTitle.Text };
        // ShowDialog returns a nullable bool, so cancel and null both keep the previous folder.
        if (dlg.ShowDialog() == true)
        {
            SelectedDataDir = dlg.FolderName;
            DataDirBox.Text = SelectedDataDir;
        }
    }

    private void Next(object sender, RoutedEventArgs e)
    {
        if (_step == 2)
        {
            // The box is read again here, so a path typed after browsing wins; the key is trimmed
            // and may be empty.
            SelectedDataDir = DataDirBox.Text;
            LicenseKey = LicenseBox.Text.Trim();
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
            return;
        }
        GoToStep(_step + 1);
    }

    private void Back(object sender, RoutedEventArgs e) => GoToStep(_step - 1);

    private void GoToStep(int step)
    {
        // Clamping stops Back below page 0 and Next past page 2.
        _step = Math.Clamp(step, 0, 2);
        var panels = new[] { Step0, Step1, Step2 };
        for (int i = 0; i < panels.Length; i++)
        {
            panels[i].Visibility = i == _step ? Visibility.Visible : Visibility.Collapsed;
        }

        // Pop the visible step in with a fade.
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220));
        // The fade restarts from fully transparent on every page change, lasting 220 ms.
        panels[_step].BeginAnimation(UIElement.OpacityProperty, fade);

        // Dots fill up to the current page: on page 1 the first two use LanrolorRed and the third
        // Hairline; the first is always filled.
        Dot0.Background = (Brush)FindResource(_step >= 0 ? "LanrolorRed" : "Hairline");
        Dot1.Background = (Brush)FindResource(_step >= 1 ? "LanrolorRed" : "Hairline");
        Dot2.Background = (Brush)FindResource(_step >= 2 ? "LanrolorRed" : "Hairline");
        BackBtn.Visibility = _step == 0 ? Visibility.Collapsed : Visibility.Visible;
        ApplyTexts();
    }
}
