/*
 * Builds the chat's attachment panel in code around one view model, which becomes the DataContext
 * so the path-only bindings resolve against it. Four buttons run the view model's commands. A
 * multi-select list shows vm.Files and copies its selection back into vm.SelectedFiles. An
 * indexing panel binds progress, status and visibility to the view model. A photo strip is rebuilt
 * whenever vm.Photos changes. Dropped storage items go through TryAddStorageItem; if any were
 * added, every file is selected and attached in one AddAttachmentAsync call.
 */
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;
using Outburst.Plugin.AudioNotes.App.Models;
using Windows.ApplicationModel.DataTransfer;

namespace WhisperUI;

/// <summary>
/// The chat's attachments: the attach and photo buttons, the attached documents (select, remove, open), their
/// indexing progress and status, the photos for the next message with close, and a drop target for files
/// (documents, photos, a .gguf model).
/// </summary>
public class ChatAttachmentsBar : UserControl
{
    public ChatAttachmentsBar(Llama2ChatPageViewModel vm)
    {
        DataContext = vm;

        var files = new ListView { ItemsSource = vm.Files, SelectionMode = ListViewSelectionMode.Multiple, MaxHeight = 160 };
        files.SelectionChanged += (s, e) =>
        {
            // Each selection change builds a new collection from the current selection instead of
            // editing the old one, and the next line raises the change notice by hand.
            vm.SelectedFiles = new(files.SelectedItems.Cast<DocumentFileViewModel>());
            vm.RaisePropertyChanged(nameof(vm.SelectedFiles));
        };

        var progress = new ProgressBar();
        progress.SetBinding(ProgressBar.MinimumProperty, Bind(nameof(vm.IndexingProgressMin)));
        progress.SetBinding(ProgressBar.MaximumProperty, Bind(nameof(vm.IndexingProgressMax)));
        progress.SetBinding(ProgressBar.ValueProperty, Bind(nameof(vm.IndexingProgress)));
        var status = new TextBlock();
        status.SetBinding(TextBlock.TextProperty, Bind(nameof(vm.IndexingStatus)));
        var indexing = new StackPanel { Children = { progress, status } };
        // With this parameter FuncConverter maps true to Visible and anything else, null included,
        // to Collapsed.
        indexing.SetBinding(VisibilityProperty, Bind(nameof(vm.IsIndexing), new FuncConverter(), "BoolVisibilityConverter_"));

        var photos = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Starts collapsed, and only the Photos change handler below shows it, so the strip stays
        // hidden until vm.Photos first changes.
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Visibility = Visibility.Collapsed };
        strip.Children.Add(photos);
        strip.Children.Add(new Button { Content = "Close", Command = vm.CloseCommand, VerticalAlignment = VerticalAlignment.Center });
        vm.Photos.CollectionChanged += (s, e) =>
        {
            // Every change kind clears and rebuilds the thumbnails, so their order always matches
            // vm.Photos. Each path must form an absolute Uri, or the Uri constructor throws.
            photos.Children.Clear();
            foreach (var path in vm.Photos)
            {
                photos.Children.Add(new Image { Source = new BitmapImage(new Uri(path)), Height = 64 });
            }
            strip.Visibility = vm.Photos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Each label is paired with its command, so a new button is one more pair here.
        foreach (var (text, command) in new[] { ("Attach", vm.AddAttachmentCommand), ("Photo", vm.PickFileCommand),
                     ("Remove", vm.RemoveSelectedCommand), ("Open", vm.OpenSelectedCommand) })
        {
            buttons.Children.Add(new Button { Content = text, Command = command });
        }

        Content = new StackPanel { Spacing = 4, Children = { buttons, files, indexing, strip } };

        AllowDrop = true;
        // Every drag is offered as a copy, and the Drop handler ignores drags that carry no
        // storage items.
        DragOver += (s, e) => e.AcceptedOperation = DataPackageOperation.Copy;
        Drop += async (s, e) =>
        {
            if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                return;
            }
            // The count taken before adding makes only real growth trigger an attach. For example,
            // with 2 files, dropping 3 of which one is accepted gives 3 > 2, and every file, not
            // just the new one, is then selected and attached.
            var count = vm.Files.Count;
            foreach (var item in await e.DataView.GetStorageItemsAsync())
            {
                await vm.TryAddStorageItem(item);
            }
            if (vm.Files.Count > count)
            {
                vm.SelectedFiles = vm.Files;
                await vm.AddAttachmentAsync();
            }
        };
    }

    /// <summary>
    /// No Source is set, so the path is looked up on the DataContext.
    /// </summary>
    private static Binding Bind(string path, IValueConverter converter = null, string parameter = null) =>
        new() { Path = new PropertyPath(path), Converter = converter, ConverterParameter = parameter };
}
