/*
 * Drives a chat-style page that turns a typed request into a remote shell command through
 * IAISSHService, shows it for review, and runs it over an SSH connection. Each command lambda
 * built in InitCommands appends SSHChatMessage entries to ChatMessages and then invokes
 * ScrollToBottomCallback so the view can follow the newest entry. The connection fields read and
 * write AppGlobalSettings directly. IsConnected gates execution and drives the connect button's
 * text and icon. GenerateCommandCommand fills GeneratedCommand and turns on the preview, and
 * ExecuteCommandCommand, CopyCommandCommand and CancelCommandCommand then act on that text.
 * Generation works without a connection, but execution stops with a chat error until
 * ConnectCommand has succeeded.
 */
using bosxixi.Toolkit14;
using System.Collections.ObjectModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace WhisperUI
{
    /// <summary>
    /// One chat bubble's display data. All colors, icon and font are set per message by the command
    /// that creates it, so the view only binds these values.
    /// </summary>
    public class SSHChatMessage
    {
        public string Header { get; set; }
        public string Content { get; set; }
        public string Icon { get; set; }
        public Microsoft.UI.Xaml.Media.SolidColorBrush IconColor { get; set; }
        public Microsoft.UI.Xaml.Media.SolidColorBrush ContentColor { get; set; }
        public string Timestamp { get; set; }
        /// <summary>
        /// Default font for plain chat text. The executing and output messages override it to show
        /// command text in a fixed-width font.
        /// </summary>
        public string FontFamily { get; set; } = "Segoe UI";
        /// <summary>
        /// The output message lowers this to 12 so long command output fits better. Every other
        /// message keeps 14.
        /// </summary>
        public double FontSize { get; set; } = 14;
        /// <summary>
        /// Left null by the clipboard notice, so bindings or logic keyed on Role must tolerate a
        /// missing value.
        /// </summary>
        public string Role { get; set; } // user, system, assistant
    }

    public class AISSHPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Resources are loaded once per view model instance and shared by both localization
        /// helpers below.
        /// </summary>
        private readonly Windows.ApplicationModel.Resources.ResourceLoader _resourceLoader = Windows.ApplicationModel.Resources.ResourceLoader.GetForViewIndependentUse();
        private readonly ICustomEvent customEvent;
        private readonly WhisperUI.Services.IAISSHService sshService;

        public INavigation Navigation { get; }

        private string GetLocalizedString(string key) => _resourceLoader.GetString(key);
        /// <summary>
        /// The resource text is used as a composite format string, so its placeholders must match
        /// the argument count. For example, AISSH_ConnectingTo receives three values: username,
        /// host and port, as {0}, {1} and {2}.
        /// </summary>
        private string GetLocalizedFormat(string key, params object[] args) => string.Format(_resourceLoader.GetString(key), args);

        /// <summary>
        /// These are public fields assigned in InitCommands, which the constructor calls. They stay
        /// null until construction finishes.
        /// </summary>
        public SimpleCommand GenerateCommandCommand;
        public SimpleCommand ExecuteCommandCommand;
        public SimpleCommand CopyCommandCommand;
        public SimpleCommand CancelCommandCommand;
        public SimpleCommand ClearHistoryCommand;
        public SimpleCommand ConnectCommand;
        /// <summary>
        /// Set by the view; every call site uses ?. so an unset callback simply skips scrolling.
        /// </summary>
        public Action ScrollToBottomCallback;

        private string _userInput = string.Empty;
        private string _connectionStatus = string.Empty;
        private string _generatedCommand = string.Empty;
        private bool _isConnected;
        private bool _showCommandPreview;
        public string UserInput { get => _userInput; set => Set(nameof(UserInput), ref _userInput, value); }
        /// <summary>
        /// Reads and writes pass straight through to AppGlobalSettings, with no backing field. A
        /// null setting reads as an empty string, so the IsEmptyItems checks and bindings never see
        /// null.
        /// </summary>
        public string SSHHost
        {
            get => AppGlobalSettings.AISSSHHost ?? string.Empty;
            set
            {
                AppGlobalSettings.AISSSHHost = value;
                RaisePropertyChanged(nameof(SSHHost));
            }
        }

        /// <summary>
        /// Exposed as a double while the setting holds an int. The setter truncates toward zero, so
        /// 22.7 is stored as 22, and the getter widens the int back to 22.0.
        /// </summary>
        public double SSHPort
        {
            get => AppGlobalSettings.AISSSHPort;
            set
            {
                AppGlobalSettings.AISSSHPort = (int)value;
                RaisePropertyChanged(nameof(SSHPort));
            }
        }

        public string SSHUsername
        {
            get => AppGlobalSettings.AISSSHUsername ?? string.Empty;
            set
            {
                AppGlobalSettings.AISSSHUsername = value;
                RaisePropertyChanged(nameof(SSHUsername));
            }
        }

        /// <summary>
        /// Stored through AppGlobalSettings like the other connection fields. ConnectCommand
        /// requires it to be non-empty, along with host and username.
        /// </summary>
        public string SSHPassword
        {
            get => AppGlobalSettings.AISSSHPassword ?? string.Empty;
            set
            {
                AppGlobalSettings.AISSSHPassword = value;
                RaisePropertyChanged(nameof(SSHPassword));
            }
        }

        /// <summary>
        /// IsNotConnected, ConnectButtonText and ConnectButtonIcon are computed getters with no
        /// notification of their own. Without the extra RaisePropertyChanged calls, views bound to
        /// them would keep showing the old connection state.
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                Set(nameof(IsConnected), ref _isConnected, value);
                RaisePropertyChanged(nameof(IsNotConnected));
                RaisePropertyChanged(nameof(ConnectButtonText));
                RaisePropertyChanged(nameof(ConnectButtonIcon));
            }
        }

        public bool IsNotConnected => !IsConnected;

        public string ConnectButtonText => IsConnected ? GetLocalizedString("AISSH_Disconnect") : GetLocalizedString("AISSH_Connect");

        public string ConnectButtonIcon => IsConnected ? "\uE8BB" : "\uE703"; // Disconnect icon vs connect icon
        public string ConnectionStatus { get => _connectionStatus; set => Set(nameof(ConnectionStatus), ref _connectionStatus, value); }
        public string GeneratedCommand { get => _generatedCommand; set => Set(nameof(GeneratedCommand), ref _generatedCommand, value); }
        public bool ShowCommandPreview { get => _showCommandPreview; set => Set(nameof(ShowCommandPreview), ref _showCommandPreview, value); }
        
        public ObservableCollection<SSHChatMessage> ChatMessages { get; set; }

        /// <summary>
        /// ChatMessages must exist before InitCommands runs, because every command lambda adds to
        /// it.
        /// </summary>
        public AISSHPageViewModel(INavigation navigation, ICustomEvent customEvent, WhisperUI.Services.IAISSHService sshService)
        {
            this.Navigation = navigation;
            this.customEvent = customEvent;
            this.sshService = sshService;
            UseLocalDispatcher = false;
            
            ChatMessages = new ObservableCollection<SSHChatMessage>();

            InitCommands();
        }

        /// <summary>
        /// Optional progress indicator. Generate and execute start it and stop it in finally, so it
        /// stops even when the service throws. Connect does not use it.
        /// </summary>
        public IRelativeProgressBar RelativeProgress { get; set; }

        /// <summary>
        /// Builds every command as a closure over this instance. They share GeneratedCommand,
        /// ShowCommandPreview, IsConnected and ChatMessages as their common state.
        /// </summary>
        void InitCommands()
        {
            GenerateCommandCommand = new(async (_) =>
            {
                // Empty input returns before any busy scope, telemetry op or chat message is
                // created.
                if (UserInput.IsEmptyItems())
                    return;

                // Both scopes are disposed when the lambda exits, including after the catch block,
                // so the busy state and the op end on every path.
                using var busy = MakeBusy();
                using var op = customEvent.StartOp($"{nameof(AISSHPageViewModel)}_{nameof(GenerateCommandCommand)}");
                RelativeProgress?.Start();
                try
                {
                    // Add user message to chat
                    var userMessage = new SSHChatMessage
                    {
                        Header = GetLocalizedString("AISSH_You"),
                        Content = UserInput,
                        Icon = "\uE77B", // User icon
                        IconColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.DodgerBlue),
                        ContentColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                        Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                        Role = "user"
                    };
                    // The user's text is echoed into the chat before the service call, so it stays
                    // visible even if generation fails.
                    ChatMessages.Add(userMessage);
                    ScrollToBottomCallback?.Invoke();

                    XamarinExtension.AddUpdate(op, "user_input", UserInput);
                    XamarinExtension.AddUpdate(op, "ssh_host", SSHHost);

                    // Passes the current connection state along with the request, so generation
                    // still runs while disconnected.
                    var command = await sshService.GenerateSSHCommandAsync(UserInput, null, null, IsConnected);
                    GeneratedCommand = command;
                    ShowCommandPreview = true;

                    XamarinExtension.AddUpdate(op, "command_generated", command);
                    // Input is cleared only after a successful generation. On failure the catch
                    // leaves UserInput intact so the same request can be retried.
                    UserInput = string.Empty;
                }
                catch (Exception e)
                {
                    // Failures never leave the command. They are tracked, recorded on the op, and
                    // shown as a system chat message.
                    XamarinExtension.TrackError(e);
                    XamarinExtension.AddUpdate(op, "error", e.Message);
                    var errorMessage = new SSHChatMessage
                    {
                        Header = GetLocalizedString("AISSH_Error"),
                        Content = GetLocalizedFormat("AISSH_FailedToGenerateCommand", e.Message),
                        Icon = "\uE783", // Error icon
                        IconColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red),
                        ContentColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed),
                        Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                        Role = "system"
                    };
                    ChatMessages.Add(errorMessage);
                    ScrollToBottomCallback?.Invoke();
                }
                finally
                {
                    RelativeProgress?.Stop();
                }
            });

            ExecuteCommandCommand = new(async (_) =>
            {
                // Reads GeneratedCommand but never clears it, so the same previewed command can be
                // executed again.
                if (GeneratedCommand.IsEmptyItems())
                    return;

                // This check runs before MakeBusy and StartOp, so a disconnected attempt creates
                // no busy state and no telemetry op, only a chat error.
                if (!IsConnected)
                {
                    var notConnectedMessage = new SSHChatMessage
                    {
                        Header = GetLocalizedString("AISSH_Error"),
                        Content = GetLocalizedString("AISSH_PleaseConnectFirst"),
                        Icon = "\uE783", // Error icon
                        IconColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red),
                        ContentColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed),
                        Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                        Role = "system"
                    };
                    ChatMessages.Add(notConnectedMessage);
                    ScrollToBottomCallback?.Invoke();
                    return;
                }

                using var busy = MakeBusy();
                using var op = customEvent.StartOp($"{nameof(AISSHPageViewModel)}_{nameof(ExecuteCommandCommand)}");
                RelativeProgress?.Start();

                try
                {
                    var executingMessage = new SSHChatMessage
                    {
                        Header = GetLocalizedString("AISSH_Executing"),
                        Content = GeneratedCommand,
                        Icon = "\uE756", // Command icon
                        IconColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Orange),
                        ContentColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Orange),
                        Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                        FontFamily = "Consolas",
                        Role = "system"
                    };
                    ChatMessages.Add(executingMessage);
                    ScrollToBottomCallback?.Invoke();

                    XamarinExtension.AddUpdate(op, "command", GeneratedCommand);

                    // The streaming callback discards every chunk, so nothing appears in the chat
                    // until the call completes and the final output is posted below.
                    var (exitCode, output, isError) = await sshService.ExecuteRemoteCommandAsync(
                        GeneratedCommand,
                        (text, isErr) => 
                        {
                        });

                    XamarinExtension.AddUpdate(op, "exit_code", exitCode.ToString());
                    XamarinExtension.AddUpdate(op, "is_error", isError.ToString());

                    // isError chooses the header, icon and colors together. Empty output is
                    // replaced with the localized no-output text, so the bubble is never blank.
                    var resultMessage = new SSHChatMessage
                    {
                        Header = isError ? GetLocalizedString("AISSH_Error") : GetLocalizedString("AISSH_Output"),
                        Content = output.IsEmptyItems() ? GetLocalizedString("AISSH_NoOutput") : output,
                        Icon = isError ? "\uE783" : "\uE8FB", // Error icon vs success checkmark
                        IconColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(isError ? Microsoft.UI.Colors.Red : Microsoft.UI.Colors.LimeGreen),
                        ContentColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(isError ? Microsoft.UI.Colors.OrangeRed : Microsoft.UI.Colors.LightGray),
                        Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                        FontFamily = "Consolas",
                        FontSize = 12,
                        Role = "assistant"
                    };
                    ChatMessages.Add(resultMessage);
                    ScrollToBottomCallback?.Invoke();
                }
                catch (Exception e)
                {
                    XamarinExtension.TrackError(e);
                    XamarinExtension.AddUpdate(op, "error", e.Message);
                    var errorMessage = new SSHChatMessage
                    {
                        Header = GetLocalizedString("AISSH_ExecutionError"),
                        Content = GetLocalizedFormat("AISSH_FailedToExecuteCommand", e.Message),
                        Icon = "\uE783", // Error icon
                        IconColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red),
                        ContentColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed),
                        Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                        Role = "system"
                    };
                    ChatMessages.Add(errorMessage);
                    ScrollToBottomCallback?.Invoke();
                }
                finally
                {
                    RelativeProgress?.Stop();
                }
            });

            CopyCommandCommand = new(async (_) =>
            {
                // With nothing generated the command does nothing: no clipboard change and no
                // message.
                if (GeneratedCommand.IsNotEmptyItems())
                {
                    var package = new DataPackage();
                    package.SetText(GeneratedCommand);
                    Clipboard.SetContent(package);
                    
                    var copyMessage = new SSHChatMessage
                    {
                        Header = GetLocalizedString("AISSH_Info"),
                        Content = GetLocalizedString("AISSH_CommandCopied"),
                        Icon = "\uE8C8", // Copy icon
                        IconColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray),
                        ContentColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray),
                        Timestamp = DateTime.Now.ToString("HH:mm:ss")
                    };
                    ChatMessages.Add(copyMessage);
                    ScrollToBottomCallback?.Invoke();
                    // The copy notice is transient. It is shown for two seconds and then removed.
                    await Task.Delay(2000);
                    // Removes by reference. If ClearHistoryCommand emptied the list during the
                    // delay, ObservableCollection.Remove returns false and nothing else is
                    // affected.
                    ChatMessages.Remove(copyMessage);
                }
            });

            // Hides the preview and discards the command, so ExecuteCommandCommand and
            // CopyCommandCommand will then return early on the empty GeneratedCommand.
            CancelCommandCommand = new(async (_) =>
            {
                ShowCommandPreview = false;
                GeneratedCommand = string.Empty;
            });

            // Resets both the visible chat and the service's conversation history, so later
            // generations start without earlier context. The SSH connection is left as it is.
            ClearHistoryCommand = new(async (_) =>
            {
                ChatMessages.Clear();
                GeneratedCommand = string.Empty;
                ShowCommandPreview = false;
                UserInput = string.Empty;
                sshService.ConversationHelper.ClearHistory();
            });

            ConnectCommand = new(async (_) =>
            {
                // The same command toggles between disconnecting and connecting, based on
                // IsConnected.
                if (IsConnected)
                {
                    // Disconnect
                    using var disconnectBusy = MakeBusy();
                    try
                    {
                        // If DisconnectAsync throws, the flag assignment below is skipped and
                        // IsConnected stays true. The error is only tracked, and no chat message
                        // is posted.
                        await sshService.DisconnectAsync();
                        IsConnected = false;
                        ConnectionStatus = string.Empty;
                        
                        var disconnectMessage = new SSHChatMessage
                        {
                            Header = GetLocalizedString("AISSH_Disconnected"),
                            Content = GetLocalizedString("AISSH_SessionEnded"),
                            Icon = "\uE8BB", // Logout icon
                            IconColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray),
                            ContentColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray),
                            Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                            Role = "system"
                        };
                        ChatMessages.Add(disconnectMessage);
                        ScrollToBottomCallback?.Invoke();
                    }
                    catch (Exception e)
                    {
                        XamarinExtension.TrackError(e);
                    }
                    return;
                }

                // Validate inputs
                if (SSHHost.IsEmptyItems() || SSHUsername.IsEmptyItems() || SSHPassword.IsEmptyItems())
                {
                    // Reached when any of host, username or password is empty. The command returns
                    // before any busy scope or telemetry op is created.
                    var errorMessage = new SSHChatMessage
                    {
                        Header = GetLocalizedString("AISSH_Error"),
                        Content = GetLocalizedString("AISSH_PleaseEnterCredentials"),
                        Icon = "\uE783", // Error icon
                        IconColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red),
                        ContentColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed),
                        Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                        Role = "system"
                    };
                    ChatMessages.Add(errorMessage);
                    ScrollToBottomCallback?.Invoke();
                    return;
                }

                // Port is logged but the password is not added to the op.
                using var busy = MakeBusy();
                using var op = customEvent.StartOp($"{nameof(AISSHPageViewModel)}_{nameof(ConnectCommand)}");

                try
                {
                    XamarinExtension.AddUpdate(op, "host", SSHHost);
                    XamarinExtension.AddUpdate(op, "port", SSHPort.ToString());
                    XamarinExtension.AddUpdate(op, "username", SSHUsername);

                    var connectingMessage = new SSHChatMessage
                    {
                        Header = GetLocalizedString("AISSH_Connecting"),
                        Content = GetLocalizedFormat("AISSH_ConnectingTo", SSHUsername, SSHHost, SSHPort),
                        Icon = "\uE703", // Plug/Connect icon
                        IconColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Orange),
                        ContentColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Orange),
                        Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                        Role = "system"
                    };
                    ChatMessages.Add(connectingMessage);
                    ScrollToBottomCallback?.Invoke();

                    // The double port is truncated to int for the service. A false result is not
                    // treated as a separate case; it is routed into the catch below.
                    bool success = await sshService.ConnectAsync(SSHHost, (int)SSHPort, SSHUsername, SSHPassword);
                    
                    if (success)
                    {
                        IsConnected = true;
                        // Built with interpolation rather than a resource. With username admin,
                        // host server and port 22.0, this yields "Connected to admin@server:22",
                        // since a whole double formats without decimals.
                        ConnectionStatus = $"Connected to {SSHUsername}@{SSHHost}:{SSHPort}";
                        
                        XamarinExtension.AddUpdate(op, "connected", "true");
                        
                        var successMessage = new SSHChatMessage
                        {
                            Header = GetLocalizedString("AISSH_Connected"),
                            Content = GetLocalizedFormat("AISSH_SuccessfullyConnected", SSHUsername, SSHHost, SSHPort),
                            Icon = "\uE8FB", // Success checkmark
                            IconColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.LimeGreen),
                            ContentColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.LimeGreen),
                            Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                            Role = "system"
                        };
                        ChatMessages.Add(successMessage);
                        ScrollToBottomCallback?.Invoke();
                    }
                    else
                    {
                        XamarinExtension.AddUpdate(op, "connected", "false");
                        // Throwing here makes a false result share the catch path with real
                        // exceptions, so the user sees the same failure bubble with the text
                        // "Connection failed".
                        throw new Exception("Connection failed");
                    }
                }
                catch (Exception e)
                {
                    XamarinExtension.TrackError(e);
                    XamarinExtension.AddUpdate(op, "error", e.Message);
                    
                    // IsConnected is not changed here, so a failed connect leaves the page
                    // disconnected.
                    var errorMessage = new SSHChatMessage
                    {
                        Header = GetLocalizedString("AISSH_ConnectionFailed"),
                        Content = GetLocalizedFormat("AISSH_FailedToConnect", e.Message),
                        Icon = "\uE783", // Error icon
                        IconColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red),
                        ContentColor = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed),
                        Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                        Role = "system"
                    };
                    ChatMessages.Add(errorMessage);
                    ScrollToBottomCallback?.Invoke();
                }
            });
        }

        /// <summary>
        /// Simple negation of IsBusy from the base class, for bindings that need the inverse.
        /// </summary>
        public bool IsNotBusy => !IsBusy;
    }
}
