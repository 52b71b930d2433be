using Microsoft.UI.Xaml.Data;

namespace WhisperUI;

/// <summary>
/// The chat's record toggle: the microphone button (while not recording) starts a recording with the record
/// signal, the stop button (while recording) stops it with another signal, and the recording is then sent.
/// </summary>
public sealed class ChatRecordToggle : UserControl
{
    public const string RecordSignal = "signal received";
    public const string StopSignal = "signal stopped";

    public ChatRecordToggle(Llama2ChatPageViewModel vm)
    {
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { Button(vm, "\uE720", nameof(vm.IsNotRecording), RecordSignal), Button(vm, "\uE71A", nameof(vm.IsRecording), StopSignal) },
        };
    }

    private static Button Button(Llama2ChatPageViewModel vm, string glyph, string shownWhen, string signal)
    {
        var button = new Button { Content = new FontIcon { Glyph = glyph } };
        button.SetBinding(VisibilityProperty, new Binding
        {
            Source = vm,
            Path = new PropertyPath(shownWhen),
            Converter = new FuncConverter(),
            ConverterParameter = "BoolVisibilityConverter_",
        });
        button.Click += (_, _) => vm.RecordCommand?.Execute(signal);
        return button;
    }
}
