using bosxixi.Toolkit14;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace WhisperUI;

/// <summary>
/// The AI SSH assistant: connection fields, the chat with the host, the command preview and the request box.
/// </summary>
public sealed partial class AISSHPage : Page
{
    public AISSHPageViewModel VM { get; } = IOC.Container.GetInstance<AISSHPageViewModel>();

    public AISSHPage()
    {
        InitializeComponent();
        VM.ScrollToBottomCallback = () =>
        {
            ChatScrollViewer.UpdateLayout();
            ChatScrollViewer.ChangeView(null, ChatScrollViewer.ScrollableHeight, null);
        };
    }

    private void InputTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter && VM.UserInput.IsNotEmptyItems())
        {
            VM.GenerateCommandCommand.Execute(null);
            e.Handled = true;
        }
    }
}
