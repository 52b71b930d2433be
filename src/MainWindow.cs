/*
 * Sets up the main window as a left-pane NavigationView that hosts a Frame, with one menu item per
 * _pages entry whose Tag holds the page type. Selecting an item navigates the frame to that type.
 * The constructor ends by selecting the first item, which runs that handler so the first page
 * shows at start.
 */
using bosxixi.Toolkit14;
using bosxixi.UI2;

namespace WhisperUI;

/// <summary>
/// The main window: a NavigationView whose items open the app's screens, the AI Media Toolkit
/// first.
/// </summary>
public sealed class MainWindow : Window, INavigation, IWindowAccessor
{
    private readonly Frame _frame = new();

    /// <summary>
    /// Array order is menu order, and the first entry is the start page.
    /// </summary>
    private readonly (string Title, string Glyph, Type Page)[] _pages =
    {
        ("AI Media Toolkit", "\uE8B2", typeof(AIMediaToolkitPage)),
        ("AI SSH", "\uE756", typeof(AISSHPage)),
        ("Chat", "\uE8BD", typeof(ChatPage)),
    };

    public NavigationView NavigationView { get; }

    public MainWindow()
    {
        Title = "WhisperUI";

        NavigationView = new NavigationView
        {
            IsSettingsVisible = false,
            IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
            PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
            Content = _frame,
        };

        foreach (var (title, glyph, page) in _pages)
        {
            NavigationView.MenuItems.Add(new NavigationViewItem
            {
                Content = title,
                Icon = new FontIcon { Glyph = glyph },
                Tag = page,
            });
        }

        NavigationView.SelectionChanged += (s, e) =>
        {
            // Reselecting the page already shown adds no navigation.
            if (e.SelectedItem is NavigationViewItem { Tag: Type page } && _frame.CurrentSourcePageType != page)
            {
                _frame.Navigate(page);
            }
        };

        Content = NavigationView;
        // Set only after the handler is attached, so this assignment performs the first
        // navigation.
        NavigationView.SelectedItem = NavigationView.MenuItems[0];
    }
}
