// Stand-in for REFramework.NET, the game and the Crowd Control app: the start for a run here.
// dotnet run --project stubs/Host -- CODE[:DURATION_MS] ...   (no codes: one a line from stdin)
using Host;
using RE3DotNet_CC;
using REFrameworkNET;

var codes = args.Length > 0 ? args : ReadLines().ToArray();
if (Environment.GetEnvironmentVariable("RE3CC_LOG") == "1")
    PluginHost.Log = Console.Error;

using var run = GameRun.Start();
var running = new HashSet<int>();
void Print(CCResponse response)
{
    Console.WriteLine($"#{response.Id} status {response.Status} ({Describe(response.Status)}){(response.TimeRemaining > 0 ? $" timeRemaining {response.TimeRemaining}" : "")}{(response.Message != "" ? $" \"{response.Message}\"" : "")}");
    Console.WriteLine($"   {run.World.Summary()}");
    if (response.Status == CCResponse.RESULT_FINISHED)
        running.Remove(response.Id);
}

run.Frame();
Console.WriteLine($"start  {run.World.Summary()}");
foreach (var entry in codes)
{
    var parts = entry.Split(':');
    int duration = parts.Length > 1 ? int.Parse(parts[1]) : 0;
    Console.WriteLine($"> {parts[0]}{(duration > 0 ? $" for {duration} ms" : "")}");
    var answer = run.Request(parts[0], duration, Print);
    if (answer.Status == CCResponse.RESULT_OK && duration > 0 && parts[0] != "invert_controls")
        running.Add(answer.Id);
    Print(answer);
}

if (running.Count > 0)
    run.FramesUntil(r => { Print(r); return running.Count == 0; }, null, TimeSpan.FromMinutes(5));

static IEnumerable<string> ReadLines()
{
    string line;
    while ((line = Console.ReadLine()) != null)
        if (line.Trim().Length > 0)
            yield return line.Trim();
}

static string Describe(int status) => status switch
{
    CCResponse.RESULT_OK => "success",
    CCResponse.RESULT_FAILURE => "failure",
    CCResponse.RESULT_UNAVAILABLE => "unavailable",
    CCResponse.RESULT_RETRY => "retry",
    CCResponse.RESULT_PAUSED => "paused",
    CCResponse.RESULT_RESUMED => "resumed",
    CCResponse.RESULT_FINISHED => "finished",
    _ => "?"
};
