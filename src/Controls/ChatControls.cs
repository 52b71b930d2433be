/*
 * Small code-built header controls for the chat. A logo panel that Llama2LogoControl extends with
 * the model name. A preview badge. Prompt cards that write into the shared view model's
 * InputMessage. A style badge whose colour and label come from a static profile index.
 * Llama2LogoControl keeps the last built instance in Instance and shows the static OllamaModel, so
 * a caller sets the model and then calls UpdateModelPathAsync on Instance to refresh the label.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Windows.UI;

namespace WhisperUI;

/// <summary>The app's logo: its glyph and name.</summary>
public class LogoControl : UserControl
{
    /// <summary>
    /// Protected so a subclass can append items after the glyph and the name.
    /// </summary>
    protected readonly StackPanel Panel = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };

    public LogoControl()
    {
        Panel.Children.Add(new FontIcon { Glyph = "\uE8BD" });
        Panel.Children.Add(new TextBlock { Text = "WhisperUI", FontWeight = FontWeights.SemiBold });
        Content = Panel;
    }
}

/// <summary>A "Preview" badge.</summary>
public class PreviewLabelControl : UserControl
{
    public PreviewLabelControl()
    {
        Content = new Border
        {
            Padding = new Thickness(6, 2, 6, 2), CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Colors.DarkOrange),
            Child = new TextBlock { Text = "Preview", FontSize = 12 },
        };
    }
}

/// <summary>Prompt cards: a click puts the card's prompt into the chat's input.</summary>
public class VarControl : UserControl
{
    public VarControl()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var prompt in new[] { "What can you do?", "Summarize our conversation.", "Write a shell command that lists large files." })
        {
            var card = new Button { Content = prompt, FontSize = 12 };
            // Each iteration's prompt is captured separately, and the text goes to the static view
            // model instance, not to any DataContext.
            card.Click += (s, e) => Llama2ChatPageViewModel.Instance.InputMessage = prompt;
            panel.Children.Add(card);
        }
        Content = panel;
    }
}

/// <summary>The conversation style, tinted by the colour profile: 0 default, 1 voice assistant, 2 LLaVA.</summary>
public class ConversationStyleControl : UserControl
{
    private static readonly Color[] Profiles = { Colors.SteelBlue, Colors.SeaGreen, Colors.MediumPurple };
    /// <summary>
    /// Static and read only in the constructor, so all badges share it, and a change shows only on
    /// badges built afterwards.
    /// </summary>
    private static int _profile;

    public ConversationStyleControl()
    {
        Content = new Border
        {
            Padding = new Thickness(8, 2, 8, 2), CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Profiles[_profile]),
            Child = new TextBlock { Text = new[] { "Balanced", "Voice", "Vision" }[_profile] },
        };
    }

    public static void ChangeColorProfile(int profile)
    {
        // Out-of-range values are pinned to the ends, for example 5 becomes 2 and -1 becomes 0,
        // which keeps both array lookups in bounds.
        _profile = Math.Clamp(profile, 0, Profiles.Length - 1);
    }
}

/// <summary>The logo with the model in use.</summary>
public class Llama2LogoControl : LogoControl
{
    private readonly TextBlock _model = new() { Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };

    public Llama2LogoControl()
    {
        Panel.Children.Add(_model);
        // The last control constructed becomes Instance.
        Instance = this;
        // The task is discarded; it completes synchronously.
        _ = UpdateModelPathAsync();
    }

    public static string OllamaModel { get; set; }

    public static Llama2LogoControl Instance { get; private set; }

    public Task UpdateModelPathAsync()
    {
        // A null model shows as an empty label.
        _model.Text = OllamaModel ?? string.Empty;
        return Task.CompletedTask;
    }
}

public static class NativeResource
{
    /// <summary>The embedding model that documents and questions are embedded with.</summary>
    public static string embedding_gguf => AppGlobalSettings.OllamaEmbeddingModel;
}
