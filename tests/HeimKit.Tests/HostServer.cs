using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace HeimKit.Tests;

/// <summary>
/// A dedicated server started as the README starts it: the host example (HeimHost) in a process of
/// its own, which loads the plug-in. It listens on 127.0.0.1 on a free port and runs in real time;
/// its console lines are kept. The given accounts are its admins.
/// </summary>
sealed class HostServer : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("heimkit-server").FullName;
    public readonly int Port;
    readonly Process _process;
    readonly List<string> _lines = [];

    public HostServer(string config = "", params string[] admins)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        Directory.CreateDirectory(Path.Combine(Root, "worlds"));
        File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "heimkit.cfg"), config);
        File.WriteAllLines(Path.Combine(Root, "worlds", "adminlist.txt"), admins);
        // The host example is built beside the tests, in the same configuration.
        string tests = Path.GetDirectoryName(typeof(HostServer).Assembly.Location)!;
        string host = Path.GetFullPath(Path.Combine(tests, "..", "..", "..", "..", "..", "stubs", "Host", "bin",
            Path.GetFileName(Path.GetDirectoryName(tests))!, Path.GetFileName(tests), "HeimHost.dll"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
        foreach (var arg in new[] { host, "server", "--root", Root, "--port", Port.ToString(), "--seconds", "300" }) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        var clock = Stopwatch.StartNew();
        while (!Logged("server started") && clock.Elapsed.TotalSeconds < 30) Thread.Sleep(20);
        Assert.True(Logged("server started"), "the server did not start");
    }

    public bool Logged(string text) { lock (_lines) return _lines.Any(l => l.Contains(text)); }

    public override string ToString() { lock (_lines) return string.Join("\n", _lines); }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
    }
}

/// <summary>
/// A game client in this process as the host example starts one: the game's scene, the plug-in
/// loaded by the loader stand-in (which starts ClientHost), a connection over TCP to the server,
/// and the player spawned on the ground once the world is there. Frames run in real time, as the server's do.
/// </summary>
sealed class GameClient : IDisposable
{
    public readonly TestWorld World = new(start: false);
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly float _x, _z;

    /// <summary>The player spawns on the ground at (x, z).</summary>
    public GameClient(HostServer server, string name, string account, float x = 0, float z = 0)
    {
        (_x, _z) = (x, z);
        Input.ResetInputAxes();
        World.StartPlugin(client: true);
        GameScene.Create(dedicated: false, playerName: name);
        ZNet.ConnectClient(server.Port, name, account);
        Assert.True(RunUntil(() => Player.m_localPlayer != null, 20), "the player did not spawn");
        // The server's features act once it counts the player as joined.
        Assert.True(RunUntil(() => server.Logged("Players have joined the world"), 30), server.ToString());
        // HeimKit's client acts once its settings panel shows the server connected.
        Press(KeyCode.F7);
        Assert.True(RunUntil(() => World.Plugin!.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text.Contains("Connected")), 40), "HeimKit's client did not connect");
        Press(KeyCode.F7);
    }

    public void Frame()
    {
        Engine.Frame(0.02f);
        if (Player.m_localPlayer == null && ZNet.instance.GetServerPeer()?.IsReady() == true) Game.instance.SpawnPlayer(Ground(_x, _z));
        var ahead = Time.unscaledTime - (float)_clock.Elapsed.TotalSeconds;
        if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
    }

    public static Vector3 Ground(float x, float z) => new(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z)), z);

    /// <summary>Runs frames until the condition holds, at most the given seconds.</summary>
    public bool RunUntil(Func<bool> condition, float seconds)
    {
        for (float end = Time.unscaledTime + seconds; Time.unscaledTime < end; Frame()) if (condition()) return true;
        return condition();
    }

    public void Run(float seconds) => RunUntil(() => false, seconds);

    /// <summary>A user's click on a control found by its label, as the host's "click" does, once it shows.</summary>
    public void Click(string label)
    {
        UnityEngine.UI.Selectable? Find() => World.Plugin!.GetComponentsInChildren<UnityEngine.UI.Selectable>().FirstOrDefault(c => c.gameObject.activeInHierarchy &&
            (c.name == label || c.transform.parent?.name == label || c.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text == label)));
        Assert.True(RunUntil(() => Find() != null, 15), "no control " + label);
        if (Find() is UnityEngine.UI.Button button) button.OnSubmit(null!); else ((UnityEngine.UI.Toggle)Find()!).OnSubmit(null!);
        Run(0.1f);
    }

    public void Press(KeyCode key) { Input.TapKey(key); Run(0.1f); }

    public void Dispose()
    {
        World.Dispose();
        Input.ResetInputAxes();
    }
}
