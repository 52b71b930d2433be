/*
 * Keeps the app's settings as static properties. Each getter returns the stored value, or else the
 * default written in that getter, and each setter stores the new value and rewrites the settings
 * file. Get and Put key the JSON by the property's own name through CallerMemberName, so the
 * property name is the file's key, and renaming a property hides its stored value. The file is
 * read once, when the class is first used, and all reads and writes take one lock on the shared
 * JObject. ReflectionSettingsAccessor sets any public static property that has a setter, by name
 * and from text.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace WhisperUI;

/// <summary>
/// Marks the settings that the assistant may change for the user.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class AISettingsAttribute : Attribute
{
}

/// <summary>
/// Sets a setting by its name from text.
/// </summary>
public interface ISettingsAccessor
{
    /// <summary>
    /// Implemented by ReflectionSettingsAccessor below; a name without a setter, or text that
    /// doesn't convert, throws.
    /// </summary>
    void SetValue(string name, string value);
}

/// <summary>
/// Every setting the app reads, with its default. Values the user changed are kept as JSON in
/// one file: the path in WHISPERUI_SETTINGS, else settings.json under the local application
/// data folder's WhisperUI folder. Each change is written back at once.
/// </summary>
public static partial class AppGlobalSettings
{
    /// <summary>
    /// A non-empty WHISPERUI_SETTINGS wins; an empty one falls back to the default path as if it
    /// were unset.
    /// </summary>
    public static readonly string SettingsFile = Environment.GetEnvironmentVariable("WHISPERUI_SETTINGS") is { Length: > 0 } path
        ? path
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WhisperUI", "settings.json");

    /// <summary>
    /// Read once in the static initializer. If the text isn't a JSON object, JObject.Parse throws,
    /// and no setting can then be read. A missing file starts empty, so every getter returns its
    /// default.
    /// </summary>
    private static readonly JObject Values = File.Exists(SettingsFile) ? JObject.Parse(File.ReadAllText(SettingsFile)) : new JObject();

    private static T Get<T>(T defaultValue, [CallerMemberName] string name = null!)
    {
        lock (Values)
        {
            // Only a stored key replaces the default, and a value that was never set isn't
            // written. A stored JSON null counts as stored, so a string set to null reads back
            // null, not its default.
            return Values.TryGetValue(name, out var token) ? token.ToObject<T>()! : defaultValue;
        }
    }

    private static void Put<T>(T value, [CallerMemberName] string name = null!)
    {
        lock (Values)
        {
            // Each Put rewrites the whole file, creating its folder first. GetFullPath resolves a
            // bare file name in WHISPERUI_SETTINGS against the current directory. The write
            // happens inside the lock, so two setters can't interleave their writes.
            Values[name] = value is null ? JValue.CreateNull() : JToken.FromObject(value);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(SettingsFile))!);
            File.WriteAllText(SettingsFile, Values.ToString());
        }
    }

    public static ISettingsAccessor CurrentSettingsAccessor { get; } = new ReflectionSettingsAccessor();

    private sealed class ReflectionSettingsAccessor : ISettingsAccessor
    {
        public void SetValue(string name, string value)
        {
            // The name must match a public static property exactly, case included. Read-only ones,
            // such as the app flags below, have no setter and are refused.
            var property = typeof(AppGlobalSettings).GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            if (property?.SetMethod is null)
            {
                throw new ArgumentException($"No setting named {name} can be changed.", nameof(name));
            }

            // Convert.ChangeType with the invariant culture: SetValue("AISSSHPort", "2222") stores
            // 2222, SetValue("UseOllama", "true") stores true, and "yes" for a bool throws
            // FormatException. The property setter then runs Put, so the change is on disk before
            // this returns.
            property.SetValue(null, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
        }
    }

    // The apps of the family that share this code. This build is WhisperUI on Uno.
    public static bool IsUno5App => true;
    public static bool IsWhisperUIApp => true;
    /// <summary>
    /// These are expression-bodied constants with no storage, so neither the settings file nor
    /// SetValue can change them.
    /// </summary>
    public static bool IsWINUI3 => false;
    public static bool IsSkiaMacOSApp => false;
    public static bool IsIOSApp => false;
    public static bool IsTranslatorGPTApp => false;
    public static bool IsSubtitleTranslatorApp => false;
    public static bool IsChatPDFApp => false;
    public static bool IsVectorsAPIApp => false;
    public static bool IsChatGGUFApp => false;
    public static bool IsAzureOpenAIChatApp => false;
    public static bool IsAssistantMaxApp => false;
    public static bool IsVoiceAssistantApp => false;
    public static bool IsChatVideoApp => false;
    public static bool IsPhi3MiniApp => false;
    public static bool IsLLAMA2App => false;
    public static bool IsLLaVAApp => false;
    public static bool IsFaceFusionApp => false;
    public static bool IsPhotoMakerAIApp => false;
    public static bool IsAIVideoUpscalerApp => false;
    public static bool IsVideoMakerApp => false;

    // AI SSH assistant connection.
    public static string AISSSHHost { get => Get(string.Empty); set => Put(value); }
    /// <summary>
    /// Defaults to 22; it is an int, so SetValue converts its text.
    /// </summary>
    public static int AISSSHPort { get => Get(22); set => Put(value); }
    public static string AISSSHUsername { get => Get(string.Empty); set => Put(value); }
    public static string AISSSHPassword { get => Get(string.Empty); set => Put(value); }

    // Chat backend.
    public static string LocalLLMServerHost { get => Get("http://localhost:5213"); set => Put(value); }
    public static bool UseOllama { get => Get(true); set => Put(value); }
    /// <summary>
    /// This host is also the one the media toolkit names when no language model answers.
    /// </summary>
    public static string OllamaHost { get => Get("http://localhost:11434"); set => Put(value); }
    public static string OllamaModel { get => Get("llama3.2"); set => Put(value); }
    public static string TargetLanguage { get => Get("English"); set => Put(value); }
    public static string ActiveLLM { get => Get("Auto"); set => Put(value); }
    public static bool UseLlamaCpp { get => Get(false); set => Put(value); }
    public static bool CustomLargeLanguageModelEnabled { get => Get(false); set => Put(value); }
    public static string CustomLargeLanguageModel { get => Get(string.Empty); set => Put(value); }
    /// <summary>
    /// Stored under the key gguf_model_name, since every key is its property's name.
    /// </summary>
    public static string gguf_model_name { get => Get(string.Empty); set => Put(value); }
    public static string ModelFilePathForLLM { get => Get(string.Empty); set => Put(value); }
    public static string XChatGPTSystemMessage { get => Get(string.Empty); set => Put(value); }
    public static bool XChatGPTForceOutputLanguage { get => Get(false); set => Put(value); }
    public static bool TranslatorLLMAlwaysUseCPU { get => Get(false); set => Put(value); }
    public static bool XChatGPTUseGPU { get => Get(false); set => Put(value); }

    // The app's local LLM server (UseOllama false): the command line that starts it, and the model folder.
    public static string LocalLLMServerCommand { get => Get(string.Empty); set => Put(value); }
    /// <summary>
    /// The default path is rebuilt on each read and only reaches the file once the setting is set;
    /// RagIndexFolder works the same way.
    /// </summary>
    public static string LocalLLMModelFolder
    {
        get => Get(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WhisperUI", "models"));
        set => Put(value);
    }
    // Chat backends: the Ollama proxy, Groq and Azure OpenAI.
    public static string OllamaProxyHost { get => Get("http://localhost:11434"); set => Put(value); }
    public static string GroqHost { get => Get("https://api.groq.com/openai/v1"); set => Put(value); }
    public static string GroqApiKey { get => Get(string.Empty); set => Put(value); }
    public static string GroqModel { get => Get("llama-3.3-70b-versatile"); set => Put(value); }
    public static string AzureOpenAIEndpoint { get => Get(string.Empty); set => Put(value); }
    public static string AzureOpenAIDeployment { get => Get(string.Empty); set => Put(value); }
    public static string AzureOpenAIKey { get => Get(string.Empty); set => Put(value); }
    public static string AzureOpenAIApiVersion { get => Get("2024-10-21"); set => Put(value); }

    // Chat header.
    public static bool XChatGPTChatLLMShowPreviewLabelControl { get => Get(false); set => Put(value); }
    public static bool XChatGPTChatLLMShowLogoControl { get => Get(true); set => Put(value); }
    public static bool XChatGPTChatLLMShowPromptCards { get => Get(false); set => Put(value); }
    public static bool XChatGPTChatLLMShowConversationStyleControl { get => Get(false); set => Put(value); }

    // Documents.
    public static bool UseVectorSQL { get => Get(false); set => Put(value); }
    public static bool UseOllamaRag { get => Get(false); set => Put(value); }
    public static string RagIndexFolder
    {
        get => Get(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WhisperUI", "rag"));
        set => Put(value);
    }

    // Voice.
    public static bool XChatGPTSpeechEnabled { get => Get(false); set => Put(value); }
    public static bool XChatGPTListenEnabled { get => Get(false); set => Put(value); }
    public static bool XChatGPTUserSpeechEnabled { get => Get(false); set => Put(value); }
    public static bool XChatGPTHotkeyEnabled { get => Get(false); set => Put(value); }
    public static string ActiveSpeech { get => Get("Auto"); set => Put(value); }
    public static string ActiveSpeechListener { get => Get("Auto"); set => Put(value); }

    // Spoken answers: the aplay playback device (null where there are no speakers) and the speech services.
    public static string PlaybackDevice { get => Get("default"); set => Put(value); }
    public static string PiperHost { get => Get("http://localhost:5000"); set => Put(value); }
    public static string PiperPath { get => Get(string.Empty); set => Put(value); }
    public static string PiperModel { get => Get("en_US-lessac-medium.onnx"); set => Put(value); }
    public static string AzureSpeechEndpoint { get => Get("https://eastus.tts.speech.microsoft.com"); set => Put(value); }
    public static string AzureSpeechKey { get => Get(string.Empty); set => Put(value); }
    public static string AzureSpeechVoice { get => Get("en-US-JennyNeural"); set => Put(value); }
    // Listening: the whisper server, the Whisper.net model, the capture device (else the first) and the hotkey port.
    public static string XChatGPTListenHost { get => Get("http://localhost:8080"); set => Put(value); }
    public static string XChatGPTListenModelPath { get => Get(string.Empty); set => Put(value); }
    public static string XChatGPTRecordDevice { get => Get(string.Empty); set => Put(value); }
    /// <summary>
    /// The listening port 5214 and RagServerPort 5215 sit next to 5213, the default port in
    /// LocalLLMServerHost; nothing here keeps them apart.
    /// </summary>
    public static int XChatGPTHotkeyPort { get => Get(5214); set => Put(value); }

    // What the assistant may change.
    [AISettings] public static string AssistantName { get => Get(string.Empty); set => Put(value); }
    [AISettings] public static string AssistantVoiceGender { get => Get(string.Empty); set => Put(value); }
    /// <summary>
    /// Only these three carry the attribute. This one is held as text, and SetValue passes strings
    /// through ChangeType unchanged, so any text, such as "yes", is stored as given.
    /// </summary>
    [AISettings] public static string PowershellScriptEnabled { get => Get("False"); set => Put(value); }

    // The local LLM server's inference.
    public static string XChatGPTChatLLMInferenceParams { get => Get(string.Empty); set => Put(value); }
    public static string XChatGPTChatLLMInferenceParamsPromptTemplate2 { get => Get(string.Empty); set => Put(value); }
    public static string XChatGPTChatLLMInferenceParamsAntiPromptsTrim2 { get => Get(string.Empty); set => Put(value); }
    public static string XChatGPTChatLLMInferenceParamsAntiPrompts2 { get => Get(string.Empty); set => Put(value); }
    public static int XChatGPTChatLLMStopSeconds { get => Get(30); set => Put(value); }
    public static int XChatGPTChatLLMStopSecondsLong { get => Get(120); set => Put(value); }
    public static int XChatGPTChatLLMTimeoutSeconds { get => Get(600); set => Put(value); }
    public static bool XChatGPTChatLLMModelParamsEnabled { get => Get(false); set => Put(value); }
    public static int XChatGPTChatLLMModelParamsContextSize { get => Get(4096); set => Put(value); }
    public static int XChatGPTChatLLMModelParamsMainGpu { get => Get(0); set => Put(value); }
    public static int XChatGPTChatLLMModelParamsGpuLayerCount { get => Get(0); set => Put(value); }
    public static int XChatGPTChatLLMModelParamsSeed { get => Get(1337); set => Put(value); }
    public static bool XChatGPTChatLLMModelParamsUseFp16Memory { get => Get(true); set => Put(value); }
    public static bool XChatGPTChatLLMModelParamsUseMemorymap { get => Get(true); set => Put(value); }
    public static bool XChatGPTChatLLMModelParamsUseMemoryLock { get => Get(false); set => Put(value); }
    public static bool XChatGPTChatLLMModelParamsPerplexity { get => Get(false); set => Put(value); }
    public static int XChatGPTChatLLMModelParamsThreads { get => Get(4); set => Put(value); }
    public static int XChatGPTChatLLMModelParamsBatchThreads { get => Get(4); set => Put(value); }
    public static int XChatGPTChatLLMModelParamsBatchSize { get => Get(512); set => Put(value); }
    public static bool XChatGPTChatLLMModelParamsEmbeddingMode { get => Get(false); set => Put(value); }
    public static bool XChatGPTChatLLMModelParamsMulMatQ { get => Get(true); set => Put(value); }
    public static bool XChatGPTChatLLMModelParamsVocabOnly { get => Get(false); set => Put(value); }

    // Attached documents: the embedding model on the Ollama host, and the port of the app's RAG search server.
    public static string OllamaEmbeddingModel { get => Get("nomic-embed-text"); set => Put(value); }
    public static int RagServerPort { get => Get(5215); set => Put(value); }
}
