/*
 * Shows one server's backups from AgentService as a WPF tab, with buttons to create, restore and
 * delete them, plus a rotation control that is only built when IsPro is true. The constructor
 * builds the fixed controls once and then starts Load, which empties and refills _list with one
 * card per backup. Create, rotation and delete each await Load after their service call so the
 * cards match the new set, while restore does not reload. Each Load takes a new number from
 * _loads, and a load that a newer one overtook drops its answer.
 */
using System.Windows;
using System.Windows.Controls;
using TorviLia.Services;

namespace TorviLia.Views;

// Backups — create, restore and delete snapshots; rotation is PRO-only.
public class BackupsTab : UserControl
{
    private readonly ServerDto _server;
    private readonly StackPanel _list = new();
    /// <summary>Counts the loads started, so a load that a newer one overtook drops its answer.</summary>
    private int _loads;

    public BackupsTab(ServerDto server)
    {
        _server = server;
        Build();
        // Load is not awaited, so the constructor returns with an empty list that fills when the
        // service answers.
        _ = Load();
    }

    /// <summary>
    /// FindResource throws when the key is absent, so every style key passed here must exist in the
    /// application resources.
    /// </summary>
    private Style St(string k) => (Style)Application.Current.FindResource(k);

    private void Build()
    {
        var wrap = new StackPanel();
        var top = new StackPanel {Orientation = Orientation.Horizontal, Margin = new Thickness(0,0,0,16)};
        var create = new Button {Content = Loc.Current.T("backups.create"), Style = St("PrimaryButton")};
        create.Click += async (_,_) =>
        {
            // Disabling the button stops a second click from starting another create while one is
            // pending, and it is enabled again only after the list reloads.
            create.IsEnabled = false;
            var ok = await AgentService.Current.CreateBackupAsync(_server.id, "manual");
            await Load();
            create.IsEnabled = true;
            Toast.Show(ok ? "Backup created" : "Backup failed", ok ? Toast.Kind.Success : Toast.Kind.Error);
        };
        top.Children.Add(create);
        wrap.Children.Add(top);

        // IsPro is read only here, at construction, so the tab shows either the hint or the
        // rotation row for its whole life.
        if (!AgentService.Current.IsPro)
        {
            wrap.Children.Add(new TextBlock {Text = Loc.Current.T("backups.proHint"), Style = St("Muted"), FontSize = 12, Margin = new Thickness(0,0,0,14)});
        }
        else
        {
            // Retention rotation — keep the newest N, rotate the rest out.
            var rot = new Border {
                Background = (System.Windows.Media.Brush)Application.Current.FindResource("SurfaceRaised"),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14,10,14,10),
                Margin = new Thickness(0,0,0,14),
                BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("Hairline"),
                BorderThickness = new Thickness(1)
            };
            var rotRow = new StackPanel {Orientation = Orientation.Horizontal};
            rotRow.Children.Add(new TextBlock {Text = "Keep newest", Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextMuted"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,10,0)});
            var keepBox = new ComboBox {Style = St("VCombo"), Width = 80, Height = 38, VerticalAlignment = VerticalAlignment.Center};
            foreach (var n in new[] {3, 5, 10, 20}) keepBox.Items.Add(new ComboBoxItem {Content = n.ToString(), Tag = n, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Text")});
            // Index 1 selects 5, the same value the click handler falls back to.
            keepBox.SelectedIndex = 1;
            rotRow.Children.Add(keepBox);
            var applyRotation = new Button {Content = "Apply rotation", Style = St("GhostButton"), Margin = new Thickness(10,0,0,0), VerticalAlignment = VerticalAlignment.Center};
            applyRotation.Click += async (_,_) =>
            {
                // Each item's Tag holds the count as an int, so choosing "10" gives keep = 10, and
                // a missing selection gives 5.
                int keep = (keepBox.SelectedItem as ComboBoxItem)?.Tag is int k ? k : 5;
                try
                {
                    await AgentService.Current.PruneBackupsAsync(_server.id, keep);
                    Toast.Show($"Kept newest {keep} backups", Toast.Kind.Success);
                    // The reload sits inside the try, so a failed reload is also reported as a
                    // rotation failure.
                    await Load();
                }
                catch (Exception ex) { Toast.Show("Rotation failed: " + ex.Message, Toast.Kind.Error); }
            };
            rotRow.Children.Add(applyRotation);
            rot.Child = rotRow;
            wrap.Children.Add(rot);
        }

        wrap.Children.Add(_list);
        Content = new ScrollViewer { Content = wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private async Task Load()
    {
        // For example, if load A takes 1 and load B starts and takes 2 before A's answer arrives,
        // A then sees 1 != 2 and returns without adding cards.
        var load = ++_loads;
        // The list is cleared before the await, so it stays empty while the request is in flight.
        _list.Children.Clear();
        var backups = await AgentService.Current.GetBackupsAsync(_server.id);
        if (load != _loads) return;
        // A null answer and an empty list both show the same empty text.
        if (backups == null || backups.Count == 0)
        {
            _list.Children.Add(new TextBlock {Text = Loc.Current.T("backups.empty"), Style = St("Muted")});
            return;
        }
        foreach (var b in backups)
        {
            var c = new Border {Style = St("Card"), Margin = new Thickness(0,0,0,10), Padding = new Thickness(16)};
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
            g.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});
            var left = new StackPanel();
            left.Children.Add(new TextBlock {Text = b.name, Style = St("Body"), FontWeight = FontWeights.Medium});
            // The size is divided by 1024 twice to show mebibytes, and the g format prints the
            // creation time as a short date and time.
            left.Children.Add(new TextBlock {Text = $"{b.sizeBytes / 1024 / 1024} MB · {b.created:g}", Style = St("Muted"), FontSize = 11.5});
            g.Children.Add(left);
            var right = new StackPanel {Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center};
            var restore = new Button {Content = Loc.Current.T("backups.restore"), Style = St("GhostButton")};
            // Each foreach iteration has its own b, so each card's callbacks act on that card's
            // backup. The restore runs only if the user accepts the dialog.
            restore.Click += (_,_) => Modal.Confirm("Restore backup", $"Restore \"{b.name}\"? This overwrites the current server files with the backup. Stop the server first to be safe.", "Restore", "Cancel", async () =>
            {
                try
                {
                    await AgentService.Current.RestoreBackupAsync(_server.id, b.name);
                    // Unlike create, rotation and delete, a restore is not followed by a Load.
                    Toast.Show("Backup restored", Toast.Kind.Success);
                }
                catch (Exception ex) { Toast.Show("Restore failed: " + ex.Message, Toast.Kind.Error); }
            }, critical: true);
            right.Children.Add(restore);
            var del = new Button {Content = "✕", Style = St("GhostButton"), Padding = new Thickness(10,4,10,4), Margin = new Thickness(8,0,0,0)};
            del.Click += (_,_) => Modal.Confirm("Delete backup", $"Delete \"{b.name}\"? This can't be undone.", "Delete", "Cancel", async () =>
            {
                try
                {
                    await AgentService.Current.DeleteBackupAsync(_server.id, b.name);
                    Toast.Show("Backup deleted", Toast.Kind.Success);
                    await Load();
                }
                catch (Exception ex) { Toast.Show("Delete failed: " + ex.Message, Toast.Kind.Error); }
            }, critical: true);
            right.Children.Add(del);
            // Column 1 is Auto-sized, so the buttons keep their natural width and the star column
            // gives the name and details the remaining space.
            Grid.SetColumn(right, 1);
            g.Children.Add(right);
            c.Child = g;
            _list.Children.Add(c);
        }
    }
}
