namespace WhisperUI;

public class LogoControl : UserControl
{
}

public class PreviewLabelControl : UserControl
{
}

public class VarControl : UserControl
{
}

public class ConversationStyleControl : UserControl
{
    public static void ChangeColorProfile(int profile)
    {
    }
}

public class Llama2LogoControl : UserControl
{
    public static string OllamaModel { get; set; }

    public static Llama2LogoControl Instance { get; private set; }

    public Task UpdateModelPathAsync() => Task.CompletedTask;
}

public static class NativeResource
{
    /// <summary>The embedding model that documents and questions are embedded with.</summary>
    public static string embedding_gguf => AppGlobalSettings.OllamaEmbeddingModel;
}
