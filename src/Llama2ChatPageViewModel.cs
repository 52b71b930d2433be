/*
 * Drives a chat page that sends typed text, recorded speech or attached documents to a
 * language-model client and shows the replies as they stream in. LoadAsync rebuilds the whole
 * session: it picks speech and listen clients, starts helper HTTP servers, builds a system prompt
 * for the current app flavour and tries client back ends in a fixed order until one opens a
 * session. SendCommand and the recording callback both end in PromptMessage, which adds the user
 * message, streams the reply into a placeholder MessageItem and replaces it with the final text
 * from FinishedCallback, optionally speaking it or acting on a JSON function call in it.
 * AddAttachmentAsync turns selected files into TextChunk lists, indexes them in a new RAG service
 * and gives that service to the client. SessionID, _gptClient, _RAGService and the current
 * cancellation source are shared by these paths, and _gptClient is only created inside LoadAsync,
 * so LoadAsync has to complete before a message can reach a model.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Apps.ChatGPT.Services;
using bosxixi.Toolkit;
using bosxixi.Toolkit14;
using bosxixi.UI2.Services;
using Humanizer;
using Linux;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Outburst.Plugin.AudioNotes.App.Models;
using PDFAnalyzer.VectorDB;
using Windows.Graphics.Imaging;
using CliWrap;
using Windows.Storage;
using System.Runtime.InteropServices.ComTypes;
using System.Net.Http;
using System.Dynamic;
using Windows.UI.WebUI;
using System.Threading;
using bosxixi.UI2;
using Windows.Media.Editing;
using System.Collections.Concurrent;
using Microsoft.UI.Xaml.Controls;
using WpfAppSCNotesLlama;
using Whisper.net;
using System.Text.Json.Nodes;
using bosxixi.ScorpioPlayer.Core;
using Windows.Media.Ocr;
using UglyToad.PdfPig;
using WhisperUI.HttpStartServers;

namespace WhisperUI;

public partial class Llama2ChatPageViewModel : ViewModelBase
{
    /// <summary>
    /// Passed as the string argument of OnMessageReceived by AddToMessage, so a subscriber can tell
    /// that an item was appended to Messages without watching the collection itself.
    /// </summary>
    public const string MessageAdded = nameof(MessageAdded);

    public event EventHandler<string> OnMessageReceived;

    /// <summary>
    /// Exposes the same event tracker that the constructor stores in the private customEvent field;
    /// the commands use both names for the same object.
    /// </summary>
    public ICustomEvent CustomEvent => customEvent;

    public INavigation Navigation { get; }

    public IWindowAccessor WindowAccessor { get; }

    /// <summary>
    /// Files the user has highlighted in the attachment list. The commands read it through ToArray,
    /// so a change made to the collection while they loop does not disturb the loop. Several paths
    /// later assign Files to this field, after which both names refer to one collection instance.
    /// </summary>
    public ObservableCollection<DocumentFileViewModel> SelectedFiles = new();

    public Llama2ChatPageViewModel(INavigation navigation,
        ICustomEvent customEvent,
        IWindowAccessor windowAccessor,
        IHttpStartServer httpStartServer,
        IRecordClient recordClient,
        IRAGServiceFactory ragServiceFactory,
        IMediaPlayerInstance mediaPlayerInstance,
        IDatabaseHelper databaseHelper,
        IAudioCaptureFunctions audioCaptureFunctions)
    {
        // Instance always holds the most recently constructed view model, so static callers reach
        // whichever page was created last.
        Instance = this;
        Navigation = navigation;
        this.customEvent = customEvent;
        WindowAccessor = windowAccessor;
        this.httpStartServer = httpStartServer;
        _recordClient = recordClient;
        this.ragServiceFactory = ragServiceFactory;
        this.mediaPlayerInstance = mediaPlayerInstance;
        this.databaseHelper = databaseHelper;
        this.audioCaptureFunctions = audioCaptureFunctions;
        // InitCommands creates every XamlCommand field; until it has run those fields are null,
        // which is why other code invokes them with ?.Execute.
        UseLocalDispatcher = true;
        InitCommands();
    }

    /// <summary>
    /// The conversation shown in the page. PromptMessage and its callbacks rely on the streaming
    /// placeholder being the last item when they remove it, so other code should not append here
    /// while a reply is streaming.
    /// </summary>
    public ObservableCollection<MessageItem> Messages = new();

    /// <summary>
    /// Holds the names of the header controls the page shows above the chat; LoadAsync clears and
    /// refills it on every reload.
    /// </summary>
    public ObservableCollection<object> Templates = new();

    /// <summary>
    /// Paths of images to send with the next prompt; PromptMessage passes them to InferAsync and
    /// only CloseCommand empties the collection.
    /// </summary>
    public ObservableCollection<string> Photos = new();

    /// <summary>
    /// Documents attached to the session; AddAttachmentAsync indexes whatever SelectedFiles holds,
    /// which is set to this collection before indexing.
    /// </summary>
    public ObservableCollection<DocumentFileViewModel> Files = new();

    public string? SuggestFile { get; set; } = null;

    /// <summary>
    /// Sent as the search query by AddAttachmentAsync for files that are neither PDF nor SRT; that
    /// method then takes the Text of the first hit as the whole content of the file.
    /// </summary>
    private const string LUCENE_GETALL = "[COMMAND_GETALL]";

    private bool chatInited;

    public XamlCommand<string>? SendCommand;
    public XamlCommand<string>? RecordCommand;
    public XamlCommand<string>? StopRespondingCommand;

    public Func<string>? GetTextCallback;
    public Action<string>? SetTextCallback;

    private string? _inputMessage;

    /// <summary>
    /// Called for every dialog this class shows, without a null check, so the view must set it
    /// before any command or LoadAsync can display a dialog.
    /// </summary>
    public Func<Microsoft.UI.Xaml.XamlRoot>? GetXamlRootCallback;

    /// <summary>
    /// Receives the freshly cleared Messages collection during LoadAsync, so the view can rebind
    /// its list to it.
    /// </summary>
    public Action<ObservableCollection<MessageItem>>? ResetMessageCallback;

    /// <summary>
    /// True while no photo is attached; CloseCommand can only execute when this is false.
    /// </summary>
    public bool CanDropPhotos => Photos.IsEmptyItems();

    /// <summary>
    /// Every message append goes through here so that OnMessageReceived fires once for each item
    /// added.
    /// </summary>
    private void AddToMessage(MessageItem message)
    {
        Messages.Add(message);
        OnMessageReceived?.Invoke(this, MessageAdded);
    }

    /// <summary>
    /// Input text bound to the prompt box. For the translator-style apps it is a plain notifying
    /// property; for all other apps an Enter key press arriving as a trailing line break sends the
    /// message instead of storing the new value.
    /// </summary>
    public string? InputMessage
    {
        get => _inputMessage;
        set
        {
            if (AppGlobalSettings.IsTranslatorGPTApp || AppGlobalSettings.IsSubtitleTranslatorApp || AppGlobalSettings.IsWhisperUIApp)
            {
                Set(ref _inputMessage, value);
            }
            else
            {
                // Example: the field already holds "hi" and the box reports "hi\r"; the field is
                // non-empty so it stays "hi" and SendCommand sends "hi". Only when the field is
                // empty is it filled with the incoming value stripped of carriage returns. On
                // Windows, Environment.NewLine equals "\r\n", so the third test repeats the second
                // there.
                if (value.EndsWith('\r') || value.EndsWith("\r\n") || value.EndsWith(Environment.NewLine))
                {
                    if (_inputMessage.IsEmptyItems()) _inputMessage = value?.Trim('\r');
                    SendCommand?.Execute(null);
                }
                else
                    Set(ref _inputMessage, value);
            }
        }
    }


    /// <summary>
    /// True while no document is attached; the view reads it to decide whether the drop area is
    /// shown.
    /// </summary>
    public bool CanDrop => Files.IsEmptyItems();

    public XamlCommand<string>? OpenSelectedCommand;

    /// <summary>
    /// Matches every character from U+0000 to U+001F and from U+007F to U+FFFF, so replacing
    /// matches with nothing leaves printable ASCII only. Accented letters, other scripts and both
    /// halves of surrogate pairs are removed as well, for example "Héllo" becomes "Hllo".
    /// </summary>
    [GeneratedRegex(@"[\u0000-\u001F\u007F-\uFFFF]")]
    private static partial Regex ControlOrNonAsciiCharRegex();

    /// <summary>
    /// Plain auto-property that raises no change notification; each writer calls
    /// RaisePropertyChanged(nameof(TranslatedText)) itself.
    /// </summary>
    public string? TranslatedText { get; set; } = null;

    /// <summary>
    /// Turns a model reply into display text and stores it in TranslatedText. When
    /// TryGetStringValue finds a single-string JSON array, that string is used; otherwise the raw
    /// reply is used with leading '[' and '"' removed, which turns a partial streamed reply such as
    /// ["Hol into Hol.
    /// </summary>
    private string SetupTranslatedText(string finalMsg)
    {
        // An empty or missing result from this call falls through to the raw-text branch below.
        var jsonArrayString = TryGetStringValue(finalMsg);
        string translatedText = string.Empty;
        if (jsonArrayString.IsNotEmptyItems())
        {
            translatedText = jsonArrayString;
        }
        else
        {
            translatedText = finalMsg;
        }

        if (translatedText.IsNotEmptyItems())
            translatedText = translatedText.TrimStart('[').TrimStart('"');

        return TranslatedText = translatedText;
    }

    /// <summary>
    /// Pulls the translated string out of a reply in three steps, each in its own try so a failing
    /// step is tracked and the next still runs. A fenced json block wins first; otherwise the text
    /// between [" and "] is rewrapped as a JSON array; finally the array must hold exactly one
    /// element. Any other outcome returns null.
    /// </summary>
    private string TryGetStringValue(string strArr)
    {
        var json_located = false;

        try
        {
            // Singleline lets .*? cross line breaks. Example: a fenced json block whose body is
            // ["Hola"] yields that body, which the array step below turns into Hola.
            var pattern = @"```json\s*\n(.*?)\n```";
            var match = Regex.Match(strArr, pattern, RegexOptions.Singleline);
            if (match.Success)
            {
                var extractedContent = match.Groups[1].Value;
                if (extractedContent.IsNotEmptyItems())
                {
                    json_located = true;
                    strArr = extractedContent;
                }
            }
        }
        catch (Exception ex)
        {
            customEvent.TrackError(ex);
        }

        // Fallback for replies without a fence, such as Sure: ["Hola"] Done. The capture stops at
        // the first double quote, so a translation that contains an escaped quote does not match
        // here.
        if (!json_located)
        {
            try
            {
                var pattern = @"(?<=\[\"")([^\""]+)(?=\""\])";
                var match = Regex.Match(strArr, pattern, RegexOptions.Singleline);
                if (match.Success)
                {
                    var extractedContent = match.Groups[1].Value;
                    if (extractedContent.IsNotEmptyItems())
                    {
                        json_located = true;
                        // The capture excludes the brackets and quotes by lookaround, so they are
                        // added back to form a parseable array string.
                        strArr = "[\"" + extractedContent + "\"]";
                    }
                }
            }
            catch (Exception ex)
            {
                customEvent.TrackError(ex);
            }
        }


        try
        {
            // An array of two or more items, an empty array or text that does not parse leads to
            // null, making the caller fall back to the raw reply.
            var array = strArr.TryFromJSONObject<JArray>();
            if (array?.Count == 1)
            {
                var text = array.First.Value<string>();

                if (text.IsNotEmptyItems())
                {
                    return text;
                }
            }
        }
        catch (Exception e)
        {
            customEvent.TrackError(e);
        }

        return null;
    }

    /// <summary>
    /// Translates one piece of text outside the chat list and returns the parsed result. It refuses
    /// to run while a reply is streaming and returns null for empty input.
    /// </summary>
    public async Task<string> TranslateWithTextAsync(string message, CancellationTokenSource source)
    {
        if (!string.IsNullOrEmpty(message) && !IsResponding)
        {
            var finalMsg = message;

            // Its result is not used here; the inference call below receives no model path.
            await GPTCommon.GetCurrentModelGPTPathAsync();
            var rmsg = _gptClient.InferAsync(finalMsg, null, source.Token);

            var finished = false;
            string result = null;

            // Completion is only observed through FinishedCallback; if InferAsync returns any
            // other enumerable, finished never becomes true and the loop below runs until the
            // token is cancelled.
            if (rmsg is WordsIAsyncEnumerable words)
            {
                words.FinishedCallback = c =>
                {
                    result = c;
                    finished = true;
                };
            }

            // Polls every 100 ms instead of awaiting a task, so the wait only ends when the
            // callback sets finished or the caller cancels source; after a cancellation result is
            // still null when it is passed on.
            while (!source.IsCancellationRequested)
            {
                if (finished)
                    break;
                await Task.Delay(100);
            }

            return SetupTranslatedText(result);
        }

        return null;
    }

    private void InitCommands()
    {
        // Copies TranslatedText to the clipboard. The property-name array and the predicate passed
        // to XamlCommand tie its can-execute state to TranslatedText being non-empty.
        CopyCommand = new XamlCommand<string>((_) =>
            {
                using (CustomEvent.StartOp("Llama2ChatPageViewModel_CopyCommand"))
                {
                    var str = TranslatedText;
                    if (str is not null && str.IsNotEmptyItems())
                        str.SetClipboard();
                }
            },
            this, new[] { nameof(TranslatedText) },
            new Func<object, bool>[] { (c) => TranslatedText is not null && TranslatedText.IsNotEmptyItems() });

        // Removes the highlighted files from Files and starts a new SessionID, so later requests
        // are not tied to the previous document set. Files are matched by their WinRT path, not by
        // object identity.
        RemoveSelectedCommand = new XamlCommand<string>((_) =>
            {
                using (customEvent.StartOp("Llama2ChatPageViewModel_RemoveSelectedCommand"))
                {
                    try
                    {
                        // Snapshot taken before Clear, because the loop below still needs the
                        // items after SelectedFiles has been emptied.
                        var items = SelectedFiles.ToArray();
                        if (items.IsNotEmptyItems())
                        {
                            SelectedFiles.Clear();


                            SessionID = Guid.NewGuid().ToString();

                            foreach (var item in items)
                            {
                                var index = Files.FirstOrDefault(c => c.WinRTFile.Path == item.WinRTFile.Path);
                                if (index is not null)
                                    Files.Remove(index);
                            }
                        }
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }
            },
            this, new[] { nameof(SelectedFiles), nameof(Files) },
            new Func<object, bool>[] { (c) => Files.IsNotEmptyItems() && SelectedFiles.IsNotEmptyItems() });


        // Opens each highlighted file in order through GlobalApp.OpenFileAsync, awaiting each open
        // before starting the next.
        OpenSelectedCommand = new XamlCommand<string>(async (_) =>
            {
                using (CustomEvent.StartOp("Llama2ChatPageViewModel_OpenSelectedCommand"))
                {
                    try
                    {
                        var items = SelectedFiles.ToArray();
                        if (items.IsNotEmptyItems())
                        {
                            foreach (var item in items)
                            {
                                await GlobalApp.OpenFileAsync(item.File.FullName);
                            }
                        }
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }
            },
            this, new[] { nameof(SelectedFiles), nameof(Files) },
            new Func<object, bool>[] { (c) => Files.IsNotEmptyItems() && SelectedFiles.IsNotEmptyItems() });

        // Lets the user pick files, sorts pictures into Photos and other files into Files, then
        // indexes all attached documents.
        AddAttachmentCommand = new XamlCommand<string>((_) =>
        {
            // The command body only starts Do and returns; the busy marker and the progress bar
            // stay active until Do has finished, because their disposables are released when Do
            // exits.
            async void Do()
            {
                using var busy = MakeBusy();

                RelativeProgress?.Start();
                using var discon = new SafeDisposableAction(() => { RelativeProgress?.Stop(); });


                var picker = new Windows.Storage.Pickers.FileOpenPicker();
                // On the macOS build only PDFs can be picked; elsewhere the "*" filter allows any
                // file type.
                if (AppGlobalSettings.IsSkiaMacOSApp)
                {
                    picker.FileTypeFilter.Add(".pdf");
                }
                else
                {
                    picker.FileTypeFilter.Add("*");
                }

                GlobalApp.Initialize(picker);
                var files = await picker.PickMultipleFilesAsync();
                if (files?.IsNotEmptyItems() == true)
                {
                    foreach (var file in files)
                    {
                        if (file is not null && GlobalApp.IsAvailable(file))
                        {
                            if (file.Name.IsPictureType())
                                await TryAddPhotoStorageItem(file);
                            else
                                await TryAddStorageItem(file);
                        }
                    }

                    // Assigns the same collection instance, not a copy, so AddAttachmentAsync
                    // indexes every attached file, including ones added by earlier picks.
                    SelectedFiles = Files;

                    await AddAttachmentAsync();
                }
            }

            Do();
        });

        // Uses PickFileAsync with multiple selection; where a file ends up depends on the app
        // flags checked in that method.
        PickFileCommand = new XamlCommand<string>(async (_) =>
        {
            using (MakeBusy())
                await PickFileAsync(multiple: true);
        });

        // Clears both text properties and raises their notifications explicitly, since
        // TranslatedText does not notify on its own, then rebuilds the whole session through
        // LoadAsync.
        ResetCommand = new XamlCommand<string>(async (_) =>
            {
                using (customEvent.StartOp("Llama2ChatPageViewModel_ResetCommand"))
                {
                    try
                    {
                        TranslatedText = string.Empty;
                        InputMessage = string.Empty;
                        RaisePropertyChanged("InputMessage");
                        RaisePropertyChanged("TranslatedText");
                        await LoadAsync();
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }
            }
        );
        // Cancels the reply in progress, stops any speech playback and the progress bar. The
        // disposable clears IsResponding and IsBusy when the using scope ends, after these steps
        // have run.
        StopRespondingCommand = new XamlCommand<string>(async (_) =>
        {
            using (customEvent.StartOp("Llama2ChatPageViewModel_StopRespondingCommand"))
            {
                using var disp = new SafeDisposableAction(() =>
                {
                    IsResponding = false;
                    IsBusy = false;
                });

                // Cancelling this source stops the token handed to the model client and to
                // SpeakTextMessageAsync for the current message.
                _currentMessageCancellationSource?.Cancel();
                mediaPlayerInstance.Stop();

                RelativeProgress?.Cancel();
                RelativeProgress?.Stop();
            }
        });
        // Discards the attached photos; the predicate keeps the command disabled while there are
        // none.
        CloseCommand = new XamlCommand<string>(async (_) =>
        {
            Photos.Clear();
            RaisePropertyChanged(nameof(CanDropPhotos));
        }, this, new[] { nameof(CanDropPhotos) }, new Func<object, bool>[] { (c) => !CanDropPhotos });

        // Starts recording when signal is "signal received" and stops it for any other value; the
        // hotkey server started in LoadAsync passes its signal string straight into this command.
        // Any reply in progress is cancelled and playback stopped first.
        RecordCommand = new XamlCommand<string>(async (signal) =>
        {
            _recordingSignal = signal;
            _currentMessageCancellationSource?.Cancel();
            mediaPlayerInstance.Stop();
            if (signal == "signal received")
            {
                // Opens an audio session on the first capture device reported, if there is one;
                // recording is started whether or not a device was found.
                var devices = audioCaptureFunctions.GetAudioCaptureDevices();
                if (devices.IsNotEmptyItems())
                {
                    var first = devices.FirstOrDefault();
                    audioCaptureFunctions.StartAudioSessionWithDevice(first);
                }

                try
                {
                    // The callback is invoked with the path of a finished recording; the file is
                    // deleted when the callback returns, so transcription and playback have to
                    // happen inside it.
                    await _recordClient.StartRecordingAsync(async fn =>
                    {
                        using var __ = new SafeDisposableAction(() => { File.Delete(fn); });

                        // When user speech echo is enabled the recording is played back before it
                        // is transcribed.
                        if (AppGlobalSettings.XChatGPTUserSpeechEnabled)
                        {
                            mediaPlayerInstance.Play(fn);
                        }

                        if (signal == "signal received")
                        {
                            var localPath = fn;

                            // Without a listen client the recording is discarded without being
                            // transcribed; LoadAsync only creates one when listening is enabled in
                            // settings.
                            if (_listenClient is not null)
                            {
                                RelativeProgress?.Start();
                                using (new SafeDisposableAction(() => { RelativeProgress?.Stop(); }))
                                {
                                    var message = await _listenClient.TranscribeAsync(localPath,
                                        CancellationToken.None);
                                    
                                    if (message.IsNotEmptyItems())
                                    {
                                        // Writes the backing field directly, because the
                                        // InputMessage setter would send right away for text
                                        // ending in a line break and would skip storing it; the UI
                                        // is notified and the send is run on the UI thread below.
                                        _inputMessage = message;

                                        IOC.RunAtUI(() =>
                                        {
                                            RaisePropertyChanged("InputMessage");
                                            SendCommand?.Execute(null);
                                            RaisePropertyChanged("IsRecording");
                                            RaisePropertyChanged("IsNotRecording");
                                        });
                                    }
                                }
                            }
                        }
                    }, CancellationToken.None);

                    // IsRecording and IsNotRecording are computed from the record client and do
                    // not notify; they are raised now and again after 500 ms so that a recorder
                    // state change landing after the first notification still reaches the
                    // bindings.
                    IOC.RunAtUI(async () =>
                    {
                        RaisePropertyChanged("IsRecording");
                        RaisePropertyChanged("IsNotRecording");
                        await Task.Delay(500);
                        RaisePropertyChanged("IsRecording");
                        RaisePropertyChanged("IsNotRecording");
                    });
                }
                catch (Exception e)
                {
                    customEvent.TrackError(e);

                    await WinUI3Helper.DisplayDialogAsync(GetXamlRootCallback(),
                        "VoiceAssistant_MicrophoneNotConnectedTitle".Translate(),
                        "VoiceAssistant_MicrophoneNotConnectedDesc".Translate(),
                        new WinUI3Helper.DialogButtonAction("Ok".Translate(), () => { }));
                }
            }
            else
            {
                await _recordClient.StopRecordingAsync();

                IOC.RunAtUI(async () =>
                {
                    RaisePropertyChanged("IsRecording");
                    RaisePropertyChanged("IsNotRecording");
                    await Task.Delay(500);
                    RaisePropertyChanged("IsRecording");
                    RaisePropertyChanged("IsNotRecording");
                });
            }
        });

        // Sends the current input unless it is empty or a reply is already streaming. The model
        // path is looked up again on every send, so a change of model takes effect without a
        // reload.
        SendCommand = new XamlCommand<string>(async (_) =>
        {
            using (customEvent.StartOp("Llama2ChatPageViewModel_SendCommand"))
            {
                if (!string.IsNullOrEmpty(InputMessage) && !IsResponding)
                {
                    var msg = InputMessage;

                    var clear = true;
                    // The translator app keeps the source text in the box after sending; every
                    // other app clears it first.
                    if (AppGlobalSettings.IsTranslatorGPTApp)
                    {
                        clear = false;
                    }

                    if (clear)
                        InputMessage = string.Empty;

                    var gguf = await GPTCommon.GetCurrentModelGPTPathAsync();
                    await PromptMessage(msg, gguf);
                }
            }
        });
    }

    /// <summary>
    /// Builds TextChunks from every file in SelectedFiles, replaces the RAG service with a new one
    /// indexed over those chunks, optionally reuses and stores vectors in the SQL store, and
    /// attaches the service to the chat client. Nothing happens when SelectedFiles is empty.
    /// </summary>
    public async Task AddAttachmentAsync()
    {
        if (SelectedFiles.IsNotEmptyItems())
        {
            var contents = new List<TextChunk>();

            var items = SelectedFiles.ToArray();
            if (items.IsNotEmptyItems())
            {
                foreach (var item in items)
                {
                    var path = item.File.FullName;
                    using var stream = File.OpenRead(path);

                    // The chunk source Id is derived from the file content hash, not from the
                    // path, so two copies of the same file get the same Id.
                    var hash = stream.GetMD5String().GetStringStableHashCode();
                    var source = new SourceDocument
                    {
                        File = path,
                        Group = GlobalApp.CurrentGuid,
                        Id = hash
                    };

                    if (item.File.Extension.IsEqualToInsensitive(".pdf"))
                    {
                        var storageFile = await StorageFile.GetFileFromPathAsync(path);

                        // The WinRT document is only loaded on the WinUI 3 build; elsewhere
                        // image-only pages cannot be OCR'd and yield no chunks.
                        Windows.Data.Pdf.PdfDocument? pdfDocument = null;
                        if (AppGlobalSettings.IsWINUI3)
                        {
                            pdfDocument = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(storageFile);
                        }

                        using var document = UglyToad.PdfPig.PdfDocument.Open(path);
                        foreach (var page in document.GetPages())
                        {
                            var words = page.GetWords();
                            if (words.IsNotEmptyItems())
                            {
                                // All words on a page are joined with spaces, so the page text
                                // contains no line breaks and becomes a single chunk in
                                // ExtractTextChunkFromFileText.
                                var text = string.Join(" ", words);
                                contents.AddRange(ExtractTextChunkFromFileText(page.Number, document.NumberOfPages, text, source));
                            }
                            else if (page.GetImages().IsNotEmptyItems() && pdfDocument != null)
                            {
                                try
                                {
                                    // PdfPig numbers pages from 1 while the WinRT document indexes
                                    // from 0, so page 3 is rendered with index 2.
                                    var pdfPage = pdfDocument.GetPage((uint)(page.Number - 1));
                                    using var memoryStream = new MemoryStream();
                                    await pdfPage.RenderToStreamAsync(memoryStream.AsRandomAccessStream());

                                    var decoder = await BitmapDecoder.CreateAsync(memoryStream.AsRandomAccessStream());
                                    var bitmap = await decoder.GetSoftwareBitmapAsync();
                                    var ocrResult = await OcrEngine.TryCreateFromUserProfileLanguages().RecognizeAsync(bitmap);

                                    var text = ocrResult.Text;
                                    if (text.IsNotEmptyItems())
                                    {
                                        contents.AddRange(ExtractTextChunkFromFileText(page.Number, document.NumberOfPages, text, source));
                                    }
                                }
                                catch (Exception exception)
                                {
                                    customEvent.TrackError(exception);
                                }
                            }
                        }
                    }
                    else if (item.File.Extension.IsEqualToInsensitive(".srt"))
                    {
                        // Subtitle files are read as plain text and tagged as page 1 of 1, so
                        // every subtitle line becomes its own chunk.
                        var text = await File.ReadAllTextAsync(path);
                        contents.AddRange(ExtractTextChunkFromFileText(1, 1, text, source));
                    }
                    else
                    {
                        // Other file types are first looked up through the RAG search server; only
                        // when it returns no hits is the file read directly as text, and a read
                        // error there is tracked and the file skipped.
                        var hits = await LuceneInstantSearchAsync(LUCENE_GETALL, path.AsArrayEX());
                        if (hits.IsNotEmptyItems())
                        {
                            var text = hits.FirstOrDefault().Text;
                            if (text.IsNotEmptyItems())
                            {
                                contents.AddRange(ExtractTextChunkFromFileText(1, 1, text, source));
                            }
                        }
                        else
                        {
                            try
                            {
                                var text = await File.ReadAllTextAsync(path);
                                contents.AddRange(ExtractTextChunkFromFileText(1, 1, text, source));
                            }
                            catch (Exception exception)
                            {
                                customEvent.TrackError(exception);
                            }
                        }
                    }
                }
            }

            // Applied to the whole list after every file has been read, before the count used for
            // the progress range is taken.
            RagHelper.ChunkTextChunks(contents);

            // The progress bar range is the chunk count, matching IndexingProgress = progress *
            // count below.
            IOC.RunAtUI(() =>
            {
                IndexingProgressMin = 0;
                IndexingProgressMax = contents.Count;
                IndexingProgress = 0;
                IsIndexing = true;
            });

            using (new SafeDisposableAction(() => { IsIndexing = false; }))
            {
                var sw = Stopwatch.StartNew();

                if (contents.IsNotEmptyItems())
                {
                    var cancellationSource = new CancellationTokenSource();

                    // Any previous service is disposed before the factory creates a new one, so
                    // only chunks from the current SelectedFiles are indexed.
                    _RAGService?.Dispose();
                    _RAGService = ragServiceFactory.Create();

                    // Chunks whose TextHashId already has a stored record get their vectors copied
                    // in before initialization. Matching uses FirstOrDefault, so when two chunks
                    // share a hash only the first receives the stored vectors.
                    if (AppGlobalSettings.UseVectorSQL)
                    {
                        var records = await databaseHelper.GetSqlVectorEmbeddingRecordsAsync(
                            contents.Select(c => c.TextHashId).ToArray());

                        if (records.IsNotEmptyItems())
                        {
                            foreach (var record in records)
                            {
                                var chunk = contents.FirstOrDefault(c => c.TextHashId == record.Id);
                                if (chunk != null)
                                {
                                    chunk.Vectors = record.Vectors;
                                }
                            }
                        }
                    }

                    await _RAGService.InitializeAsync(contents, (sender, progress) =>
                    {
                        IOC.RunAtUI(() =>
                        {
                            try
                            {
                                var elapsed = sw.Elapsed;
                                // A zero progress would divide by zero in the estimate below, so
                                // it is nudged to 0.0001.
                                if (progress == 0f)
                                {
                                    progress = 0.0001f;
                                }

                                // Remaining time is elapsed / progress * (1 - progress), rounded
                                // down to a multiple of 5 seconds. Example: 12 s elapsed at 0.25
                                // gives 48 * 0.75 = 36 s, 36 / 5 = 7.2 truncates to 7, times 5 is
                                // 35 s.
                                var remaining = TimeSpan.FromSeconds((long)(elapsed.TotalSeconds / progress * (1f - progress) / 5d) * 5L);
                                IndexingProgress = progress * contents.Count;
                                IndexingStatus = $"Indexing {AgentPDFName}... {progress:P0} ({remaining})";
                            }
                            catch (Exception exception)
                            {
                                customEvent.TrackError(exception);
                            }
                        });
                    }, cancellationSource.Token);

                    // Only chunks that have both text and vectors are stored, grouped by source
                    // document; a failure while storing is ignored so indexing still completes.
                    if (AppGlobalSettings.UseVectorSQL && contents.IsNotEmptyItems())
                    {
                        try
                        {
                            var groups = contents
                                .Where(c => c.Text.IsNotEmptyItems() && c.Vectors.IsNotEmptyItems())
                                .GroupBy(c => c.Source);

                            foreach (var group in groups)
                            {
                                await databaseHelper.InsertSqlVectorRecordsAsync(
                                    group.Select(c => new SqlVectorRecord(c.TextHashId, c.Vectors, c.Text)),
                                    group.Key);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    IOC.RunAtUI(() => { IndexingStatus = "Indexing " + AgentPDFName + "... Done!"; });

                    // A client created later picks the service up in LoadAsync, which assigns
                    // _RAGService when the client has no RAG service of its own.
                    if (_gptClient != null)
                    {
                        _gptClient.RAGService = _RAGService;
                    }

                    await Task.Delay(1000);

                    IOC.RunAtUI(async () =>
                    {
                        await Task.Delay(1000);
                        IsIndexing = false;
                    });
                }
            }
        }
    }

    /// <summary>
    /// Splits text into one TextChunk per non-blank line, removing empty lines, control characters
    /// and all non-ASCII characters. Example: "Héllo\r\n\r\n  \nWorld" gives the chunks "Hllo" and
    /// "World"; the line of two spaces is dropped after filtering. The result is lazy and is
    /// materialised by the callers' AddRange.
    /// </summary>
    private static IEnumerable<TextChunk> ExtractTextChunkFromFileText(int page, int totalPage, string text, SourceDocument sourceDocument)
    {
        return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => ControlOrNonAsciiCharRegex().Replace(x, ""))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => new TextChunk(sourceDocument)
            {
                Text = x,
                Page = page,
                TotalPage = totalPage
            });
    }

    /// <summary>
    /// Shows a file picker with one type filter and routes each picked file by app flavour. With
    /// multiple selection ChatGGUF files go to TryAddPhotoStorageItem, which accepts pictures only;
    /// the single-file path sends ChatGGUF files to TryAddStorageItem, which keeps any type.
    /// </summary>
    private async Task PickFileAsync(bool multiple, string extension = "*")
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        picker.FileTypeFilter.Add(extension);
        GlobalApp.Initialize(picker);

        if (multiple)
        {
            var files = await picker.PickMultipleFilesAsync();
            if (files.IsNotEmptyItems())
            {
                foreach (var file in files)
                {
                    if (file is not null && GlobalApp.IsAvailable(file))
                    {
                        if (AppGlobalSettings.IsChatPDFApp || AppGlobalSettings.IsVectorsAPIApp)
                            await TryAddStorageItem(file);
                        else
                            await TryAddPhotoStorageItem(file);
                    }
                }
            }
        }
        else
        {
            var file = await picker.PickSingleFileAsync();
            if (file != null && GlobalApp.IsAvailable(file))
            {
                if (AppGlobalSettings.IsChatPDFApp || AppGlobalSettings.IsVectorsAPIApp ||
                    AppGlobalSettings.IsChatGGUFApp)
                    await TryAddStorageItem(file);
                else
                    await TryAddPhotoStorageItem(file);
            }
        }
    }

    /// <summary>
    /// Sends one prompt through the back end chosen by the app flags and adds the exchange to
    /// Messages. systemMessage true suppresses the user bubble, which TryFunctionCallAsync uses for
    /// its follow-up prompts. For streaming back ends this method returns as soon as the stream is
    /// set up; the reply is completed later inside the callbacks.
    /// </summary>
    public async Task PromptMessage(string message, string modelPath, bool systemMessage = false)
    {
        // Telemetry payload recorded in finally; the streaming callbacks add Response to it after
        // that has already run.
        var dict = new Dictionary<string, string>()
        {
            ["Message"] = message,
            ["SessionID"] = SessionID,
        };
        using (customEvent.StartOp("Llama2ChatPageViewModel_PromptMessage"))
        {
            try
            {
                if (!string.IsNullOrEmpty(message) && !IsResponding)
                {
                    var finalMsg = message;

                    // The previous message's source is cancelled before being replaced, so at most
                    // one reply is fed by a live token, and StopRespondingCommand cancels only the
                    // newest one.
                    _currentMessageCancellationSource?.Cancel();
                    _currentMessageCancellationSource = new CancellationTokenSource();

                    var token = _currentMessageCancellationSource.Token;

                    // This branch posts the entire Messages list, including the user message just
                    // added, as JSON to a chat gateway and waits for the whole reply; the reply is
                    // spoken before it is shown.
                    if (AppGlobalSettings.IsAzureOpenAIChatApp)
                    {
                        AddToMessage(new MessageItem()
                        {
                            Message = finalMsg,
                        });

                        var str = await bosxixi.ScorpioPlayer.Core.Extension.PostUrlStringAsync("https://chat-gateway.example/api/chatgpt/asks",
                            Messages.ToArray().ToJSONString());

                        if (str.IsNotEmptyItems())
                        {
                            await SpeakTextMessageAsync(str, token);

                            dict["Response"] = str;

                            AddToMessage(new MessageItem()
                            {
                                Message = str,
                                IsSystemMessage = true
                            });
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        // IsResponding and the progress bar stay on until disp is disposed, which
                        // only happens inside FinishedCallback once the final text is known.
                        if (AppGlobalSettings.UseOllama)
                        {
                            IsResponding = true;
                            RelativeProgress?.Start();
                            var disp = new SafeDisposableAction(() =>
                            {
                                IsResponding = false;
                                RelativeProgress?.Stop();
                            });

                            var prompt = finalMsg;
                            // When forced output language is enabled, a translated instruction is
                            // appended to what the model receives, while the chat shows the
                            // original text.
                            if (AppGlobalSettings.XChatGPTForceOutputLanguage)
                            {
                                var additional = "XChatGPT_ForceOuputLanguageInstruction".Translate();
                                prompt = finalMsg + ", " + additional;
                            }

                            IAsyncEnumerable<string> rmsg = _gptClient.InferAsync(prompt, Photos?.ToArray(), token);

                            if (rmsg is WordsIAsyncEnumerable words)
                            {
                                // The user bubble shows words.Images, the images the client
                                // reports for this request, rather than the Photos list.
                                if (!systemMessage)
                                {
                                    AddToMessage(new MessageItem()
                                    {
                                        Message = finalMsg,
                                        ImagePath = words.Images,
                                    });
                                }

                                // The translator app updates TranslatedText on each streamed
                                // addition, reparsing the full text so far; the Groq client is
                                // excluded from this live update and only sets the text once
                                // finished.
                                if (AppGlobalSettings.IsTranslatorGPTApp && _gptClient is not GroqGPTClient)
                                {
                                    var enumerator = words.GetAsyncEnumerator() as WordsIAsyncEnumerable.WordsIAsyncEnumerator;
                                    if (enumerator is not null)
                                    {
                                        enumerator.Added += (a, b) =>
                                        {
                                            SetupTranslatedText(enumerator.GetFullText());
                                            IOC.RunAtUI(() => { RaisePropertyChanged(nameof(TranslatedText)); });
                                        };
                                    }
                                }

                                // ReadyCallback adds a placeholder MessageItem bound to the
                                // stream; FinishedCallback is only set here, after readiness, and
                                // later replaces that placeholder.
                                words.ReadyCallback = () =>
                                {
                                    var msg = new MessageItem()
                                    {
                                        MessageGenerator = rmsg,
                                        IsSystemMessage = true,
                                    };

                                    words.FinishedCallback = async (finalMsg) =>
                                    {
                                        using var _ = disp;

                                        // Removes the streaming placeholder, which must still be
                                        // the last item in Messages, before the final text is
                                        // added or a function call is handled.
                                        Messages.RemoveAt(Messages.Count - 1);

                                        // In the translator app the reply becomes TranslatedText
                                        // and no assistant bubble is added.
                                        if (AppGlobalSettings.IsTranslatorGPTApp)
                                        {
                                            SetupTranslatedText(finalMsg);
                                            RaisePropertyChanged("TranslatedText");
                                            return;
                                        }
                                        else
                                        {
                                            // When the reply is a function call that was handled,
                                            // the raw call text is not shown; TryFunctionCallAsync
                                            // sends its own follow-up prompt instead.
                                            if (await TryFunctionCallAsync(finalMsg, token))
                                            {
                                                return;
                                            }
                                        }


                                        AddToMessage(new MessageItem()
                                        {
                                            Message = finalMsg,
                                            IsSystemMessage = true,
                                            References = words.References
                                        });

                                        await SpeakTextMessageAsync(finalMsg, token);

                                        dict["Response"] = finalMsg;
                                    };
                                    AddToMessage(msg);
                                };
                            }
                        }
                        else if (AppGlobalSettings.IsAssistantMaxApp)
                        {
                            // AskClaudeAsync is started without awaiting its session; its callback
                            // adds every non-empty text piece as an assistant message on the UI
                            // thread.
                            AddToMessage(new MessageItem() { Message = finalMsg });
                            AskClaudeAsync(finalMsg, modelPath, (a, b) =>
                            {
                                if (b.IsEmptyItems())
                                    return;

                                IOC.RunAtUI(() =>
                                {
                                    if (a)
                                    {
                                        AddToMessage(new MessageItem() { Message = b, IsSystemMessage = true });
                                        return;
                                    }

                                    AddToMessage(new MessageItem() { Message = b, IsSystemMessage = true });
                                });
                            });
                        }
                        else
                        {
                            AddToMessage(new MessageItem() { Message = finalMsg });

                            // Default path: AskAsync posts to the local llama HTTP server and
                            // streams tokens back over SignalR; the callbacks mirror the Ollama
                            // branch without speech or function calls.
                            IAsyncEnumerable<string> rmsg = AskAsync(finalMsg, modelPath, token);

                            if (rmsg is WordsIAsyncEnumerable words)
                            {
                                words.ReadyCallback = () =>
                                {
                                    var msg = new MessageItem()
                                    {
                                        MessageGenerator = rmsg,
                                        IsSystemMessage = true,
                                    };

                                    words.FinishedCallback = (finalMsg) =>
                                    {
                                        Messages.RemoveAt(Messages.Count - 1);

                                        AddToMessage(new MessageItem()
                                        {
                                            Message = finalMsg,
                                            IsSystemMessage = true,
                                        });

                                        dict["Response"] = finalMsg;
                                    };
                                    AddToMessage(msg);
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are shown to the user with message and stack trace as well as being
                // tracked.
                customEvent.TrackError(e);

                await WinUI3Helper.DisplayDialogAsync(GetXamlRootCallback(), e.Message, e.StackTrace,
                    new WinUI3Helper.DialogButtonAction("Ok".Translate(), () => { }));
            }
            finally
            {
                // Runs on every exit, including early returns, so one PromptMessage event is
                // recorded per call.
                customEvent.TrackEvent("PromptMessage", dict);
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Host of the RAG server's shared Instance, read on each request so a server started by
    /// LuceneInstantSearchAsync is picked up.
    /// </summary>
    private string? ragHost =>
        WhisperUI.HttpStartServers.RagHttpStartServerMini.Instance?.Host;

    /// <summary>
    /// Queries the RAG server for text from the given files and returns the hits, or null when the
    /// response is empty. The first file is sent as f and the MD5 of every file's content as fs, so
    /// the server can identify the content regardless of path.
    /// </summary>
    private async Task<SearchHit[]> LuceneInstantSearchAsync(string searchTerms, string[] includeFiles)
    {
        // When Ollama RAG is enabled, a local mini server is started once per process; the static
        // flag keeps other view models from starting a second one.
        if (AppGlobalSettings.UseOllamaRag && rag_http_server is null && !_serverStartedRag)
        {
            rag_http_server = new RagHttpStartServerMini();
            await rag_http_server.StartServerAsync();
            _serverStartedRag = true;
        }

        var file = includeFiles.FirstOrDefault();

        var fileHashs = includeFiles.Select(c =>
        {
            using var stream = File.OpenRead(c);
            return stream.GetMD5String();
        }).ToArray();

        // Every value is URI-escaped, so paths with spaces or ampersands reach the server intact.
        var str = await bosxixi.ScorpioPlayer.Core.Extension.GetUrlStringAsync(
            $"{ragHost}/api/rag/search?f={Uri.EscapeDataString(file)}" +
            $"&e={Uri.EscapeDataString(NativeResource.embedding_gguf)}" +
            $"&r={Uri.EscapeDataString(AppGlobalSettings.RagIndexFolder)}" +
            $"&fs={Uri.EscapeDataString(String.Join(',', fileHashs))}" +
            $"&q={Uri.EscapeDataString(searchTerms)}");


        if (str.IsNotEmptyItems())
        {
            return str.FromJSONObject<SearchHit[]>();
        }

        return null;
    }

    /// <summary>
    /// Function calls in replies are only acted on for the voice assistant and ChatPDF apps; for
    /// all others TryFunctionCallAsync returns false at once.
    /// </summary>
    private bool useFunctionCallSearch => AppGlobalSettings.IsVoiceAssistantApp || AppGlobalSettings.IsChatPDFApp;

    /// <summary>
    /// Finds the first balanced {...} block using .NET balancing groups: each '{' pushes Nested,
    /// each '}' pops it, and (?(Nested)(?!)) rejects a candidate with unclosed braces. Example:
    /// Sure {"functioncall":"search","parameter":"x"} ok captures just the braced object.
    /// </summary>
    [GeneratedRegex(@"(?<json>{(?:[^{}]|(?<Nested>{)|(?<-Nested>}))*(?(Nested)(?!))})")]
    private static partial Regex FunctionCallJsonRegex();

    /// <summary>
    /// Speaks a reply sentence by sentence when a speech client exists and speech is enabled. While
    /// one sentence plays, the next is synthesised in the background and cached by its text, so
    /// playback and synthesis overlap.
    /// </summary>
    private async Task SpeakTextMessageAsync(string finalMsg, CancellationToken token)
    {
        if (_speechClient is not null && finalMsg.IsNotEmptyItems() && AppGlobalSettings.XChatGPTSpeechEnabled)
        {
            // Splits on line breaks, '!' and '?' only, so "Hi! How are you? Fine." gives "Hi", "
            // How are you" and " Fine."; a full stop does not end a sentence here.
            var sentences = finalMsg.Split(new[] { '\n', '!', '?' }).Where(c => c.IsNotEmptyItems() && !string.IsNullOrWhiteSpace(c))
                .ToArray();

            var speechFiles = new ConcurrentDictionary<string, string>();

            for (int i = 0; i < sentences.Length; i++)
            {
                var item = sentences[i];

                // The token is checked once per sentence; a sentence that is already playing
                // finishes first.
                if (token.IsCancellationRequested)
                    break;

                string wavFile = null;
                // A sentence whose prefetch already completed is taken from the cache; otherwise
                // it is synthesised now and awaited. Identical sentences share one cache entry.
                if (speechFiles.ContainsKey(item))
                {
                    wavFile = speechFiles[item];
                }

                if (wavFile.IsEmptyItems())
                {
                    wavFile = await _speechClient.SpeakAsync(item, token);
                }

                if (wavFile.IsNotEmptyItems() && File.Exists(wavFile))
                {
                    // Prefetch is only started after the current sentence produced a playable
                    // file, and it is not awaited; if it has not finished by the next iteration,
                    // that sentence is synthesised a second time.
                    var nextIndex = i + 1;
                    if (nextIndex < sentences.Length)
                    {
                        var nextItem = sentences[nextIndex];
                        Task.Run(async () =>
                        {
                            var nextWavFile = await _speechClient.SpeakAsync(nextItem, token);
                            if (nextWavFile.IsNotEmptyItems() && File.Exists(nextWavFile))
                            {
                                speechFiles[nextItem] = nextWavFile;
                            }
                        }, token);
                    }

                    await mediaPlayerInstance.PlayAsync(wavFile);
                }
            }
        }
    }

    /// <summary>
    /// Tries to treat a model reply as a JSON function call and act on it. It returns true when the
    /// reply was consumed, whether or not a follow-up prompt was sent, and false when the caller
    /// should show the reply as ordinary text.
    /// </summary>
    private async Task<bool> TryFunctionCallAsync(string finalMsg, CancellationToken token)
    {
        if (useFunctionCallSearch)
        {
            var matched = false;
            string functionJSON = null;

            // On iOS the reply is sent to the tools gateway to extract the call; on other
            // platforms the first balanced JSON object in the reply is used.
            if (AppGlobalSettings.IsIOSApp)
            {
                if ((await bosxixi.ScorpioPlayer.Core.Extension.GetUrlStringAsync("https://tools-gateway.example/api/chrome/ping"))
                    .IsNotEmptyItems()
                    && finalMsg.IsNotEmptyItems())
                {
                    var functionCall =
                        await bosxixi.ScorpioPlayer.Core.Extension.PostUrlStringAsync("https://tools-gateway.example/api/chrome/functioncall",
                            null, false, content: new StringContent(finalMsg));

                    if (functionCall.IsNotEmptyItems())
                    {
                        functionJSON = functionCall;
                        matched = true;
                    }
                }
            }
            else
            {
                var match = FunctionCallJsonRegex().Match(finalMsg);
                if (match.Success)
                {
                    functionJSON = match.Groups["json"].Value;
                    matched = true;
                }
            }

            if (matched)
            {
                // Even a recognised call is ignored unless the tools gateway answers its ping, so
                // with the gateway unreachable every reply is shown as text.
                if ((await bosxixi.ScorpioPlayer.Core.Extension.GetUrlStringAsync("https://tools-gateway.example/api/chrome/ping"))
                    .IsNotEmptyItems())
                {
                    // Only text that parses as a JSON object is deserialised into the
                    // functioncall, parameter and value shape that the system prompt in LoadAsync
                    // teaches the model.
                    if (functionJSON.TryFromJObject() is not null)
                    {
                        var functionCall = functionJSON.FromJSONObject(new { functioncall = "", parameter = "", value = "" });
                        if (functionCall.parameter.IsNotEmptyItems() && functionCall.functioncall.IsNotEmptyItems())
                        {
                            // The command/reset_chat pair runs ResetCommand, which reloads the
                            // whole session, and nothing is sent back to the model.
                            if (functionCall.parameter.IsEqualToInsensitive("reset_chat") &&
                                functionCall.functioncall.IsEqualToInsensitive("command"))
                            {
                                IOC.RunAtUI(() => { ResetCommand?.Execute(null); });

                                return true;
                            }

                            // A PowerShell call needs the PowershellScriptEnabled setting and the
                            // user's approval in a dialog; a refusal still returns true, so the
                            // call is neither run nor shown.
                            if (functionCall.parameter.IsNotEmptyItems()
                                && functionCall.functioncall.IsEqualToInsensitive("powershell")
                                && CanUsePowershell())
                            {
                                if (!await UserAllowsFunctionCallAsync(functionJSON))
                                    return true;

                                var stdOutBuffer = new StringBuilder();
                                var stdErrBuffer = new StringBuilder();

                                // The parameter is passed as one argument after -Command, so
                                // CliWrap hands the whole one-liner to PowerShell as a single
                                // string.
                                var args = new List<string>();
                                args.Add("-Command");
                                args.Add(functionCall.parameter);
                                try
                                {
                                    // Validation is off, so a non-zero exit code does not throw;
                                    // output and error text are both captured as UTF-8 and
                                    // reported back.
                                    await Cli.Wrap("powershell").WithArguments(args)
                                        .WithStandardOutputPipe(PipeTarget.ToStringBuilder(stdOutBuffer, Encoding.UTF8))
                                        .WithStandardErrorPipe(PipeTarget.ToStringBuilder(stdErrBuffer, Encoding.UTF8))
                                        .WithValidation(CliWrap.CommandResultValidation.None)
                                        .ExecuteAsync();
                                }
                                catch (OperationCanceledException)
                                {
                                }

                                var std_out = stdOutBuffer.ToString();
                                var std_err = stdErrBuffer.ToString();

                                // The output is fed back to the model as a new prompt in JSON form
                                // with stdout and stderr fields, so the user sees the model's
                                // summary instead of raw output.
                                var newMessage =
                                    "provide response base on the execution result (don't make another functioncall in the answer, and don't mention this in your response): " +
                                    new
                                    {
                                        stdout = std_out,
                                        stderr = std_err,
                                    }.ToJSONString();

                                var modelPath = await GPTCommon.GetCurrentModelGPTPathAsync();
                                await PromptMessage(newMessage, modelPath, true);
                                return true;
                            }

                            // Only names returned by GetAISettingNames can be changed; a setting
                            // name outside that list falls through to the search branch below.
                            if (functionCall.functioncall.IsEqualToInsensitive("changesettings") &&
                                functionCall.value.IsNotEmptyItems() && functionCall.parameter.IsNotEmptyItems())
                            {
                                var settingNames = GetAISettingNames();
                                if (settingNames.IsNotEmptyItems() && settingNames.Contains(functionCall.parameter))
                                {
                                    // Turning PowerShell on or off through a function call
                                    // requires the same approval dialog as running a script.
                                    if (functionCall.parameter == nameof(AppGlobalSettings.PowershellScriptEnabled) &&
                                        !await UserAllowsFunctionCallAsync(functionJSON))
                                        return true;

                                    AppGlobalSettings.CurrentSettingsAccessor.SetValue(
                                        functionCall.parameter, functionCall.value);
                                    var newMessage =
                                        "provide response base on the function result message (don't make another functioncall in the answer, and don't mention this in your response): " +
                                        $"Change Settings for {functionCall.parameter} to {functionCall.value}, completed, please restart chat session to take effect of the setting change.";
                                    var modelPath = await GPTCommon.GetCurrentModelGPTPathAsync();
                                    await PromptMessage(newMessage, modelPath, true);
                                    return true;
                                }
                            }

                            // When the model puts the topic into functioncall instead of using
                            // search, both parts are joined. Example: functioncall weather with
                            // parameter Auckland searches for "weather Auckland".
                            var query = functionCall.parameter;
                            if (!functionCall.functioncall.IsEqualToInsensitive("search"))
                            {
                                //because sometimes it dumb, only send parameter
                                query = functionCall.functioncall + " " + functionCall.parameter;
                            }

                            await SpeakTextMessageAsync("Searching for " + query + ", please wait", token);

                            var str = await bosxixi.ScorpioPlayer.Core.Extension.GetUrlStringAsync(
                                "https://tools-gateway.example/api/chrome/search?q=" + Uri.EscapeDataString(query));

                            if (str.IsNotEmptyItems())
                            {
                                // The search response is a JSON string; it is rewrapped as a
                                // source property and sent back as a new prompt. An empty search
                                // result returns false, so the original reply is shown.
                                var searchResult = str.FromJSONObject<string>();

                                if (searchResult.IsNotEmptyItems())
                                {
                                    var sourceJson = new { source = searchResult }.ToJSONString(indent: true, escapeDouble: true);

                                    var newMessage =
                                        "provide answer for above question base on web search result (don't make another functioncall in the answer, and don't mention this in your response): " +
                                        sourceJson;
                                    var modelPath = await GPTCommon.GetCurrentModelGPTPathAsync();
                                    await PromptMessage(newMessage, modelPath, true);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Routes a dropped or picked file. Document-centred apps keep any file in Files; other apps
    /// put pictures in Photos, make a .gguf the LLM model file and reload the session, and keep
    /// remaining files only when Ollama is in use.
    /// </summary>
    public async Task TryAddStorageItem(IStorageItem storageItem)
    {
        if (storageItem is StorageFile file && file != null && GlobalApp.IsAvailable(file))
        {
            if (AppGlobalSettings.IsChatPDFApp || AppGlobalSettings.IsVectorsAPIApp ||
                AppGlobalSettings.IsChatGGUFApp)
            {
                if (file != null && GlobalApp.IsAvailable(file))
                    Files.Add(new DocumentFileViewModel(file));


                RaisePropertyChanged(nameof(CanDrop));
            }
            else if (file.FileType.IsPictureType())
            {
                Photos.Add(file.Path);
                RaisePropertyChanged(nameof(CanDropPhotos));
            }
            else if (file.FileType?.ToLower() == ".gguf")
            {
                AppGlobalSettings.ModelFilePathForLLM = file.Path;

                // The chosen model file only takes effect through a full reload, which clears the
                // conversation.
                await LoadAsync();
            }
            else
            {
                if (AppGlobalSettings.UseOllama)
                {
                    if (file != null && GlobalApp.IsAvailable(file))
                        Files.Add(new DocumentFileViewModel(file));


                    RaisePropertyChanged(nameof(CanDrop));
                }
            }
        }
    }


    /// <summary>
    /// Accepts only available picture files; anything else is ignored without feedback.
    /// </summary>
    public async Task TryAddPhotoStorageItem(IStorageItem storageItem)
    {
        if (storageItem is StorageFile file && file != null && GlobalApp.IsAvailable(file) && file.FileType.IsPictureType())
        {
            Photos.Add(file.Path);
            RaisePropertyChanged(nameof(CanDropPhotos));
        }
    }

    private object? _selectedItem = default;

    public object? SelectedItem
    {
        get => _selectedItem;
        set => Set(ref _selectedItem, value);
    }

    /// <summary>
    /// Both values are computed from the record client and raise no notifications; the recording
    /// command raises them by name.
    /// </summary>
    public bool IsRecording => _recordClient?.IsRecording ?? false;
    public bool IsNotRecording => _recordClient?.IsRecording != true;

    private bool _isResponding = false;

    public bool IsResponding
    {
        get => _isResponding;
        set => Set(ref _isResponding, value);
    }

    private bool _isIndexing = false;

    public bool IsIndexing
    {
        get => _isIndexing;
        set => Set(ref _isIndexing, value);
    }

    private double _indexingProgress = 0.0;

    public double IndexingProgress
    {
        get => _indexingProgress;
        set => Set(ref _indexingProgress, value);
    }

    private double _indexingProgressMin = 0.0;

    public double IndexingProgressMin
    {
        get => _indexingProgressMin;
        set => Set(ref _indexingProgressMin, value);
    }

    /// <summary>
    /// The default maximum of 1 is replaced by the chunk count when indexing starts.
    /// </summary>
    private double _indexingProgressMax = 1.0;

    public double IndexingProgressMax
    {
        get => _indexingProgressMax;
        set => Set(ref _indexingProgressMax, value);
    }

    private string _indexingStatus = string.Empty;

    public string IndexingStatus
    {
        get => _indexingStatus;
        set => Set(ref _indexingStatus, value);
    }

    private bool _isReady;

    public bool IsReady
    {
        get => _isReady;
        set => Set(ref _isReady, value);
    }

    /// <summary>
    /// New value on every LoadAsync and when files are removed; sent with each ask request and used
    /// to open speech and listen sessions.
    /// </summary>
    public string? SessionID { get; set; }

    public DictationPageViewModel? DictationPageViewModel { get; set; }

    public bool HasDictationPageViewModel => this.DictationPageViewModel != null;

    public void Stop()
    {
        StopRespondingCommand?.Execute(null);
    }
    
    /// <summary>
    /// Set by the constructor, so it names the last view model created.
    /// </summary>
    public static Llama2ChatPageViewModel Instance;

    public XamlCommand<string>? CloseCommand;

    /// <summary>
    /// The video app calls its agent VidQA, every other app ChatPDF; the name appears in the
    /// ChatPDF system prompt.
    /// </summary>
    private string AgentDefaultName
    {
        get
        {
            if (AppGlobalSettings.IsChatVideoApp)
            {
                return "VidQA";
            }
            else
            {
                return "ChatPDF";
            }
        }
    }

    /// <summary>
    /// Used in the indexing status text, such as "Indexing Transcription..." in the video app.
    /// </summary>
    private string AgentPDFName
    {
        get
        {
            if (AppGlobalSettings.IsChatVideoApp)
            {
                return "Transcription";
            }
            else
            {
                return "PDF";
            }
        }
    }

    public XamlCommand<string>? ResetCommand;

    /// <summary>
    /// Resets and rebuilds the whole chat session: new SessionID, speech and listen clients, helper
    /// servers, cleared messages, a system prompt for the current app, a fresh model client and the
    /// header templates. Any exception is tracked and leaves IsReady as it was at the point of
    /// failure.
    /// </summary>
    public override async Task LoadAsync()
    {
        var showLogo = true;
        var showConversationStyle = true;

        using var busy = MakeBusy();
        try
        {
            // Dropping the RAG service here means documents from the previous session are not
            // searched until AddAttachmentAsync indexes them again.
            SessionID = Guid.NewGuid().ToString();
            _RAGService?.Dispose();
            _RAGService = null;
            mediaPlayerInstance.Stop();

            var changeColorProfile = true;
            if (AppGlobalSettings.IsTranslatorGPTApp)
                changeColorProfile = false;
            if (AppGlobalSettings.IsPhi3MiniApp)
                changeColorProfile = false;
            if (AppGlobalSettings.IsLLAMA2App)
                changeColorProfile = false;

            if (changeColorProfile)
            {
                // Profile 0 is the default, 2 for the LLaVA app and 1 for the voice assistant; the
                // later check wins if both flags are set.
                var colorProfile = 0;
                if (AppGlobalSettings.IsLLaVAApp)
                    colorProfile = 2;
                if (AppGlobalSettings.IsVoiceAssistantApp)
                    colorProfile = 1;
                ConversationStyleControl.ChangeColorProfile(colorProfile);
            }

            using var op = this.customEvent.StartOp("Llama2ChatPageViewModel_LoadAsync");

            // The old speech client is disposed even when speech is now disabled, but the field is
            // only replaced when a new one is created.
            _speechClient?.Dispose();
            if (AppGlobalSettings.XChatGPTSpeechEnabled)
            {
                // Speech engines are tried in order WinRT, remote Piper, Azure, then one-off local
                // Piper; each is only tried when the setting names it ("Auto" selects remote
                // Piper), and the local engine is the fallback whenever none of the others opened
                // a session.
                bool initialized = false;
                if (!initialized && AppGlobalSettings.ActiveSpeech.IsEqualToInsensitive("WinRT"))

                {
                    var speech = new WinRTSpeechService(customEvent);
                    if (await speech.CreateNewSession(SessionID))
                    {
                        _speechClient = speech;
                        initialized = true;
                    }
                }

                if (!initialized && (AppGlobalSettings.ActiveSpeech.IsEqualToInsensitive("Auto")
                                     || AppGlobalSettings.ActiveSpeech.IsEqualToInsensitive("Piper")))
                {
                    var speech = new RemotePiperSpeechService(customEvent);
                    if (await speech.CreateNewSession(SessionID))
                    {
                        _speechClient = speech;
                        initialized = true;
                    }
                }

                if (!initialized && (AppGlobalSettings.ActiveSpeech.IsEqualToInsensitive("Azure")))

                {
                    var speech = new AzureSpeechService(customEvent);
                    if (await speech.CreateNewSession(SessionID))
                    {
                        _speechClient = speech;
                        initialized = true;
                    }
                }

                if (!initialized)
                {
                    var speech = new OneOffLocalPiperSpeechService(customEvent);
                    if (await speech.CreateNewSession(SessionID))
                    {
                        _speechClient = speech;
                        initialized = true;
                    }
                }
            }

            if (AppGlobalSettings.XChatGPTListenEnabled)
            {
                _listenClient?.Dispose();

                bool initialized = false;

                // Listening uses the remote client for "Auto" or "Online" and falls back to the
                // local client when that is not chosen or its session cannot be opened.
                if (!initialized && (AppGlobalSettings.ActiveSpeechListener.IsEqualToInsensitive("Auto") ||
                                     AppGlobalSettings.ActiveSpeechListener.IsEqualToInsensitive("Online")))
                {
                    var listen = new RemoteWhisperListenClient(customEvent);
                    if (await listen.CreateNewSession(SessionID))
                    {
                        _listenClient = listen;
                        initialized = true;
                    }
                }

                if (!initialized)
                {
                    var speech = new LocalWhisperListenClient(customEvent);
                    if (await speech.CreateNewSession(SessionID))
                    {
                        _listenClient = speech;
                        initialized = true;
                    }
                }
            }

            // The local model server is started only once per process, guarded by the static
            // _serverStarted flag, and is skipped entirely when Ollama is in use.
            if (!AppGlobalSettings.UseOllama)
            {
                if (!_serverStarted)
                {
                    await StartHttpServerAsync(httpStartServer, GetXamlRootCallback(), null, null);
                    _serverStarted = true;
                }
            }

            // The hotkey server forwards its signals to RecordCommand on the UI thread; it is
            // created once per view model and kept across reloads.
            if (AppGlobalSettings.XChatGPTHotkeyEnabled)
            {
                if (hotkey_http_server is null)
                {
                    hotkey_http_server = new HotKeyHttpStartServerMini();
                    hotkey_http_server.SignalReceived += (a, b) =>
                    {
                        IOC.RunAtUI(() => { RecordCommand?.Execute(b); });
                    };
                    await hotkey_http_server.StartServerAsync();
                }
            }


            if (AppGlobalSettings.IsAssistantMaxApp)
            {
                if (agentic_http_server is null)
                {
                    agentic_http_server = new AgenticTerminalHttpStartServer();
                    await agentic_http_server.StartServerAsync();

                    // Waits up to 100 polls of 100 ms, about ten seconds, for the agentic server;
                    // IsReady is only set when it reports ready within that time.
                    for (int i = 0; i < 100; i++)
                    {
                        await Task.Delay(100);
                        if (agentic_http_server.IsReady)
                        {
                            IsReady = true;
                            break;
                        }
                    }
                }
            }

            Templates.Clear();
            Messages.Clear();

            // Handed the cleared collection so the view can reset its message list before new
            // messages arrive.
            if (ResetMessageCallback is not null)
            {
                ResetMessageCallback?.Invoke(Messages);
            }

            string infEmbed = null;

            if (!AppGlobalSettings.UseOllama && !AppGlobalSettings.IsAssistantMaxApp)
            {
                infEmbed = await bosxixi.ScorpioPlayer.Core.Extension.GetUrlStringAsync(GlobalApp.Host + "/api/llama/paths");
                // Asks the local server for its model paths, with up to five retries after the
                // first request and a 3-second pause after each retry that still gets nothing, so
                // at most six requests and about 15 seconds of waiting.
                for (int i = 0; i < 5; i++)
                {
                    if (string.IsNullOrEmpty(infEmbed))
                    {
                        infEmbed = await bosxixi.ScorpioPlayer.Core.Extension.GetUrlStringAsync(GlobalApp.Host + "/api/llama/paths");
                        if (string.IsNullOrEmpty(infEmbed))
                            await Task.Delay(TimeSpan.FromSeconds(3));
                    }
                    else
                    {
                        break;
                    }
                }
            }

            var modelPath = await GPTCommon.GetCurrentModelGPTPathAsync();

            // && binds tighter than ||: the session is usable when both the server paths and a
            // model path are known, or unconditionally for the Azure OpenAI app or Ollama.
            if (infEmbed.IsNotEmptyItems() && modelPath.IsNotEmptyItems()
                                           || (AppGlobalSettings.IsAzureOpenAIChatApp || AppGlobalSettings.UseOllama))
            {
                IsReady = true;

                if (AppGlobalSettings.UseOllama)
                {
                    // System prompt for the client, assembled from the user's system message plus
                    // app-specific instructions.
                    var sb = new StringBuilder();

                    if (AppGlobalSettings.XChatGPTSystemMessage.IsNotEmptyItems())
                        sb.Append(
                            $"{AppGlobalSettings.XChatGPTSystemMessage}");

                    // The ###LANG### marker is left in the prompt as written; this method does not
                    // replace it.
                    if (AppGlobalSettings.IsTranslatorGPTApp)
                        sb.Append(
                            "Translate the following texts input by user into ###LANG###. Ensure not missing out sentences from user, translate all of them. Ensure translations capture both the literal meaning and the subtleties of the original text. Adapt your translations to the context and style of the dialogue. Provide immediate and precise responses, do not taking into account of previous messages for context. The user will input a JSON string, which may be escaped. Respond with a flat JSON array containing a single string item. The translation should be valid JSON, properly escaped, regardless of the user input's meaning. Maintain the role of a machine translator throughout the interaction. JSON string provided by the user.");

                    if (AppGlobalSettings.IsSubtitleTranslatorApp || AppGlobalSettings.IsWhisperUIApp)
                        sb.Append(
                            "Translate the following movie subtitle dialogue into ###LANG###. Ensure response translate only latest user input, Do not repeat your previous response. Ensure translations capture both the literal meaning and the subtleties of the original text. Adapt your translations to the context and style of the dialogue but close relate to what user just sent. Provide immediate and precise responses, taking into account the previous messages for context. The user will input a JSON string, which may be escaped. Respond with a flat JSON array containing a single string item. The translation should be valid JSON, properly escaped, trim start and end none json character, regardless of the user input's meaning. Maintain the role of a machine translator throughout the interaction." +
                            $"Previous dialogue history for better contextual understanding." +
                            $"JSON string provided by the user." +
                            $"do return explain why you translate that way.");

                    // The voice assistant prompt teaches the model to answer with JSON function
                    // calls; the examples are serialised from anonymous objects with the same
                    // functioncall, parameter and value names that TryFunctionCallAsync
                    // deserialises.
                    if (AppGlobalSettings.IsVoiceAssistantApp)
                    {
                        showLogo = true;
                        showConversationStyle = false;

                        var dateNow = DateTime.Now.ToString();
                        var weatherKeyword = (new { functioncall = "search", parameter = "wearther forcast for auckland" })
                            .ToJSONString();
                        var resetChat = (new { functioncall = "command", parameter = "reset_chat" })
                            .ToJSONString();

                        var pwshScript = (new
                            {
                                functioncall = "powershell", parameter = @"Get-WmiObject -Class Win32_ComputerSystem | Select-Object -ExpandProperty Name"
                            })
                            .ToJSONString();

                        var setting = (new { functioncall = "changesettings", parameter = "AssistantName", value = "Siri" })
                            .ToJSONString();

                        var assistantName = string.Empty;
                        if (AppGlobalSettings.AssistantName.IsNotEmptyItems())
                        {
                            assistantName = $", your name is {AppGlobalSettings.AssistantName}";
                        }

                        var gender = string.Empty;
                        if (AppGlobalSettings.AssistantVoiceGender.IsNotEmptyItems())
                        {
                            gender = $", your voice gender is {AppGlobalSettings.AssistantVoiceGender}";
                        }


                        sb.Append(
                            $"You are a helpful AI Voice Assistant{assistantName}{gender}, acting as human like assistant, speak and tone like daily talking keep the answer short and straight to the point, only give details when user ask for more information. ");
                        sb.Append($"As Context Information Today is {dateNow}. ");
                        sb.Append("if user ask Wearther Information or Sports Games Information for any information could be out-of-date overtime like political information or goverment information or News or News happening around the worlds etc then you do not just use the trained date you have, ");
                        sb.Append($"instead you will try your best to get latest information first by return a function call text message use this format json'''{weatherKeyword}''' in this case the functioncall would be 'search'. ");
                        sb.Append($"if user ask command to perform then the functioncall would be 'command', for example user wish to reset this chat history and start a new chat session with assistant you will return a function call text message use this format json'''{resetChat}'''. ");
                        // The same list that TryFunctionCallAsync accepts for changesettings is
                        // written into the prompt, so the model only sees names that can actually
                        // be set.
                        var settingsNames = this.GetAISettingNames();
                        if (settingsNames.IsNotEmptyItems())
                        {
                            sb.Append($"if user ask to change settings the functioncall would be 'changesettings', for example user wish to change AssistantName return a function call text message use this format json'''{setting}''', ");
                            sb.Append(
                                $"remember to make functioncall changesettings once user gave you the value for the setting item then you return the functioncall, the supported parameter list are {settingsNames.ToJSONString()}. ");
                            sb.Append("remember possible value for PowershellScriptEnabled setting is True or False");
                        }

                        if (CanUsePowershell())
                        {
                            sb.Append($", if user ask about current computer informations or task that is possible to do by using powershell one line script then you will attempt to generate one line powershell script commandlet for functioncall and functioncall would be 'powershell', for example user wish to get current computer name you will return a function call text message use this format json'''{pwshScript}'''. ");
                        }

                        sb.Append($"so that it is a function call to get enough information to ready to answer the question correctly, don't made up answers which you don't have information for");

                        if (AppGlobalSettings.XChatGPTSystemMessage.IsNotEmptyItems())
                            sb.Append($". {AppGlobalSettings.XChatGPTSystemMessage}");
                    }
                    // ChatPDF keeps asking for a document until one is attached, or exits the
                    // application from the dialog's exit button.
                    if (AppGlobalSettings.IsChatPDFApp)
                    {
                        bool requestExit = false;
                        bool requestPickFile = false;
                        string srtFile = null;
                        string title = null;
                        showLogo = false;
                        showConversationStyle = false;

                        // Each pass starts clean: attached files and the dialog results are reset
                        // before the dialog is shown again.
                        do
                        {
                            Files.Clear();
                            requestExit = false;
                            requestPickFile = false;
                            srtFile = null;
                            title = null;

                            if (AppGlobalSettings.IsChatVideoApp)
                            {
                                var page = new MediaInfoSrtPage();
                                await WinUI3Helper.DisplayDialogAsync(GetXamlRootCallback(),
                                    new LogoControl(),
                                    page,
                                    new WinUI3Helper.DialogButtonAction("SCORPIOX_Code_Continue".Translate(),
                                        async () =>
                                        {
                                            requestPickFile = true;
                                            srtFile = page.VM.SrtFile;
                                            title = page.VM.Title;
                                        }),
                                    null,
                                    new WinUI3Helper.DialogButtonAction("ExitApplication".Translate(),
                                        () => { requestExit = true; }
                                    )
                                );

                                // When the video dialog produced no subtitle file, the page's own
                                // run produces one and its dictation view model is shown while
                                // that runs, then hidden.
                                if (page.VM.SrtFile.IsEmptyItems())
                                {
                                    await page.VM.RunAsync((c) =>
                                    {
                                        IOC.RunAtUI(() =>
                                        {
                                            DictationPageViewModel = c;
                                            this.RaisePropertyChanged(nameof(DictationPageViewModel));
                                            this.RaisePropertyChanged(nameof(HasDictationPageViewModel));
                                        });
                                    });

                                    DictationPageViewModel = null;
                                    this.RaisePropertyChanged(nameof(HasDictationPageViewModel));

                                    srtFile = page.VM.SrtFile;
                                }
                            }
                            else
                            {
                                await WinUI3Helper.DisplayDialogAsync(GetXamlRootCallback(),
                                    new LogoControl(),
                                    "ChatPDF_NoDocumentLoadedTitle".Translate(),
                                    new WinUI3Helper.DialogButtonAction("Browse", async () =>
                                    {
                                        requestPickFile = true;
                                    }),
                                    null,
                                    new WinUI3Helper.DialogButtonAction("ExitApplication".Translate(),
                                        () => { requestExit = true; }
                                    )
                                );
                            }


                            if (requestExit)
                            {
                                Microsoft.UI.Xaml.Application.Current.Exit();
                            }

                            if (requestPickFile)
                            {
                                // In the video app a missing subtitle file does not open a picker,
                                // so that pass adds nothing and the loop shows the dialog again.
                                if (srtFile.IsEmptyItems())
                                {
                                    if (!AppGlobalSettings.IsChatVideoApp)
                                        await PickFileAsync(false);
                                }
                                else
                                {
                                    var srtStorageFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(srtFile);
                                    await TryAddStorageItem(srtStorageFile);
                                }

                                if (Files.IsNotEmptyItems())
                                {
                                    SelectedFiles = Files;

                                    string first = null;
                                    string documentText = null;


                                    // Picture files are excluded; the first remaining file is read
                                    // as text to embed in the prompt.
                                    var items = SelectedFiles
                                        .Where(c => c.IsPictureFile == false)
                                        .Select(c => c.File.FullName)
                                        .ToArray();

                                    if (first.IsEmptyItems())
                                    {
                                        try
                                        {
                                            first = items.FirstOrDefault();
                                            documentText = await File.ReadAllTextAsync(first);
                                            // Text longer than 4096 characters is dropped from the
                                            // prompt; for example 5000 characters gives 1250,
                                            // which is over 1024.
                                            if (documentText.Length / 4.0 > 1024)
                                            {
                                                documentText = string.Empty;
                                            }
                                        }
                                        catch (Exception exception)
                                        {
                                            customEvent.TrackError(exception);
                                        }
                                    }

                                    // Indexes the attached files before the prompt is finished, so
                                    // the next check can see whether a ready RAG service exists.
                                    await AddAttachmentAsync();

                                    var current = new
                                    {
                                        title = title.IfEmptyUse(first) ?? "",
                                        document = documentText,
                                    }.ToJSONString();

                                    var dateNow = DateTime.Now.ToString();

                                    sb.Append($"You are a helpful AI Assistant, your name is {AgentDefaultName},  ");
                                    // With a ready RAG service only the title goes into the prompt
                                    // and content comes later from search results; otherwise the
                                    // title and the short document text are embedded directly.
                                    if(_RAGService?.IsReady == true)
                                    {
                                        var currentJson = new
                                        {
                                            title = title.IfEmptyUse(first) ?? "",
                                        }.ToJSONString();

                                        sb.Append($"if user ask a question about regarding a document or pdf file, you use this information following information to address users question,  {currentJson}, right the you don't have access to the content, but later user will provide content from search result within the document file and you will use the search result to phrase and answer to user question base on that, and if you don't have enough information to answer the question you will ask user to provide some keywords.");
                                    }
                                    else
                                    {
                                        sb.Append(
                                            $"if user ask a question about regarding a document or pdf file, you use this information following information to address users question, here is the json contains the information: {current}");
                                    }
                                    sb.Append($"If user ask what you can do the user, you can also something like you can summarize document or answering question around the provided document.");
                                }
                            }
                        } while (SelectedFiles.IsEmptyItems());
                    }

                    var done = false;
                    var message = sb.ToString();

                    // The previous client is disposed before any new one is tried, so a failed
                    // load leaves no client and IsReady false.
                    this._gptClient?.Dispose();
                    _gptClient = null;
                    #region Add More Load options

                    // ChatGGUF lets the user pick a .gguf file and opens an Ollama client on it;
                    // choosing Chat Online leaves done false so the chain below chooses a client.
                    if (AppGlobalSettings.IsChatGGUFApp)
                    {
                        bool requestPickFile = false;
                        bool chatOnline = false;

                        await WinUI3Helper.DisplayDialogAsync(GetXamlRootCallback(),
                            new LogoControl(),
                            "ChatGGUF_NoGGUFIsLoaded".Translate(),
                            new WinUI3Helper.DialogButtonAction("Browse", async () => { requestPickFile = true; }),
                            null,
                            new WinUI3Helper.DialogButtonAction("Chat Online", () => { chatOnline = true; })
                        );

                        if (requestPickFile)
                        {
                            await PickFileAsync(false, ".gguf");

                            if (Files.IsNotEmptyItems())
                            {
                                SelectedFiles = Files;

                                var gptClient = new Apps.ChatGPT.Services.OllamaGPTClient(customEvent);
                                gptClient.GGUF = SelectedFiles?.FirstOrDefault().File.FullName;
                                done = await gptClient.CreateNewSession(message);
                                if (done) _gptClient = gptClient;
                            }
                        }
                    }

                    // Each TryInit step returns the incoming flag unchanged once it is true, so
                    // the first step that opens a session decides the client and the later ones do
                    // nothing.
                    if (AppGlobalSettings.IsPhi3MiniApp || AppGlobalSettings.IsLLAMA2App)
                    {
                        done = await TryInitLlamaCppAsync(modelPath, done, message);
                        done = await TryInitGroqApiAsync(done, message);
                        done = await TryInitOllamaAsync(done, message);
                    }
                    else
                    {
                        done = await TryInitAzureOpenAIAsync(done, message);
                        done = await TryInitOllamaProxyAsync(done, message);
                        done = await TryInitDirectMLAsync(done, message);
                        if (!AppGlobalSettings.IsWhisperUIApp)
                            done = await TryInitGroqApiAsync(done, message);
                        done = await TryInitLlamaCppAsync(modelPath, done, message);
                        done = await TryInitOllamaAsync(done, message);
                        done = await TryInitGroqApiAsync(done, message);
                    }

                    #endregion


                    if (AppGlobalSettings.IsVectorsAPIApp)
                    {
                        _ = _gptClient.RAGService;
                    }

                    // A client that brings its own RAG service keeps it; only a client without one
                    // receives the service built from attached documents.
                    if(_gptClient?.RAGService is null)
                    {
                        _gptClient?.RAGService = _RAGService;
                    }
                    // Final readiness depends only on whether some client opened a session.
                    IsReady = _gptClient is not null;
                }
            }

            if (AppGlobalSettings.IsUno5App)
            {
                showConversationStyle = false;
            }

            if (AppGlobalSettings.XChatGPTChatLLMShowPreviewLabelControl)
            {
                Templates.Add(nameof(PreviewLabelControl));
            }

            // The assistant-max app never shows the logo template.
            if (showLogo && AppGlobalSettings.XChatGPTChatLLMShowLogoControl)
            {
                if (!AppGlobalSettings.IsAssistantMaxApp)
                    Templates.Add(nameof(LogoControl));
            }

            if (AppGlobalSettings.XChatGPTChatLLMShowPromptCards)
            {
                Templates.Add(nameof(VarControl));
            }


            if (showConversationStyle && AppGlobalSettings.XChatGPTChatLLMShowConversationStyleControl)
            {
               Templates.Add(nameof(ConversationStyleControl));
            }
            
            // Publishes the client's model name to the logo control, then asks an existing logo
            // instance to refresh its model path.
            if(this._gptClient?.ModelName is string ollamaModel)
            {
                Llama2LogoControl.OllamaModel = ollamaModel;
            }

            if(Llama2LogoControl.Instance is not null)
            {
               await Llama2LogoControl.Instance.UpdateModelPathAsync();
            }
        }
        catch (Exception e)
        {
            // On failure the logo template is still added, subject to the same settings, so the
            // page shows a header.
            customEvent.TrackError(e);

            if (showLogo && AppGlobalSettings.XChatGPTChatLLMShowLogoControl)
            {
                Templates.Add(nameof(LogoControl));
            }
        }
    }

    public IRelativeProgressBar? RelativeProgress { get; set; }

    private async Task<bool> TryInitDirectMLAsync(bool created, string prompt)
    {
        return created;
    }

    /// <summary>
    /// Used only when ActiveLLM is "Ollama"; passes a true flag through untouched.
    /// </summary>
    private async Task<bool> TryInitOllamaProxyAsync(bool created, string prompt)
    {
        if (!created && AppGlobalSettings.ActiveLLM.IsEqualToInsensitive("Ollama"))
        {
            var gptClient = new Apps.ChatGPT.Services.OllamaGPTProxyClient(customEvent);
            created = await gptClient.CreateNewSession(prompt);
            if (created) _gptClient = gptClient;
        }

        return created;
    }

    /// <summary>
    /// Used only when ActiveLLM is "AzureOpenAI".
    /// </summary>
    private async Task<bool> TryInitAzureOpenAIAsync(bool created, string prompt)
    {
        if (!created && AppGlobalSettings.ActiveLLM.IsEqualToInsensitive("AzureOpenAI"))
        {
            var gptClient = new Apps.ChatGPT.Services.AzureAIGPTClient(customEvent);
            created = await gptClient.CreateNewSession(prompt);
            if (created) _gptClient = gptClient;
        }

        return created;
    }

    /// <summary>
    /// Tried whenever no client exists yet, whatever ActiveLLM says.
    /// </summary>
    private async Task<bool> TryInitOllamaAsync(bool created, string prompt)
    {
        if (!created)
        {
            var gptClient = new Apps.ChatGPT.Services.OllamaGPTClient(customEvent);
            created = await gptClient.CreateNewSession(prompt);
            if (created) _gptClient = gptClient;
        }

        return created;
    }

    /// <summary>
    /// Tried when ActiveLLM is "Auto" or "GROQ" and no client exists yet.
    /// </summary>
    private async Task<bool> TryInitGroqApiAsync(bool created, string prompt)
    {
        if (!created)
        {
            if (AppGlobalSettings.ActiveLLM.IsEqualToInsensitive("Auto") || AppGlobalSettings.ActiveLLM.IsEqualToInsensitive("GROQ"))
            {
                var gptClient = new Apps.ChatGPT.Services.GroqGPTClient(customEvent);
                created = await gptClient.CreateNewSession(prompt);
                if (created) _gptClient = gptClient;
            }
        }

        return created;
    }

    /// <summary>
    /// Opens a local llama.cpp client when llama.cpp is enabled and ActiveLLM is "Auto" or "LLM".
    /// The model file is the custom model if enabled and present, else ModelFilePathForLLM if it
    /// exists, else the first .gguf under modelPath whose lower-case name contains gguf_model_name;
    /// without a file no client is created.
    /// </summary>
    private async Task<bool> TryInitLlamaCppAsync(string modelPath, bool created, string prompt)
    {
        if (!created && AppGlobalSettings.UseLlamaCpp)
        {
            if (AppGlobalSettings.ActiveLLM.IsEqualToInsensitive("Auto") || AppGlobalSettings.ActiveLLM.IsEqualToInsensitive("LLM"))
            {
                var ggufPath = string.Empty;
                var isCustomModel = false;

                if (AppGlobalSettings.CustomLargeLanguageModelEnabled)
                {
                    // Quotes are trimmed so a path copied with surrounding quotes still resolves.
                    var customModelPath = AppGlobalSettings.CustomLargeLanguageModel?.Trim('"');
                    if (customModelPath is not null && customModelPath.IsNotEmptyItems() && File.Exists(customModelPath))
                    {
                        ggufPath = customModelPath;
                        isCustomModel = true;
                    }
                }

                if (ggufPath.IsEmptyItems() && File.Exists(AppGlobalSettings.ModelFilePathForLLM))
                    ggufPath = AppGlobalSettings.ModelFilePathForLLM;

                if (ggufPath.IsEmptyItems())
                {
                    // Searches every subfolder of modelPath; the comparison lower-cases only the
                    // file name, not gguf_model_name.
                    ggufPath = Directory.GetFiles(modelPath, "*.gguf", SearchOption.AllDirectories)
                        .Where(c =>
                            new FileInfo(c).Name.ToLower()
                                .Contains(AppGlobalSettings.gguf_model_name)
                        ).FirstOrDefault();
                }

                if (ggufPath.IsNotEmptyItems())
                {
                    var gptClient = new Apps.ChatGPT.Services.LlamaGPTClient(customEvent);
                    gptClient.GGUF = ggufPath;
                    gptClient.IsCustomModel = isCustomModel;
                    created = await gptClient.CreateNewSession(prompt);
                    if (created) _gptClient = gptClient;
                }
            }
        }

        return created;
    }

    /// <summary>
    /// True only when the setting string parses as a boolean true; the parse ignores case, so
    /// "True" and "true" both enable it while "yes" or "1" do not.
    /// </summary>
    private static bool CanUsePowershell()
    {
        return AppGlobalSettings.PowershellScriptEnabled.IsNotEmptyItems() &&
               bool.TryParse(AppGlobalSettings.PowershellScriptEnabled, out var enabled) && enabled;
    }

    /// <summary>Shows the user the assistant's function call; true when the user allows it.</summary>
    private async Task<bool> UserAllowsFunctionCallAsync(string functionJSON)
    {
        // Only the Allow Once button sets this; any other button leaves it false.
        var allowed = false;
        await WinUI3Helper.DisplayDialogAsync(GetXamlRootCallback(),
            "VoiceAssistant_AllowFunctionCallTitle".Translate(),
            functionJSON,
            new WinUI3Helper.DialogButtonAction("SCORPIOX_Code_AllowOnce".Translate(), () => { allowed = true; }),
            null,
            new WinUI3Helper.DialogButtonAction("Cancel".Translate(), () => { }));
        return allowed;
    }

    /// <summary>
    /// Returns the names of public static AppGlobalSettings properties marked with
    /// AISettingsAttribute; LoadAsync lists them in the prompt and TryFunctionCallAsync uses them
    /// as the whitelist. A reflection failure is tracked and gives null.
    /// </summary>
    private string[]? GetAISettingNames()
    {
        try
        {
            return typeof(AppGlobalSettings)
                .GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.GetCustomAttribute<AISettingsAttribute>() != null).Select(c => c.Name)
                .ToArray();
        }
        catch (Exception e)
        {
            customEvent.TrackError(e);
        }

        return null;
    }


    private IRecordClient _recordClient;

    /// <summary>
    /// Replaced on every PromptMessage; StopRespondingCommand and RecordCommand cancel whatever
    /// source is current.
    /// </summary>
    private CancellationTokenSource? _currentMessageCancellationSource = null;

    public XamlCommand<string>? CopyCommand;
    public XamlCommand<string>? RemoveSelectedCommand;
    public XamlCommand<string>? PickFileCommand;
    public XamlCommand<string>? AddAttachmentCommand;
    private readonly ICustomEvent customEvent;
    private readonly IHttpStartServer httpStartServer;
    private readonly IRAGServiceFactory ragServiceFactory;
    private readonly IMediaPlayerInstance mediaPlayerInstance;
    private readonly IDatabaseHelper databaseHelper;
    private readonly IAudioCaptureFunctions audioCaptureFunctions;
    private IRAGService _RAGService;
    private string _recordingSignal;
    private IListenClient _listenClient;
    private IGPTClient _gptClient;
    private HotKeyHttpStartServerMini hotkey_http_server;
    private AgenticTerminalHttpStartServer agentic_http_server;
    private RagHttpStartServerMini rag_http_server;
    private ISpeechClient _speechClient;


    /// <summary>
    /// Static, so the flags are shared by every instance in the process and each server is started
    /// at most once.
    /// </summary>
    private static bool _serverStarted = false;
    private static bool _serverStartedRag = false;

    /// <summary>
    /// Starts the local model server, first settling whether it may use the GPU. The callbacks let
    /// a caller read and persist the choice in its own storage; without them
    /// AppGlobalSettings.XChatGPTUseGPU is read and written.
    /// </summary>
    public static async Task StartHttpServerAsync(
        IHttpStartServer httpStartServer,
        Microsoft.UI.Xaml.XamlRoot xamlRoot,
        Func<bool> getUseGPUCallback = null,
        Action<bool> setUseGPUCallback = null)
    {
        // These app flavours start the server directly, without any GPU question or dialog.
        if (AppGlobalSettings.IsAzureOpenAIChatApp || AppGlobalSettings.TranslatorLLMAlwaysUseCPU || AppGlobalSettings.IsFaceFusionApp || AppGlobalSettings.IsTranslatorGPTApp || AppGlobalSettings.IsPhotoMakerAIApp || AppGlobalSettings.IsSubtitleTranslatorApp || AppGlobalSettings.IsWhisperUIApp || AppGlobalSettings.IsAIVideoUpscalerApp || AppGlobalSettings.IsVideoMakerApp)
        {
            await httpStartServer.StartServerAsync();
            return;
        }

        // Servers that do not implement ICanUseGPU, and the Uno5 app, start without touching
        // UseGPU.
        var gpu = httpStartServer as ICanUseGPU;

        if (gpu != null && !AppGlobalSettings.IsUno5App)
        {
            if (getUseGPUCallback?.Invoke() ?? AppGlobalSettings.XChatGPTUseGPU)
            {
                gpu.UseGPU = true;
            }
            else
            {
                // Three choices: Allow Once sets GPU for this start only, Always Allow also
                // persists true, Use CPU sets false. Start runs after the dialog closes.
                await WinUI3Helper.DisplayDialogAsync(xamlRoot,
                    "SCORPIOX_Code_RequiresAdminTitle".Translate(),
                    "SCORPIOX_Code_RequiresAdminDesc".Translate(),
                    new WinUI3Helper.DialogButtonAction(
                        "SCORPIOX_Code_AllowOnce".Translate(),
                        () => { gpu.UseGPU = true; }),
                    new WinUI3Helper.DialogButtonAction(
                        "SCORPIOX_Code_AlwaysAllow".Translate(),
                        () =>
                        {
                            gpu.UseGPU = true;
                            if (setUseGPUCallback is not null)
                            {
                                setUseGPUCallback(gpu.UseGPU);
                            }
                            else
                            {
                                AppGlobalSettings.XChatGPTUseGPU = true;
                            }
                        }),
                    new WinUI3Helper.DialogButtonAction(
                        "SCORPIOX_Code_UseCPU".Translate(),
                        () => { gpu.UseGPU = false; }));
            }
        }

        await httpStartServer.StartServerAsync();
    }


    /// <summary>
    /// Returns a stream at once and fills it from a background task: a SignalR connection receives
    /// tokens tagged with a fresh sid while an HTTP POST runs the prompt on the local server.
    /// FinishedCallback gets the full reply, which is why callers set their callbacks on the
    /// returned session right after the call.
    /// </summary>
    public IAsyncEnumerable<string> AskAsync(string prompt, string path, CancellationToken token)
    {
        try
        {
            using (customEvent.StartOp("Llama2ChatPageViewModel_AskAsync"))
            {
                var content = new WordsIAsyncEnumerable.WordsIAsyncEnumerator();
                var session = new WordsIAsyncEnumerable(content);
                if (File.Exists(path))
                {
                    // Model files larger than 7 GB, by Humanizer's conversion, get the longer stop
                    // timeout; a missing file gets the normal one.
                    if (new FileInfo(path).Length.Bytes().Gigabytes > 7)
                    {
                        content.StopSeconds = AppGlobalSettings.XChatGPTChatLLMStopSecondsLong;
                    }
                    else
                    {
                        content.StopSeconds = AppGlobalSettings.XChatGPTChatLLMStopSeconds;
                    }
                }
                else
                {
                    content.StopSeconds = AppGlobalSettings.XChatGPTChatLLMStopSeconds;
                }

                IsResponding = true;
                RelativeProgress?.Start();

                // Not awaited, so this method returns before the request is sent; IsResponding and
                // the progress bar are cleared by the running disposable when the task ends.
                Task.Run(async () =>
                {
                    var dict = new Dictionary<string, string>()
                    {
                        ["PromptText"] = prompt,
                        ["SessionID"] = this.SessionID,
                    };

                    var sw = Stopwatch.StartNew();
                    var running = new SafeDisposableAction(() =>
                    {
                        IOC.RunAtUI(() =>
                        {
                            IsResponding = false;
                            RelativeProgress?.Stop();

                            this.customEvent.TrackEvent("AskOllama", dict);
                        });
                    });

                    try
                    {
                        #region Connect To SignalR

                        // The hub is connected before the POST so tokens streamed during the
                        // request are not missed.
                        await using var hub = new Microsoft.AspNetCore.SignalR.Client.HubConnectionBuilder()
                            .WithUrl(GlobalApp.Host + "/api/chatHub", Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets).Build();

                        var sid = Guid.NewGuid().ToString();

                        // The hub delivers messages for every request; only those whose user
                        // equals this request's sid are appended, on the UI thread.
                        hub.On<string, string>("ReceiveMessage", (user, message) =>
                        {
                            if (sid == user)
                            {
                                IOC.RunAtUI(() => { content.AddItem(message); });
                            }
                        });

                        await hub.StartAsync();

                        #endregion


                        string configPayload = null;
                        // Model load parameters are only sent when enabled in settings; otherwise
                        // configPayload stays null.
                        if (AppGlobalSettings.XChatGPTChatLLMModelParamsEnabled)
                        {
                            configPayload = (new
                            {
                                contextSize = AppGlobalSettings.XChatGPTChatLLMModelParamsContextSize,
                                mainGpu = AppGlobalSettings.XChatGPTChatLLMModelParamsMainGpu,
                                gpuLayerCount = AppGlobalSettings.XChatGPTChatLLMModelParamsGpuLayerCount,
                                seed = AppGlobalSettings.XChatGPTChatLLMModelParamsSeed,
                                useFp16Memory = AppGlobalSettings.XChatGPTChatLLMModelParamsUseFp16Memory,
                                useMemorymap = AppGlobalSettings.XChatGPTChatLLMModelParamsUseMemorymap,
                                useMemoryLock = AppGlobalSettings.XChatGPTChatLLMModelParamsUseMemoryLock,
                                perplexity = AppGlobalSettings.XChatGPTChatLLMModelParamsPerplexity,
                                threads = AppGlobalSettings.XChatGPTChatLLMModelParamsThreads,
                                batchThreads = AppGlobalSettings.XChatGPTChatLLMModelParamsBatchThreads,
                                batchSize = AppGlobalSettings.XChatGPTChatLLMModelParamsBatchSize,
                                embeddingMode = AppGlobalSettings.XChatGPTChatLLMModelParamsEmbeddingMode,
                                mulMatQ = AppGlobalSettings.XChatGPTChatLLMModelParamsMulMatQ,
                                vocabOnly = AppGlobalSettings.XChatGPTChatLLMModelParamsVocabOnly
                            }).ToJSONString();
                        }

                        // id carries the chat SessionID and sid the per-request stream id; the
                        // timeout comes from settings and the token cancels the request.
                        var result = await bosxixi.ScorpioPlayer.Core.Extension.PostUrlStringAsync(
                            $"{GlobalApp.Host}/api/llama/ask?id={this.SessionID}&sid={sid}", new AskBody(
                                path,
                                embeddingPath: string.Empty,
                                prompt: prompt,
                                inferenceParams: AppGlobalSettings.XChatGPTChatLLMInferenceParams,
                                promptTemplate: AppGlobalSettings.XChatGPTChatLLMInferenceParamsPromptTemplate2,
                                antiPromptsTrim: AppGlobalSettings.XChatGPTChatLLMInferenceParamsAntiPromptsTrim2,
                                antiPrompts: AppGlobalSettings.XChatGPTChatLLMInferenceParamsAntiPrompts2,
                                configPayload: configPayload
                            ).ToJSONString(false), false, TimeSpan.FromSeconds(AppGlobalSettings.XChatGPTChatLLMTimeoutSeconds), token: token);

                        if (result.IsNotEmptyItems())
                        {
                            // The reply is a JSON string and is decoded before being recorded and
                            // passed to FinishedCallback; disposing running first records the
                            // telemetry event and clears the responding state.
                            IOC.RunAtUI(() =>
                            {
                                var str = result.FromJSONObject<string>();

                                dict["ResponseText"] = str;
                                dict["takeseconds"] = sw.Elapsed.TotalSeconds.ToString();

                                running?.Dispose();

                                session.FinishedCallback?.Invoke(str);
                            });
                        }

                        await hub.StopAsync();
                        await hub.DisposeAsync();
                    }
                    catch (Exception e)
                    {
                        customEvent.TrackError(e);
                    }
                    finally
                    {
                        IOC.RunAtUI(() => { IsResponding = false; });
                        running.Dispose();
                    }
                });

                return session;
            }
        }
        catch (Exception e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        return null;
    }

    /// <summary>
    /// Sends the prompt to the agentic terminal server started in LoadAsync and returns a session
    /// right away. Partial and final texts reach the caller through callback; the session's
    /// FinishedCallback only receives the JSON form of the server's boolean result.
    /// </summary>
    public IAsyncEnumerable<string> AskClaudeAsync(string prompt, string path, Action<bool, string> callback)
    {
        try
        {
            using (customEvent.StartOp("Llama2ChatPageViewModel_AskClaudeAsync"))
            {
                var content = new WordsIAsyncEnumerable.WordsIAsyncEnumerator();
                var session = new WordsIAsyncEnumerable(content);
                if (File.Exists(path))
                {
                    if (new FileInfo(path).Length.Bytes().Gigabytes > 7)
                    {
                        content.StopSeconds = AppGlobalSettings.XChatGPTChatLLMStopSecondsLong;
                    }
                    else
                    {
                        content.StopSeconds = AppGlobalSettings.XChatGPTChatLLMStopSeconds;
                    }
                }
                else
                {
                    content.StopSeconds = AppGlobalSettings.XChatGPTChatLLMStopSeconds;
                }

                IsResponding = true;
                RelativeProgress?.Start();

                _ = Task.Run(async () =>
                {
                    var dict = new Dictionary<string, string>()
                    {
                        ["PromptText"] = prompt,
                        ["SessionID"] = this.SessionID,
                    };

                    var sw = Stopwatch.StartNew();
                    var running = new SafeDisposableAction(() =>
                    {
                        IOC.RunAtUI(() =>
                        {
                            IsResponding = false;
                            RelativeProgress?.Stop();

                            this.customEvent.TrackEvent("AskOllama", dict);
                        });
                    });

                    try
                    {
                        // Requires agentic_http_server, which LoadAsync only creates for the
                        // assistant-max app.
                        var result = await this.agentic_http_server.AskAsync(prompt, callback);


                        // A false result invokes no callback from here; the caller gets its text
                        // only through callback.
                        if (result)
                        {
                            IOC.RunAtUI(() =>
                            {
                                var str = result.ToJSONString();
                                dict["ResponseText"] = str;
                                dict["takeseconds"] = sw.Elapsed.TotalSeconds.ToString();
                                running?.Dispose();
                                session.FinishedCallback?.Invoke(str);
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        customEvent.TrackError(e);
                    }
                    finally
                    {
                        IOC.RunAtUI(() => { IsResponding = false; });
                    }
                });

                return session;
            }
        }
        catch (Exception e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        return null;
    }
}
