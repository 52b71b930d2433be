/*
 * Builds the chat page in code around the singleton chat view model and keeps what is shown in
 * step with it. The constructor lays out six rows and wires the buttons to the view model's
 * commands. From then on, three handlers redraw: message changes add, remove or rebuild bubbles;
 * template changes rebuild the header; and any property change refreshes what is enabled and
 * visible. The view model's LoadAsync runs on the first Loaded only.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using bosxixi.Toolkit14;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using WpfAppSCNotesLlama;

namespace WhisperUI;

/// <summary>
/// The chat with a language model, bound to Llama2ChatPageViewModel: the header controls that Templates names,
/// the messages (an answer shows its words as they stream in), the input with send, stop and reset.
/// </summary>
public sealed class ChatPage : Page
{
    public Llama2ChatPageViewModel VM { get; } = IOC.Container.GetInstance<Llama2ChatPageViewModel>();

    /// <summary>Further input controls (attachments, recording) sit here, beside the input box.</summary>
    public StackPanel InputBar { get; } = new() { Orientation = Orientation.Horizontal, Spacing = 6 };

    private readonly StackPanel _header = new() { Orientation = Orientation.Horizontal, Spacing = 12, Padding = new Thickness(12) };
    private readonly StackPanel _messages = new() { Spacing = 8, Padding = new Thickness(12) };
    private readonly ScrollViewer _scroll = new();
    private readonly TextBlock _status = new() { Margin = new Thickness(12, 0, 12, 0), Opacity = 0.7 };
    private readonly TextBox _input = new() { PlaceholderText = "Send a message", VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _send = new() { Content = new SymbolIcon(Symbol.Send) };
    private readonly Button _stop = new() { Content = new SymbolIcon(Symbol.Stop) };
    private readonly Button _reset = new() { Content = new SymbolIcon(Symbol.Refresh) };
    private bool _loaded;

    public ChatPage()
    {
        // Required caching keeps this instance across navigations, so Loaded can fire again;
        // _loaded keeps LoadAsync to the first time.
        NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Required;
        var progress = new ProgressBar { IsIndeterminate = true, Visibility = Visibility.Collapsed };
        VM.RelativeProgress = new RelativeProgressBar(progress);
        VM.GetXamlRootCallback = () => XamlRoot;

        _scroll.Content = _messages;
        _send.Command = VM.SendCommand;
        _stop.Command = VM.StopRespondingCommand;
        _reset.Command = VM.ResetCommand;
        // Text flows to the view model here and back in OnPropertyChanged, which only writes when
        // the text differs, so the two don't feed each other in a loop.
        _input.TextChanged += (s, e) => VM.InputMessage = _input.Text;
        // Registered with handledEventsToo set to true, so Enter reaches this handler even if the
        // TextBox has already marked it handled.
        _input.AddHandler(KeyDownEvent, new KeyEventHandler((s, e) =>
        {
            if (e.Key == VirtualKey.Enter)
            {
                e.Handled = true;
                VM.SendCommand?.Execute(null);
            }
        }), true);

        // The star column added first is column 0, where _input lands and stretches; each element
        // then adds an Auto column sized to its content.
        var input = new Grid { ColumnSpacing = 6, Padding = new Thickness(12) };
        input.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var element in new FrameworkElement[] { _input, InputBar, _send, _stop, _reset })
        {
            input.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(element, input.Children.Count);
            input.Children.Add(element);
        }

        var root = new Grid();
        var header = new ScrollViewer { Content = _header, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Enabled };
        InputBar.Children.Add(new ChatRecordToggle(VM));
        foreach (var element in new FrameworkElement[] { header, progress, _status, _scroll, new ChatAttachmentsBar(VM) { Margin = new Thickness(12, 0, 12, 0) }, input })
        {
            // The rows run in order: header 0, progress 1, status 2, messages 3, attachments 4 and
            // input 5. Only the message scroller takes the spare height.
            root.RowDefinitions.Add(new RowDefinition { Height = element == _scroll ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(element, root.Children.Count);
            root.Children.Add(element);
        }
        Content = root;

        VM.Messages.CollectionChanged += OnMessagesChanged;
        VM.Templates.CollectionChanged += (s, e) => ShowTemplates();
        VM.PropertyChanged += OnPropertyChanged;
        ShowTemplates();
        ShowState();
        Loaded += async (s, e) =>
        {
            if (_loaded) return;
            _loaded = true;
            await VM.LoadAsync();
            ShowState();
        };
    }

    private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(VM.InputMessage) && _input.Text != (VM.InputMessage ?? string.Empty))
        {
            _input.Text = VM.InputMessage ?? string.Empty;
        }
        ShowState();
    }

    private void ShowState()
    {
        // Input and send work only when the view model is ready, and during an answer stop
        // replaces send. The status text goes by precedence: answering, then empty when ready,
        // then starting while busy, else the not-ready hint.
        _input.IsEnabled = _send.IsEnabled = VM.IsReady;
        _stop.Visibility = VM.IsResponding ? Visibility.Visible : Visibility.Collapsed;
        _send.Visibility = VM.IsResponding ? Visibility.Collapsed : Visibility.Visible;
        _status.Text = VM.IsResponding ? "Answering…" : VM.IsReady ? string.Empty : VM.IsBusy ? "Starting the chat…" : "Not ready: no language model answers. Check the chat backend settings.";
    }

    private void ShowTemplates()
    {
        // Rebuilt from the names each time; a name with no matching control shows as plain text.
        _header.Children.Clear();
        foreach (var name in VM.Templates)
        {
            _header.Children.Add(name switch
            {
                nameof(LogoControl) => new Llama2LogoControl(),
                nameof(PreviewLabelControl) => new PreviewLabelControl(),
                nameof(VarControl) => new VarControl(),
                nameof(ConversationStyleControl) => new ConversationStyleControl(),
                _ => new TextBlock { Text = name?.ToString() },
            });
        }
    }

    private void OnMessagesChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Add inserts the first new item's bubble at its index and Remove drops the bubble at its
        // index, which keeps the children in the same order as Messages; Reset, Replace and Move
        // rebuild every bubble.
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                _messages.Children.Insert(e.NewStartingIndex, Bubble((MessageItem)e.NewItems[0]));
                break;
            case NotifyCollectionChangedAction.Remove:
                _messages.Children.RemoveAt(e.OldStartingIndex);
                break;
            default:
                _messages.Children.Clear();
                foreach (var item in VM.Messages) _messages.Children.Add(Bubble(item));
                break;
        }
        // Layout is updated first, so ScrollableHeight includes the new bubble before the view
        // scrolls to it.
        _scroll.UpdateLayout();
        _scroll.ChangeView(null, _scroll.ScrollableHeight, null);
    }

    private static Border Bubble(MessageItem item)
    {
        var text = new TextBlock { Text = item.Message ?? string.Empty, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        // A streaming message starts with its current text and grows as Stream appends each word.
        if (item.MessageGenerator is { } words)
        {
            Stream(words, text);
        }
        var content = new StackPanel { Spacing = 6, Children = { text } };
        foreach (var path in item.ImagePath ?? [])
        {
            content.Children.Add(new Image { Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path)), Height = 96, HorizontalAlignment = HorizontalAlignment.Left });
        }
        // Each reference is listed as file name, page and text, for example "report.pdf, page 3: "
        // followed by the chunk.
        if (item.References is IEnumerable<PDFAnalyzer.VectorDB.TextChunk> references)
        {
            content.Children.Add(new TextBlock { Opacity = 0.8, TextWrapping = TextWrapping.Wrap,
                Text = string.Join("\n", references.Select(r => $"{Path.GetFileName(r.Source?.File)}, page {r.Page}: {r.Text}")) });
        }
        // Messages flagged as system sit on the left in gray and the rest on the right in blue,
        // each at most 720 wide.
        return new Border
        {
            Child = content, Padding = new Thickness(10), CornerRadius = new CornerRadius(8), MaxWidth = 720,
            HorizontalAlignment = item.IsSystemMessage ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            Background = new SolidColorBrush(item.IsSystemMessage ? Microsoft.UI.Colors.DimGray : Microsoft.UI.Colors.SteelBlue),
        };
    }

    /// <summary>
    /// Being async void, it lets Bubble return at once while the text block fills in as words
    /// arrive.
    /// </summary>
    private static async void Stream(IAsyncEnumerable<string> words, TextBlock text)
    {
        await foreach (var word in words)
        {
            text.Text += word;
        }
    }

    /// <summary>The chat's progress: an indeterminate bar shown while an answer runs.</summary>
    private sealed class RelativeProgressBar(ProgressBar bar) : IRelativeProgressBar
    {
        /// <summary>
        /// Cancel hides the bar just as Stop does.
        /// </summary>
        public void Start() => bar.Visibility = Visibility.Visible;

        public void Stop() => bar.Visibility = Visibility.Collapsed;

        public void Cancel() => Stop();
    }
}
