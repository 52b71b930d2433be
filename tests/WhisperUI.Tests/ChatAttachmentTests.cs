/*
 * Attachment tests for the chat view model. They cover PDFs built on the fly with PdfPig being
 * indexed and searched, vectors read back with UseVectorSQL, a photo sent with the next Ollama
 * request, removal through the attachments bar, and the app's RAG server searching a text file.
 * The helpers write temp files, attach them through TryAddStorageItem and then AddAttachmentAsync,
 * and ask through PromptMessage, then poll IsResponding until the answer is done.
 */
using System.Net;
using System.Text;
using bosxixi.Toolkit;
using Newtonsoft.Json.Linq;
using PDFAnalyzer.VectorDB;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Windows.Storage;
using WhisperUI.HttpStartServers;
using WpfAppSCNotesLlama;
using Xunit;

namespace WhisperUI.Tests;

[Collection(AppCollection.Name)]
public class ChatAttachmentTests(AppFixture app)
{
    private static string TempFile(string extension, byte[] content)
    {
        // A GUID file name keeps repeated runs and parallel tests from writing to the same path.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// Writes one A4 page per string, with its text in 12-point Helvetica at (25, 700). Page
    /// numbers follow argument order, so the second string is on page 2.
    /// </summary>
    private static string WritePdf(params string[] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages)
        {
            builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(25, 700), font);
        }
        return TempFile(".pdf", builder.Build());
    }

    private static async Task<Llama2ChatPageViewModel> LoadedChat()
    {
        var vm = IOC.Container.GetInstance<Llama2ChatPageViewModel>();
        // Files is cleared before loading, so files added by an earlier test are not attached
        // again if the container returns the same instance.
        vm.Files.Clear();
        await vm.LoadAsync();
        return vm;
    }

    private static async Task Attach(Llama2ChatPageViewModel vm, string path)
    {
        await vm.TryAddStorageItem(await StorageFile.GetFileFromPathAsync(path));
        // Every added file is selected, so AddAttachmentAsync attaches all of them.
        vm.SelectedFiles = vm.Files;
        await vm.AddAttachmentAsync();
    }

    private static async Task<MessageItem> Ask(Llama2ChatPageViewModel vm, string question)
    {
        await vm.PromptMessage(question, null);
        // Polls every 50 ms with no limit of its own; the RunOnUI timeout bounds it.
        while (vm.IsResponding)
        {
            await Task.Delay(50);
        }
        return vm.Messages.Last();
    }

    [Fact]
    public Task AnAttachedPdfIsIndexedAndTheAnswerNamesTheMatchingChunk() => app.RunOnUI(async () =>
    {
        var vm = await LoadedChat();
        var pdf = WritePdf("Penguins live in Antarctica and eat krill", "The Eiffel tower stands in Paris", "Volcanoes erupt molten lava");
        await Attach(vm, pdf);
        Assert.Equal("Indexing PDF... Done!", vm.IndexingStatus);

        var answer = await Ask(vm, "Where does the Eiffel tower stand?");
        var references = Assert.IsType<TextChunk[]>(answer.References);
        // The Eiffel sentence is the second string, so the top reference must be exactly that
        // text, on page 2, from this PDF's path.
        Assert.Equal(("The Eiffel tower stands in Paris", 2, pdf), (references[0].Text, references[0].Page, references[0].Source.File));
        Assert.Contains("The Eiffel tower stands in Paris", answer.Message);
    });

    [Fact]
    public Task WithVectorSQLASecondAttachReadsTheVectorsBack() => app.RunOnUI(async () =>
    {
        var vm = await LoadedChat();
        // A fresh GUID makes the text new to the vector store, so vectors found on the second
        // attach can only come from the first.
        var pdf = WritePdf($"Note {Guid.NewGuid():N} about lighthouses");
        var host = AppGlobalSettings.OllamaHost;
        AppGlobalSettings.UseVectorSQL = true;
        try
        {
            await Attach(vm, pdf);
            // Clearing Files lets the same PDF be added a second time.
            vm.Files.Clear();
            // No embedding server for the second attach: only the cached vectors make the index ready.
            AppGlobalSettings.OllamaHost = $"http://127.0.0.1:{AppFixture.FreePort()}";
            await Attach(vm, pdf);
            AppGlobalSettings.OllamaHost = host;

            var answer = await Ask(vm, "lighthouses");
            Assert.EndsWith("about lighthouses", Assert.IsType<TextChunk[]>(answer.References).Single().Text);
        }
        finally
        {
            AppGlobalSettings.OllamaHost = host;
            AppGlobalSettings.UseVectorSQL = false;
        }
    });

    [Fact]
    public Task APhotoGoesWithTheNextMessageAndShowsInIt() => app.RunOnUI(async () =>
    {
        var vm = await LoadedChat();
        // A few bytes in a .png file are enough. The test compares them byte for byte as base64
        // and never reads them as an image.
        var photo = TempFile(".png", [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
        var host = AppGlobalSettings.OllamaHost;
        // An HttpListener on a free port answers the chat request itself, so the test can read the
        // raw request body.
        using var ollama = new HttpListener();
        var url = $"http://127.0.0.1:{AppFixture.FreePort()}/";
        ollama.Prefixes.Add(url);
        ollama.Start();
        try
        {
            await vm.TryAddStorageItem(await StorageFile.GetFileFromPathAsync(photo));
            // Set before PromptMessage, so the chat request for this message goes to the listener.
            AppGlobalSettings.OllamaHost = url;
            await vm.PromptMessage("what is in the photo?", null);

            var context = await ollama.GetContextAsync();
            var request = JObject.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            // One NDJSON line with done true ends the answer. The response is closed before the
            // assertions so the view model can finish the turn.
            context.Response.Close(Encoding.UTF8.GetBytes("{\"message\":{\"content\":\"a dot\"},\"done\":true}\n"), false);
            // The photo must travel in the last message's images array as the base64 of the file's
            // bytes.
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(photo)), (string)request["messages"]!.Last!["images"]![0]);
            Assert.Equal([photo], vm.Messages.Single(m => !m.IsSystemMessage).ImagePath);
            while (vm.IsResponding)
            {
                await Task.Delay(50);
            }
        }
        finally
        {
            AppGlobalSettings.OllamaHost = host;
            // Runs even when an assertion fails, after the host has been put back.
            vm.CloseCommand!.Execute(null);
        }
    });

    [Fact]
    public Task RemoveTakesTheAttachmentSelectedInTheBarAway() => app.RunOnUI(async () =>
    {
        var vm = await LoadedChat();
        var (a, b) = (TempFile(".txt", "first"u8.ToArray()), TempFile(".txt", "second"u8.ToArray()));
        await vm.TryAddStorageItem(await StorageFile.GetFileFromPathAsync(a));
        await vm.TryAddStorageItem(await StorageFile.GetFileFromPathAsync(b));
        // Builds the bar for this view model and finds the single ListView inside its root
        // StackPanel. Selecting an item there is what enables RemoveSelectedCommand.
        var list = ((StackPanel)new ChatAttachmentsBar(vm).Content).Children.OfType<ListView>().Single();
        var session = vm.SessionID;

        list.SelectedItems.Add(vm.Files[0]);
        Assert.True(vm.RemoveSelectedCommand!.CanExecute(null));
        vm.RemoveSelectedCommand.Execute(null);

        Assert.Equal(b, vm.Files.Single().File.FullName);
        // Removing an attachment is expected to start a new session ID.
        Assert.NotEqual(session, vm.SessionID);
    });

    [Fact]
    public Task WithOllamaRagTheAppsSearchServerAnswersTheTextAndTheBestLines() => app.RunOnUI(async () =>
    {
        var vm = await LoadedChat();
        var txt = TempFile(".txt", "apples are red\nthe sky is blue\ngrass is green"u8.ToArray());
        var port = AppGlobalSettings.RagServerPort;
        AppGlobalSettings.UseOllamaRag = true;
        // The app's RAG server is given a free port; the old port is restored in finally.
        AppGlobalSettings.RagServerPort = AppFixture.FreePort();
        try
        {
            await Attach(vm, txt);
            using var http = new HttpClient();
            // The query carries the escaped file path, a fresh GUID for fs and the escaped temp
            // folder; the question is appended after q=.
            var search = $"{RagHttpStartServerMini.Instance.Host}/api/rag/search?f={Uri.EscapeDataString(txt)}&e=m&fs={Guid.NewGuid():N}" +
                         $"&r={Uri.EscapeDataString(Path.GetTempPath())}&q=";
            // "[COMMAND_GETALL]" as the question returns the whole file as a single hit, equal to
            // the file's text.
            var all = (await http.GetStringAsync(search + "[COMMAND_GETALL]")).FromJSONObject<SearchHit[]>();
            Assert.Equal(File.ReadAllText(txt), all.Single().Text);
            var best = (await http.GetStringAsync(search + Uri.EscapeDataString("what colour is the sky"))).FromJSONObject<SearchHit[]>();
            // For a question about the sky, the matching line must be ranked first among the three
            // lines.
            Assert.Equal("the sky is blue", best[0].Text);
        }
        finally
        {
            AppGlobalSettings.UseOllamaRag = false;
            AppGlobalSettings.RagServerPort = port;
        }
    });
}
