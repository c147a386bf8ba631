/*
 * Shows a searchable, category-filtered grid of game tiles. The constructor builds the layout and
 * then starts loading games in the background. When the games arrive, the category buttons are
 * built and the grid is rendered for the active category. Typing in the search box stores a
 * lowercased query and restarts a short timer, so the grid is rebuilt once typing pauses rather
 * than on every key. Clicking a tile opens a server-creation modal and then navigates to a detail
 * view whose back action leads to a servers list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TorviLia.Services;

namespace TorviLia.Views
{
    public class LibraryView : UserControl
    {
        /// <summary>
        /// Holds the tiles. RenderGames clears and refills it on every render, so any child added
        /// elsewhere would be lost on the next render.
        /// </summary>
        private readonly WrapPanel _grid = new WrapPanel();
        /// <summary>
        /// Replaced as a whole by LoadGames and read by both the filter builder and the renderer.
        /// It starts empty, so a render before loading finishes shows the no-results text.
        /// </summary>
        private Dictionary<string, GameDto> _games = new();
        private DispatcherTimer? _searchDebounceTimer;

        /// <summary>
        /// Created lazily so the Tick handler is attached only once. Each tick stops the timer,
        /// making it fire once per pause, and then re-renders the active category with the current
        /// search text.
        /// </summary>
        private DispatcherTimer _searchDebounce
        {
            get
            {
                if (_searchDebounceTimer == null)
                {
                    _searchDebounceTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(180)
                    };
                    _searchDebounceTimer.Tick += (_, _) =>
                    {
                        _searchDebounceTimer.Stop();
                        RenderGames(_activeCategory);
                    };
                }
                return _searchDebounceTimer;
            }
        }

        private StackPanel? _filterBar;
        private string _searchText = "";
        private readonly Dictionary<string, BitmapImage> _bmpCache = new();
        /// <summary>
        /// "all" is the literal meaning no category filter. BuildCategoryFilter and RenderGames
        /// both compare against it.
        /// </summary>
        private string _activeCategory = "all";

        public LibraryView()
        {
            Build();
            // The task is discarded, so the constructor returns before the games arrive and the
            // grid fills in later.
            _ = LoadGames();
        }

        // =====================================================================
        //  SHELL
        // =====================================================================
        private void Build()
        {
            var shell = new Grid { Margin = new Thickness(36, 28, 36, 28) };
            // The header row sizes to its content, and the star row gives the scroll area all
            // remaining height.
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            shell.Children.Add(Header());

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 24, 0, 0)
            };

            var stack = new StackPanel();

            // Category filter bar
            _filterBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 16)
            };
            // The filter bar sits in the same scrolled stack as the grid, so the two scroll
            // together.
            stack.Children.Add(_filterBar);

            _grid.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(_grid);

            scroll.Content = stack;
            // Puts the scroller in the star row. Header() assigns its own panel to row 0.
            Grid.SetRow(scroll, 1);
            shell.Children.Add(scroll);

            Content = shell;
        }

        private UIElement Header()
        {
            var stack = new StackPanel();

            stack.Children.Add(new TextBlock
            {
                Text = Loc.Current.T("create.pickGame"),
                Style = St("DisplayXL")
            });

            // Search input inside a styled border
            var searchBorder = new Border
            {
                Background = Br("SurfaceRaised"),
                BorderBrush = Br("Hairline"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 14, 0, 0),
                MaxWidth = 360,
                Height = 40,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var searchInner = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Search icon
            searchInner.Children.Add(new TextBlock
            {
                Text = "\uE721", // Search icon from Segoe MDL2
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = Br("TextFaint"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });

            var search = new TextBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Br("Text"),
                FontSize = 13.5,
                Width = 300,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = Loc.Current.T("library.searchPlaceholder")
            };
            // Each edit normalises the text the same way RenderGames lowercases names and
            // categories. Stopping before starting resets the 180 ms interval, so rapid typing
            // keeps postponing the render.
            search.TextChanged += (_, _) =>
            {
                _searchText = search.Text?.Trim().ToLowerInvariant() ?? "";
                _searchDebounce.Stop();
                _searchDebounce.Start();
            };
            searchInner.Children.Add(search);

            searchBorder.Child = searchInner;
            stack.Children.Add(searchBorder);

            Grid.SetRow(stack, 0);
            return stack;
        }

        // =====================================================================
        //  GAMES
        // =====================================================================
        private async Task LoadGames()
        {
            // A null result becomes an empty dictionary, so later code never handles a null
            // collection.
            _games = await AgentService.Current.GetGamesAsync() ?? new Dictionary<string, GameDto>();

            // Build category filter
            BuildCategoryFilter();

            // Render active category
            RenderGames(_activeCategory);
        }

        /// <summary>
        /// Rebuilds every category button from scratch. A click calls it again so the primary style
        /// moves to the newly active button.
        /// </summary>
        private void BuildCategoryFilter()
        {
            // Build runs first in the constructor, so the bar normally exists by the time this is
            // called.
            if (_filterBar == null) return;
            _filterBar.Children.Clear();

            // Collect unique categories
            var categories = new List<string> { "all" };
            foreach (var g in _games.Values)
            {
                // After "all", categories keep first-seen order. The comparison is case-sensitive,
                // so "rpg" and "RPG" become two buttons, and blank categories get no button.
                if (!string.IsNullOrWhiteSpace(g.category) && !categories.Contains(g.category))
                    categories.Add(g.category);
            }

            foreach (var cat in categories)
            {
                // "all" is shown as "All", and other labels get an upper-case first letter, so
                // "survival" becomes "Survival". The blank check above guarantees that cat[0]
                // exists.
                var btn = new Button
                {
                    Content = cat == "all" ? "All" : char.ToUpper(cat[0]) + cat[1..],
                    Style = St(cat == _activeCategory ? "PrimaryButton" : "GhostButton"),
                    Margin = new Thickness(0, 0, 8, 0),
                    Padding = new Thickness(14, 6, 14, 6)
                };
                var captured = cat;
                btn.Click += (_, _) =>
                {
                    _activeCategory = captured;
                    BuildCategoryFilter(); // re-style active button
                    RenderGames(captured);
                };
                _filterBar.Children.Add(btn);
            }
        }

        /// <summary>
        /// A category must match exactly and case-sensitively, while the search keeps any game
        /// whose lowercased name or category contains the query. For example, the query "craft"
        /// keeps a game named "Block Craft". If nothing passes, a single muted message replaces the
        /// tiles.
        /// </summary>
        private void RenderGames(string category)
        {
            _grid.Children.Clear();
            int rendered = 0;
            foreach (var g in _games.Values)
            {
                if (category != "all" && g.category != category) continue;
                if (_searchText != "")
                {
                    var name = (g.name ?? "").ToLowerInvariant();
                    var cat = (g.category ?? "").ToLowerInvariant();
                    if (!name.Contains(_searchText) && !cat.Contains(_searchText)) continue;
                }
                _grid.Children.Add(GameTile(g));
                rendered++;
            }
            if (rendered == 0)
            {
                _grid.Children.Add(new TextBlock
                {
                    Text = Loc.Current.T("library.noResults"),
                    Style = St("Muted"),
                    Margin = new Thickness(2, 8, 0, 0)
                });
            }
        }

        /// <summary>
        /// Builds a fixed 220×180 card with a 100 px header, followed by the upper-cased category
        /// and the name trimmed with an ellipsis.
        /// </summary>
        private UIElement GameTile(GameDto g)
        {
            var tile = new Border
            {
                Style = St("Card"),
                Width = 220,
                Height = 180,
                Margin = new Thickness(0, 0, 14, 14),
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(0)
            };
            // With UniformToFill the image can be larger than the header, and clipping keeps it
            // inside the card.
            tile.ClipToBounds = true;

            var tileStack = new StackPanel();

            // Header area - try to show image
            var headerBorder = new Border
            {
                Height = 100,
                Background = (Brush)FindResource("SurfaceRaised"),
                CornerRadius = new CornerRadius(8, 8, 0, 0)
            };

            if (!string.IsNullOrWhiteSpace(g.icon))
            {
                try
                {
                    if (g.icon.StartsWith("http://") || g.icon.StartsWith("https://"))
                    {
                        // Remote URL: load via BitmapImage with decode size
                        if (!_bmpCache.TryGetValue(g.icon, out var bmp))
                        {
                            // Bitmaps are cached per URL. Re-rendering after each search or filter
                            // change therefore reuses the same image object instead of creating a
                            // new one.
                            bmp = new BitmapImage();
                            bmp.BeginInit();
                            bmp.UriSource = new Uri(g.icon);
                            // OnLoad reads the whole image when it loads rather than keeping the
                            // source open.
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            // Decoding at the tile width keeps each cached bitmap small. The
                            // height follows the aspect ratio.
                            bmp.DecodePixelWidth = 220; // scale down for performance
                            bmp.EndInit();
                            // A frozen bitmap is read-only and can be shared by the new Image
                            // elements that each render creates.
                            if (bmp.CanFreeze) bmp.Freeze();
                            _bmpCache[g.icon] = bmp;
                        }
                        headerBorder.Child = new Image { Source = bmp, Stretch = System.Windows.Media.Stretch.UniformToFill };
                    }
                }
                catch { /* fallback to plain header */ }
            }

            tileStack.Children.Add(headerBorder);

            // Info area
            var info = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };

            info.Children.Add(new TextBlock
            {
                Text = (g.category ?? "").ToUpperInvariant(),
                Style = St("Eyebrow")
            });

            info.Children.Add(new TextBlock
            {
                Text = g.name,
                Style = St("H2"),
                Margin = new Thickness(0, 4, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            tileStack.Children.Add(info);
            tile.Child = tileStack;

            // The modal's callback receives the created server, type and version. The type and
            // version are handed to the detail view through its Install properties.
            tile.MouseLeftButtonUp += (_, _) =>
            {
                CreateServerModal.Show(g, (server, serverType, version) =>
                {
                    Nav.Show(new ServerDetailView(server, () => Nav.Show(BackToList()))
                    {
                        InstallServerType = serverType,
                        InstallVersion = version
                    });
                });
            };

            return tile;
        }

        /// <summary>
        /// Builds a servers list whose selection opens a detail view. Each detail view's back
        /// action calls BackToList again, so every back press constructs a fresh list.
        /// </summary>
        private ServersView BackToList() => new ServersView(s =>
            Nav.Show(new ServerDetailView(s, () => Nav.Show(BackToList()))));

        // ----- styling helpers -----
        private Style St(string key) => (Style)Application.Current.FindResource(key);
        /// <summary>
        /// Both helpers look keys up at application level and cast the result. FindResource throws
        /// if a key is missing.
        /// </summary>
        private Brush Br(string key) => (Brush)Application.Current.FindResource(key);
    }
}
