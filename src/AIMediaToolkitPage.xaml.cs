/*
 * Code-behind for a page that routes its UI events to view-model commands. It takes a toolkit view
 * model and a theme-color view model from the IOC container, then gives them callbacks to reach
 * this page's XamlRoot, background and chat list. A dropped file, the Enter key and button clicks
 * become command executions or prompt and clipboard updates.
 */
using System;
using System.Linq;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;

namespace WhisperUI;

public sealed partial class AIMediaToolkitPage : Page
{
    public AIMediaToolkitPageViewModel VM { get; }

    public ThemeColorViewModel ThemeColorVM { get; }

    public AIMediaToolkitPage()
    {
        // Both view models are set before InitializeComponent, so they already exist when the
        // markup is built.
        VM = IOC.Container.GetInstance<AIMediaToolkitPageViewModel>();
        ThemeColorVM = IOC.Container.GetInstance<ThemeColorViewModel>();
        InitializeComponent();

        VM.GetXamlRootCallback = () => this.XamlRoot;

        this.Loaded += AIMediaToolkitPage_Loaded;

        // Only under this flag does the theme view model get fixed dark and light RGB colors and a
        // callback that paints the page Background; ReloadThemeColor then applies a color through
        // that callback.
        if (AppGlobalSettings.IsUno5App)
        {
            ThemeColorVM.GetXamlRootCallback = () => this.XamlRoot;

            ThemeColorVM.DarkThemeColor = new(41, 43, 48);
            ThemeColorVM.LightThemeColor = new(219, 219, 219);

            ThemeColorVM.BrushCallback = c =>
            {
                this.Background = c;
            };

            ThemeColorVM.ReloadThemeColor();
        }
    }

    private async void AIMediaToolkitPage_Loaded(object sender, RoutedEventArgs e)
    {
        await ThemeColorVM.LoadAsync();
        await VM.LoadAsync();

        // This callback is assigned only after both loads are awaited. The count check avoids
        // indexing an empty list, where Count 0 would give index -1.
        VM.ScrollToBottomCallback = () =>
        {
            if (ChatListView.Items.Count > 0)
            {
                ChatListView.ScrollIntoView(ChatListView.Items[ChatListView.Items.Count - 1]);
            }
        };
    }

    /// <summary>
    /// 处理拖拽经过事件
    /// </summary>
    private void Grid_DragOver(object sender, DragEventArgs e)
    {
        // 设置允许拖放操作
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Link;
    }

    /// <summary>
    /// 处理拖拽放下事件
    /// </summary>
    private async void Grid_Drop(object sender, DragEventArgs e)
    {
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            var items = await e.DataView.GetStorageItemsAsync();
            if (items.Count > 0)
            {
                // Only the first file among the dropped items is used and folders are skipped; it
                // must also pass GlobalApp.IsAvailable before being handed to PickFileCommand as
                // its parameter.
                var file = items.FirstOrDefault(c => c.IsOfType(StorageItemTypes.File)) as StorageFile;

                if (file is not null && GlobalApp.IsAvailable(file))
                {
                    VM.PickFileCommand?.Execute(file);
                }
            }
        }
    }

    /// <summary>
    /// 处理输入框按键事件
    /// </summary>
    private void InputTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter with an empty or whitespace prompt is left unhandled; otherwise marking it Handled
        // keeps the text box from processing the key further.
        if (e.Key == VirtualKey.Enter && !string.IsNullOrWhiteSpace(VM.UserPrompt))
        {
            VM.GenerateCommandCommand?.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// 处理拖拽区域点击事件
    /// </summary>
    private void DropZone_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // When no media file is loaded, the picker command runs with a null parameter, unlike the
        // drop path, which passes the file.
        if (!VM.HasMediaFile)
        {
            VM.PickFileCommand?.Execute(null);
        }
    }

    /// <summary>
    /// 处理建议芯片点击事件
    /// </summary>
    private void SuggestionChip_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // The chip's Tag holds the prompt text. Focus returns to the input box so Enter can
            // submit it.
            if (button.Tag is string prompt)
            {
                VM.UserPrompt = prompt;
                InputTextBox.Focus(FocusState.Programmatic);
            }
        }
    }

    /// <summary>
    /// 处理执行按钮点击事件
    /// </summary>
    private void ExecuteButton_Click(object sender, RoutedEventArgs e)
    {
        VM.ExecuteCommandCommand?.Execute(null);
    }

    /// <summary>
    /// 处理复制按钮点击事件
    /// </summary>
    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        // When there is no generated command, the clipboard is left unchanged.
        if (!string.IsNullOrEmpty(VM.GeneratedCommand))
        {
            var dataPackage = new DataPackage();
            dataPackage.SetText(VM.GeneratedCommand);
            Clipboard.SetContent(dataPackage);
        }
    }
}
