// STAND-IN SERVER: not the real services. One small ASP.NET Core program that stands in for the remote
// HTTP services the app calls and that can't be had here (the LLM servers and the app's local servers).
// It speaks only the requests the app's clients send. No language model runs here: every answer comes
// from the plain rule in Answers.cs, computed from the request alone.
// Start: dotnet run --project stubs/StandInServer --urls http://127.0.0.1:PORT
using StandInServer;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();
app.MapOllama();
app.MapLocalLlama();
app.MapSpeech();
app.MapListen();
app.MapEmbeddings();
app.MapOpenAI();
app.Run();
