// STAND-IN: the one rule that answers every chat request in place of a language model.
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServer;

public static class Answers
{
    /// <summary>
    /// Text in backticks in the last user message comes back as a fenced shell code block; where the system
    /// message asks for a JSON array, the answer is a JSON array holding the last user message; otherwise the
    /// answer repeats the last user message.
    /// </summary>
    public static string Answer(JArray messages)
    {
        var lastUser = (string)messages.LastOrDefault(m => (string)m["role"] == "user")?["content"] ?? string.Empty;
        var system = string.Join("\n", messages.Where(m => (string)m["role"] == "system").Select(m => (string)m["content"]));
        var quoted = Regex.Match(lastUser, "`+([^`]+)`+");
        if (quoted.Success)
        {
            return $"```sh\n{quoted.Groups[1].Value.Trim()}\n```";
        }
        if (system.Contains("JSON array", StringComparison.OrdinalIgnoreCase))
        {
            return JsonConvert.SerializeObject(new[] { lastUser });
        }
        return lastUser;
    }

    /// <summary>The answer cut into words, each with the space before it, as a server streams them.</summary>
    public static IEnumerable<string> Words(string answer) => Regex.Matches(answer, @"\s*\S+\s*$|\s*\S+").Select(m => m.Value);
}
