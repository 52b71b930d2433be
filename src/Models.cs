using bosxixi.Toolkit;
using Windows.Storage;

namespace WpfAppSCNotesLlama
{
    /// <summary>
    /// One chat message: the user's prompt, or the assistant's answer, streaming while
    /// MessageGenerator is set.
    /// </summary>
    public class MessageItem
    {
        public string Message { get; set; }
        public bool IsSystemMessage { get; set; }
        public string[] ImagePath { get; set; }
        public IAsyncEnumerable<string> MessageGenerator { get; set; }
        public object References { get; set; }
    }

    /// <summary>
    /// What the app's local LLM server is asked.
    /// </summary>
    public record AskBody(string modelPath, string embeddingPath, string prompt, string inferenceParams,
        string promptTemplate, string antiPromptsTrim, string antiPrompts, string configPayload);
}

namespace Outburst.Plugin.AudioNotes.App.Models
{
    /// <summary>
    /// An attached document.
    /// </summary>
    public class DocumentFileViewModel
    {
        public DocumentFileViewModel(StorageFile file)
        {
            WinRTFile = file;
            File = new FileInfo(file.Path);
        }

        public StorageFile WinRTFile { get; }
        public FileInfo File { get; }
        public bool IsPictureFile => File.Name.IsPictureType();

        public override string ToString() => File.Name;
    }
}
