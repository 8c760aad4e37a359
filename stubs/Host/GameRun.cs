// Stand-in for REFramework.NET's host running the game: builds the game stand-in's world, loads
// the plug-in as REFramework.NET does (entry point, per-frame callback, method hooks) and runs
// frames: the game's update, the plug-in's callback, the game's input polls through the hooks.
using System.Text.Json;
using RE3;
using RE3DotNet_CC;
using REFrameworkNET;

namespace Host;

public sealed class GameRun : IDisposable
{
    private int _nextId;

    private GameRun(GameWorld world, CrowdControlApp app)
    {
        World = world;
        App = app;
    }

    public GameWorld World { get; }
    public CrowdControlApp App { get; }

    /// <summary>A ready world, the app listening and the plug-in loaded and connected.</summary>
    public static GameRun Start()
    {
        var world = GameWorld.Build();
        var app = new CrowdControlApp();
        PluginHost.Load(typeof(RE3CrowdControlPlugin).Assembly);
        if (!app.Accept(TimeSpan.FromSeconds(10)))
            throw new TimeoutException("The plug-in did not connect to the Crowd Control app");
        return new GameRun(world, app);
    }

    public void Frame()
    {
        World.BeginFrame();
        PluginHost.Frame();
        World.PollInput();
        Thread.Sleep(10);
    }

    /// <summary>Sends a start request and runs frames until its answer; later messages (6, 7, 8) go to onOther.</summary>
    public CCResponse Request(string code, int duration = 0, Action<CCResponse> onOther = null)
    {
        int id = ++_nextId;
        App.Send(JsonSerializer.Serialize(new CCRequest { Id = id, Code = code, Viewer = "host", Type = 1, Duration = duration }));
        return FramesUntil(r => r.Id == id && r.Status < CCResponse.RESULT_PAUSED, onOther, TimeSpan.FromSeconds(10))
            ?? throw new TimeoutException($"No answer to {code}");
    }

    /// <summary>Runs frames until a response matches; the others go to onOther. Null on timeout.</summary>
    public CCResponse FramesUntil(Func<CCResponse, bool> match, Action<CCResponse> onOther, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < end)
        {
            Frame();
            while (App.TryReceive(out var response))
            {
                if (match(response))
                    return response;
                onOther?.Invoke(response);
            }
        }
        return null;
    }

    public void Dispose()
    {
        PluginHost.Unload();
        App.Dispose();
    }
}
