// The host example: does the host's part for the plug-in. It starts the game stand-in as a
// dedicated server, as a game client that connects to a server, or as a game client that hosts its
// own world; the loader stand-in loads the plug-in (Awake), the engine stand-in runs frames
// (Update) until the program is stopped or its time runs out, and OnDestroy runs at the end.
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
string mode = args.Length > 0 ? args[0] : "";
for (int i = 1; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;
if (mode is not ("server" or "client" or "hosted"))
{
    System.Console.Error.WriteLine("usage: HeimHost server|client|hosted [--root DIR] [--world NAME] [--port N] [--name PLAYER] [--account ID] [--version 1.0.32] [--seconds N]");
    return 2;
}

string root = Path.GetFullPath(Option("root", Path.Combine(Environment.CurrentDirectory, "heimhost-" + mode)));
int port = int.Parse(Option("port", "2456"));
float seconds = float.Parse(Option("seconds", "0"), System.Globalization.CultureInfo.InvariantCulture);
if (!GameVersion.TryParse(Option("version", "1.0.32"), out var version)) { System.Console.Error.WriteLine("bad --version"); return 2; }
Version.CurrentVersion = version;
World.SaveRoot = Path.Combine(root, "worlds");
// The game's executables name the process, and the plug-in picks its role from that name.
Paths.Initialize(Path.Combine(root, "BepInEx"), mode == "server" ? "valheim_server" : "valheim");
Chainloader.Initialize();

string name = Option("name", "Player");
// The game's main scene; a game client also has its input, menus, hud, camera, chat and console.
GameScene.Create(dedicated: mode == "server", playerName: name);
var plugin = Chainloader.Load<HeimKit.Plugin>(new GameObject("BepInEx_Manager"));

switch (mode)
{
    case "server": ZNet.StartServer(Option("world", "Dedicated"), dedicated: true, port: port); break;
    case "client": ZNet.ConnectClient(port, name, Option("account", "Steam_" + Environment.ProcessId)); break;
    case "hosted": ZNet.StartServer(Option("world", "Hosted"), dedicated: false, port: -1, hostPlayerName: name); break;
}
System.Console.WriteLine($"{mode} started; root {root}" + (mode == "hosted" ? "" : $", port {port}") + ". Ctrl+C stops.");

var stop = false;
// Typed lines drive the game's input, so the settings panel can be used from the console:
// "key F7" presses a key, "click <label>" clicks a shown button or switch, "show" prints the texts shown.
var typed = new System.Collections.Concurrent.ConcurrentQueue<string>();
new Thread(() => { for (string? line; (line = System.Console.ReadLine()) != null;) typed.Enqueue(line.Trim()); }) { IsBackground = true }.Start();
System.Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };
var clock = System.Diagnostics.Stopwatch.StartNew();
const float step = 0.02f;
while (!stop && !Engine.Stopping && (seconds <= 0 || Time.unscaledTime < seconds))
{
    while (typed.TryDequeue(out var line)) Command(line);
    Engine.Frame(step);
    // A client spawns its player on the ground once the world is there.
    if (mode != "server" && Player.m_localPlayer == null && ZNet.instance != null && (ZNet.instance.IsServer() || ZNet.instance.GetServerPeer()?.IsReady() == true))
        Game.instance.SpawnPlayer(new Vector3(0, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0));
    var ahead = Time.unscaledTime - (float)clock.Elapsed.TotalSeconds;
    if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
}
if (plugin != null) UnityEngine.Object.Destroy(plugin);
if (ZNet.instance != null) ZNet.instance.Shutdown();
System.Console.WriteLine(mode + " stopped.");
return 0;

static void Command(string line)
{
    string[] words = line.Split(' ', 2);
    var shown = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>().Where(t => t.gameObject.activeInHierarchy && t.text.Length > 0);
    if (words[0] == "key" && words.Length == 2 && Enum.TryParse<KeyCode>(words[1], true, out var key)) Input.TapKey(key);
    else if (words[0] == "show") foreach (var text in shown) System.Console.WriteLine("  " + text.text);
    else if (words[0] == "click" && words.Length == 2)
    {
        // A control is found by its name, its parent's name (a labelled switch) or the text on it.
        var control = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Selectable>().FirstOrDefault(c => c.gameObject.activeInHierarchy &&
            (c.name == words[1] || c.transform.parent?.name == words[1] || c.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text == words[1])));
        if (control is UnityEngine.UI.Button button) button.OnSubmit(null!);
        else if (control is UnityEngine.UI.Toggle toggle) toggle.OnSubmit(null!);
        else System.Console.WriteLine("no control " + words[1]);
    }
    else System.Console.WriteLine("commands: key <KeyCode>, click <label>, show");
}
