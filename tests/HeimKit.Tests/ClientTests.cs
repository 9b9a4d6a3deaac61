/*
 * Exercises the HeimKit client against an in-memory server. ClientWorld connects the game's ZNet
 * to a LoopbackServer whose RPC handlers count hellos, record set and moderation packages, and
 * push a ControlSnapshot that the test edits. The settings panel is driven by key presses and by
 * clicks on the UI objects found under the Owner GameObject. Module-lifecycle tests build
 * ClientLink and ClientModuleHost themselves and tick them directly. The later tests pair a
 * HostServer with a GameClient, so real server modules answer the client.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HeimKit.Client;
using HeimKit.Core.Control;
using HeimKit.Core.Control.Models;
using HeimKit.Features.SharedMap;
using HeimKit.Features.SharedMap.Models;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HeimKit.Tests;

public class ClientTests
{
    /// <summary>
    /// A game client in a world: its own ZNet connected in memory to a server stand-in peer that
    /// answers the control protocol as the test sets it (or hosting its own world), the local
    /// player spawned, and ClientHost joined as Plugin joins it (ticked after each engine frame).
    /// </summary>
    sealed class ClientWorld : IDisposable
    {
        /// <summary>
        /// Each world gets its own temporary directory for BepInEx paths, configs and saves.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("heimkit-client").FullName;
        public readonly ManualLogSource Log = new("HeimKit");
        /// <summary>
        /// Filled as "Level message" by the handler the constructor attaches to Log.
        /// </summary>
        public readonly List<string> Lines = [];
        public readonly LoopbackServer Server;
        public readonly GameObject Owner = new("HeimKit");
        public readonly ClientHost? Host;
        public readonly Player Player;
        public readonly List<ZPackage> Sets = [];
        /// <summary>
        /// Each entry is read from an Action package as a bool and then a string; the
        /// administration test shows true meaning unban.
        /// </summary>
        public readonly List<(bool Unban, string Id)> Moderations = [];
        /// <summary>
        /// Counts every hello that reaches the server, answered or not; tests use it to see the
        /// client's retries stop at seven.
        /// </summary>
        public int Hellos;
        /// <summary>Whether the server answers a hello with State (a server running HeimKit).</summary>
        public bool Answer = true;
        /// <summary>
        /// Tests edit this before or between publishes; Publish with a result bumps its Revision.
        /// </summary>
        public ControlSnapshot State = new() { Protocol = ControlProtocol.Version, ServerVersion = "0.2.4", Revision = 1 };

        public ClientWorld(bool host = true, Action<LoopbackServer>? server = null, bool hosted = false)
        {
            // Globals left over by an earlier world are cleared first, because every ClientWorld
            // shares the engine's static state.
            Engine.Reset();
            Input.ResetInputAxes();
            Log.LogEvent += (_, e) => Lines.Add(e.Level + " " + e.Data);
            Paths.Initialize(Path.Combine(Root, "BepInEx"), "valheim");
            global::World.SaveRoot = Path.Combine(Root, "worlds");
            GameVersion.TryParse("1.0.32", out var version);
            global::Version.CurrentVersion = version;
            GameScene.Create(dedicated: false, playerName: "Astrid");
            Server = new LoopbackServer("Midgard", "Steam_76561197960265729");
            // These handlers are registered before the client connects, so the first hello is
            // already counted and answered.
            Server.RoutedRpc.Register<ZPackage>(ControlProtocol.Hello, (_, _) => { Hellos++; if (Answer) Publish(); });
            Server.RoutedRpc.Register<ZPackage>(ControlProtocol.Set, (_, set) => Sets.Add(set));
            Server.Rpc.Register<ZPackage>(ModerationProtocol.Action, (_, package) => Moderations.Add((package.ReadBool(), package.ReadString())));
            // The optional callback can add handlers, such as the early identification answer,
            // before any connection exists.
            server?.Invoke(Server);
            // A hosted world runs its own server and skips the wait; a client instead waits up to
            // 30 s for the loopback to be ready and connected.
            if (hosted) ZNet.StartServer("Midgard", dedicated: false, hostPlayerName: "Astrid");
            else ZNet.ConnectClient(Server.ClientSocket, "Astrid");
            Assert.True(hosted || RunUntil(() => Server.IsReady && ZNet.instance.GetConnectionStatus() == ZNet.ConnectionStatus.Connected));
            // ClientHost is built only after the connection is up; host: false leaves it out for
            // tests that join the client parts by hand.
            if (host) Host = new ClientHost(Owner, Paths.ConfigPath, "0.2.4", Log);
            Player = Game.instance.SpawnPlayer(Vector3.zero);
        }

        /// <summary>Sends the current state to the client as the control server pushes it.</summary>
        public void Publish() => Server.Rpc.Invoke(ControlProtocol.State, ControlProtocol.WriteState(State, State.Protocol != ControlProtocol.Version));

        /// <summary>The next revision of the state, answering a request.</summary>
        public void Publish(SetResult result, int request, params SwitchState[] switches)
        {
            State.Revision++;
            (State.Result, State.RequestId) = (result, request);
            // An empty switches array keeps the previous list, so a bare reply changes only the
            // revision, result and request id.
            if (switches.Length != 0) State.Switches = switches;
            Publish();
        }

        public void Frame(float seconds = 0.1f)
        {
            // The host ticks after the engine and the server update, on unscaled time.
            Engine.Frame(seconds);
            Server.Update(seconds);
            Host?.Tick(Time.unscaledTime);
        }

        /// <summary>
        /// Advances in 0.1 s frames.
        /// </summary>
        public void Run(float seconds) { for (float t = 0; t < seconds; t += 0.1f) Frame(); }

        public bool RunUntil(Func<bool> condition, float seconds = 30f)
        {
            // The condition is checked before each frame and once more after the last; a condition
            // that is already true costs no frame, and the 30 s default is about 300 frames.
            for (float t = 0; t < seconds; t += 0.1f) { if (condition()) return true; Frame(); }
            return condition();
        }

        /// <summary>A key press, and the frame after it (the panel redraws what a key changed on its next tick).</summary>
        public void Press(KeyCode key) { Input.TapKey(key); Frame(); Frame(); }

        /// <summary>
        /// Open means the child named "HeimKit Settings" exists under Owner and is active; a
        /// missing child counts as closed.
        /// </summary>
        public bool PanelOpen => Owner.transform.Find("HeimKit Settings")?.gameObject.activeSelf == true;
        public IEnumerable<string> Texts => Owner.GetComponentsInChildren<TMP_Text>().Select(text => text.text);
        /// <summary>
        /// Single throws unless exactly one button has this name, so
        /// Assert.NotNull(world.Button(...)) checks the button exists once.
        /// </summary>
        public Button Button(string text) => Owner.GetComponentsInChildren<Button>().Single(button => button.name == text);
        /// <summary>
        /// A switch is found by the name of its parent, which carries the label; only active
        /// toggles are searched.
        /// </summary>
        public Toggle Switch(string label) => Owner.GetComponentsInChildren<Toggle>().Single(toggle => toggle.transform.parent.name == label);

        /// <summary>A user's click: only a usable control may be clicked.</summary>
        public void Click(Selectable control)
        {
            // Refuses a control that is not interactable or not active, so a click cannot succeed
            // where a player could not click.
            Assert.True(control.IsInteractable() && control.isActiveAndEnabled, control.name + " cannot be used");
            // OnSubmit gets null event data; the frame that follows lets the panel redraw.
            if (control is Button button) button.OnSubmit(null!); else ((Toggle)control).OnSubmit(null!);
            Frame();
        }

        public string ClientConfig => File.ReadAllText(Path.Combine(Paths.ConfigPath, ClientSettings.FileName));

        public void Dispose()
        {
            // The host is disposed before the network shuts down, and globals are reset last for
            // the next world.
            Host?.Dispose();
            ZNet.instance?.Shutdown();
            Engine.Reset();
            Input.ResetInputAxes();
        }
    }

    /// <summary>
    /// Every switch gets the description "&lt;label&gt; description."; status and reason default to
    /// on and none.
    /// </summary>
    static SwitchState Switch(string module, string key, string label, bool master, bool value,
        SwitchStatus status = SwitchStatus.On, UnavailableReason reason = UnavailableReason.None) =>
        new(new SwitchDefinition(module, key, label, label + " description.", master), value, null, status, reason);

    /// <summary>
    /// One enabled DoorKeeper master with its AutoClose child, a SeaSalvage master held unavailable
    /// by failure protection, and one DoorKeeper number, CloseDelay, whose field starts at 5. The
    /// player is an admin with changes allowed.
    /// </summary>
    static ControlSnapshot DoorKeeperState(bool enabled) => new()
    {
        Protocol = ControlProtocol.Version, ServerVersion = "0.2.4", Revision = 1, IsAdmin = true, AdminChangesAllowed = true,
        Switches =
        [
            Switch("DoorKeeper", "Enabled", "Door Keeper", true, enabled, enabled ? SwitchStatus.On : SwitchStatus.Off),
            Switch("DoorKeeper", "AutoClose", "Close doors behind players", false, true),
            Switch("SeaSalvage", "Enabled", "Sea Salvage", true, false, SwitchStatus.Unavailable, UnavailableReason.FailureProtection),
        ],
        Numbers = [new NumericSettingState("DoorKeeper", "CloseDelay", "Close delay", "Seconds before a door closes.", "Applies live.", true, 1, 60, 5)],
    };

    /// <summary>
    /// While the panel is open, the crosshair is hidden, movement and scroll zoom are blocked and
    /// the cursor is free; closing restores each of these.
    /// </summary>
    [Fact]
    public void SettingsPanelOpensWithTheMenuKeyClosesWithEscapeOrTheKeyAndBlocksPlayerInput()
    {
        using var world = new ClientWorld();
        Assert.True(world.RunUntil(() => world.Hellos > 0));
        var controller = world.Player.GetComponent<PlayerController>();

        world.Press(KeyCode.F7);
        Assert.True(world.PanelOpen);
        Assert.False(Hud.instance.m_crosshair.enabled);
        var start = world.Player.transform.position;
        // A forward move held for a second would shift the player if input reached it.
        controller.m_moveDir = Vector3.forward;
        world.Run(1);
        Assert.Equal(start, world.Player.transform.position);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        float zoom = GameCamera.instance.m_distance;
        Input.Scroll(0.1f);
        world.Frame();
        Assert.Equal(zoom, GameCamera.instance.m_distance);

        // The Escape that closes the panel does not also open the pause menu.
        world.Press(KeyCode.Escape);
        Assert.False(world.PanelOpen);
        Assert.False(Menu.IsVisible());
        Assert.True(Hud.instance.m_crosshair.enabled);
        world.Run(1);
        // Half a unit in one second shows that movement came back.
        Assert.True(world.Player.transform.position.z > start.z + 0.5f);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Input.Scroll(0.1f);
        world.Frame();
        Assert.NotEqual(zoom, GameCamera.instance.m_distance);
        controller.m_moveDir = Vector3.zero;

        world.Press(KeyCode.F7);
        Assert.True(world.PanelOpen);
        world.Press(KeyCode.F7);
        Assert.False(world.PanelOpen);
        // With the panel closed Escape is the game's again; with a game UI open the key opens nothing.
        world.Press(KeyCode.Escape);
        Assert.True(Menu.IsVisible());
        world.Press(KeyCode.F7);
        Assert.False(world.PanelOpen);
    }

    /// <summary>
    /// The switch reply is driven by hand through Publish, so each stage of a request can be
    /// observed.
    /// </summary>
    [Fact]
    public void ServerSettingsShowTheSnapshotAndASwitchSendsAChangeWhoseResultTheNextSnapshotShows()
    {
        using var world = new ClientWorld();
        world.State = DoorKeeperState(true);
        Assert.True(world.RunUntil(() => world.Hellos > 0));
        world.Press(KeyCode.F7);
        // The status shares one text with the connection type, so it is found through "Type:".
        Assert.Contains("<color=#DBB477>Status:</color> Connected", world.Texts.First(text => text.Contains("Type:")));
        Assert.NotNull(world.Button("DoorKeeper"));
        Assert.NotNull(world.Button("SeaSalvage"));
        Assert.Contains("On", world.Texts);
        var master = world.Switch("Door Keeper");
        Assert.True(master.isOn);
        Assert.True(world.Switch("Close doors behind players").isOn);

        world.Click(master);
        // Assert.Single fails on a second package, so the click sent exactly one request.
        Assert.True(ControlProtocol.TryReadSet(Assert.Single(world.Sets), out var request));
        Assert.Equal(("DoorKeeper", "Enabled", false), (request.Module, request.Key, request.Value));
        // The switch shows the server's value until a snapshot brings another; no second request meanwhile.
        Assert.True(world.Switch("Door Keeper").isOn);
        Assert.False(world.Switch("Door Keeper").IsInteractable());
        Assert.Contains("Applying…", world.Texts);

        var off = DoorKeeperState(false);
        // The reply names the request's id and carries the off switches, which the panel then
        // shows.
        world.Publish(SetResult.Applied, request.Id, off.Switches);
        world.Frame();
        Assert.False(world.Switch("Door Keeper").isOn);
        Assert.Contains("Off", world.Texts);

        // A number is typed, applied, and sent as a numeric change.
        var field = world.Owner.GetComponentsInChildren<TMP_InputField>().Single();
        Assert.Equal("5", field.text);
        field.text = "30";
        world.Click(world.Button("Apply"));
        // The numeric change is the second package; the switch request came first.
        Assert.True(ControlProtocol.TryReadNumericSet(world.Sets[1], out var number));
        Assert.Equal(("DoorKeeper", "CloseDelay", 30d), (number.Module, number.Key, number.Value));
        world.Publish(SetResult.InvalidValue, number.Id);
        world.Frame();
        // Passing true includes inactive objects, so the message is found even on a hidden
        // element.
        Assert.Contains(world.Owner.GetComponentsInChildren<TMP_Text>(true), text => text.text.Contains("The server rejected this value."));

        // SeaSalvage's page shows its unavailable status and the failure-protection reason.
        world.Click(world.Button("SeaSalvage"));
        Assert.Contains("Disabled after error", world.Texts);
        Assert.Contains(world.Texts, text => text.StartsWith("Server failure protection is holding this feature off."));
    }

    [Fact]
    public void RefusedAndReadOnlyChangesShowTheirReasonAndSendNothing()
    {
        using var world = new ClientWorld();
        world.State = DoorKeeperState(true);
        Assert.True(world.RunUntil(() => world.Hellos > 0));
        world.Press(KeyCode.F7);
        world.Click(world.Switch("Door Keeper"));
        Assert.True(ControlProtocol.TryReadSet(Assert.Single(world.Sets), out var request));
        // A rate-limited reply leaves the switch showing the server's value, still on.
        world.Publish(SetResult.RateLimited, request.Id);
        world.Frame();
        Assert.Contains("Too many requests. Try again shortly.", world.Texts);
        Assert.True(world.Switch("Door Keeper").isOn);

        // An unanswered request is given up after its deadline.
        world.Click(world.Switch("Door Keeper"));
        Assert.Equal(2, world.Sets.Count);
        // Six seconds pass the deadline for this second request, which gets no reply.
        world.Run(6);
        Assert.Contains("Couldn’t confirm the change.", world.Texts);

        // A player who is not an admin, or a server that turned admin changes off, sees read-only switches.
        world.State.IsAdmin = false;
        // SetResult.None with request 0 publishes the changed access without answering any
        // request.
        world.Publish(SetResult.None, 0);
        world.Frame();
        Assert.Contains("<color=#DBB477>Access:</color> Read-only", world.Texts.First(text => text.Contains("Type:")));
        Assert.False(world.Switch("Door Keeper").IsInteractable());
        // A read-only player gets no number fields at all.
        Assert.Empty(world.Owner.GetComponentsInChildren<TMP_InputField>());
        world.State.IsAdmin = true;
        world.State.AdminChangesAllowed = false;
        world.Publish(SetResult.None, 0);
        world.Frame();
        Assert.Contains("Admin changes are turned off in the server configuration.", world.Texts);
        Assert.False(world.Switch("Door Keeper").IsInteractable());
    }

    /// <summary>
    /// Client-side switches and the attack key are saved to the client config file with no server
    /// round trip.
    /// </summary>
    [Fact]
    public void ClientSettingsWriteTheClientConfig()
    {
        using var world = new ClientWorld();
        Assert.True(world.RunUntil(() => world.Hellos > 0));
        world.Press(KeyCode.F7);
        world.Click(world.Button("Client Settings"));
        Assert.Contains("Applies to this installation", world.Texts);
        Assert.Contains("F7", world.Texts);
        world.Click(world.Switch("Object interaction logging"));

        world.Click(world.Button("SharedMap"));
        // Several pages have a Debug logging switch; Switch uses Single over active toggles, so
        // only the SharedMap page's one can be matched here.
        world.Click(world.Switch("Automatic markers"));
        world.Click(world.Switch("Debug logging"));

        world.Click(world.Button("TameControls"));
        world.Click(world.Switch("Pet follow toggle"));
        // The attack key starts as Y; clicking its button waits for the next key.
        world.Click(world.Button("Attack key: Y"));
        Assert.NotNull(world.Button("Press a key"));
        // While a key is being chosen, a key press is the choice, even the menu key (a conflict is shown).
        world.Press(KeyCode.K);
        Assert.True(world.PanelOpen);
        Assert.NotNull(world.Button("Attack key: K"));
        world.Click(world.Button("Attack key: K"));
        // Choosing again and pressing F7 binds the menu key too; the panel stays open and shows
        // the conflict.
        world.Press(KeyCode.F7);
        Assert.True(world.PanelOpen);
        Assert.Contains("Shortcut also bound to HeimKit Settings. Rebind either action to use it.", world.Texts);

        // The file holds the final values: F7 has replaced K as the attack key.
        var config = world.ClientConfig;
        Assert.Contains("TraceObjectInteractions = true", config);
        Assert.Contains("AutomaticMarkers = false", config);
        Assert.Contains("TraceSharedMap = true", config);
        Assert.Contains("PetFollowToggle = false", config);
        Assert.Contains("AttackKey = F7", config);
    }

    /// <summary>
    /// The roster arrives as a moderation state message, and every action waits for a confirm
    /// button.
    /// </summary>
    [Fact]
    public void AdministrationListsTheRosterAndSendsABanOrUnbanAfterConfirmation()
    {
        using var world = new ClientWorld();
        world.State = DoorKeeperState(true);
        Assert.True(world.RunUntil(() => world.Hellos > 0));
        world.Frame();
        // The rows cover an online admin, a previous visitor, a session-only guest and a banned
        // player.
        var rows = ModerationProtocol.Encode([
            new ModerationRow(RosterGroup.Online, "Steam_76561197960265729", "Astrid"),
            new ModerationRow(RosterGroup.Previous, "Steam_2", "Bjorn"),
            new ModerationRow(RosterGroup.Previous, "session:7", "Guest"),
            new ModerationRow(RosterGroup.Banned, "Steam_3", "Cnut")]);
        // Chunk from offset 0 sends the first chunk; the later lookups show it carries all four
        // rows here.
        world.Server.Rpc.Invoke(ModerationProtocol.State, ModerationProtocol.Chunk(rows, 0, out _));
        world.Frame();
        world.Press(KeyCode.F7);

        world.Click(world.Button("Server Administration"));
        Assert.NotNull(world.Button("Astrid  (Steam_76561197960265729)"));
        world.Click(world.Button("Previous visitors"));
        // Guest, known only by a session id, has a button that cannot be used.
        Assert.False(world.Button("Guest  (session:7)").IsInteractable());
        world.Click(world.Button("Bjorn  (Steam_2)"));
        Assert.Contains("Ban Bjorn  (Steam_2)?", world.Texts);
        Assert.Empty(world.Moderations);
        // Nothing is sent before confirmation; Ban sends false with the id.
        world.Click(world.Button("Ban"));
        Assert.Equal((false, "Steam_2"), Assert.Single(world.Moderations));

        // After acting, the view shows the banned list, where an unban is confirmed the same way.
        world.Click(world.Button("Cnut  (Steam_3)"));
        // Cancel sends nothing.
        world.Click(world.Button("Cancel"));
        Assert.Single(world.Moderations);
        world.Click(world.Button("Cnut  (Steam_3)"));
        world.Click(world.Button("Unban"));
        Assert.Equal((true, "Steam_3"), world.Moderations[1]);

        // A player who is no longer an admin loses the list.
        world.State.IsAdmin = false;
        world.Publish(SetResult.None, 0);
        world.Frame();
        Assert.DoesNotContain(world.Owner.GetComponentsInChildren<Button>(), button => button.name == "Server Administration");
    }

    /// <summary>A client module in the shape of SharedMapClient and TameControlsClient.</summary>
    sealed class Recorder : IDisposable
    {
        /// <summary>
        /// Shared by every Recorder; each test that uses it clears it first, so indexes count the
        /// creations in that test.
        /// </summary>
        public static readonly List<Recorder> Made = [];
        public int Ticks;
        public bool Disposed;
        public Recorder() => Made.Add(this);
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public void ClientModulesRunOnlyWhileTheServerReportsTheirModuleOnAndTheLocalSwitchAllows()
    {
        Recorder.Made.Clear();
        using var world = new ClientWorld(host: false);
        // Joined as ClientHost joins its parts.
        var settings = new ClientSettings(Paths.ConfigPath);
        // using disposes in reverse order, so modules and then link are disposed before world.
        using var link = new ClientLink("0.2.4", world.Log);
        using var modules = new ClientModuleHost(settings, link, world.Log);
        // The true flag marks DoorKeeper as needing the server, in contrast with TameControls in
        // the next test; each tick adds one.
        modules.Register(new ClientModule<Recorder>("DoorKeeper", true, () => new Recorder(), (module, _) => module.Ticks++));
        // One frame in ClientHost's order: engine, server, link, then modules.
        void Frame() { Engine.Frame(0.1f); world.Server.Update(0.1f); link.Tick(Time.unscaledTime); modules.Tick(Time.unscaledTime); }
        // At most 300 frames, about 30 s.
        bool RunUntil(Func<bool> condition) { for (int i = 0; i < 300 && !condition(); i++) Frame(); return condition(); }

        world.State = DoorKeeperState(true);
        Assert.True(RunUntil(() => Recorder.Made.Count == 1 && Recorder.Made[0].Ticks > 0));
        // The server's switch going off disposes the running instance; going on again makes a new
        // one rather than reviving the old.
        world.Publish(SetResult.None, 0, DoorKeeperState(false).Switches);
        Assert.True(RunUntil(() => Recorder.Made[0].Disposed));
        int ticks = Recorder.Made[0].Ticks;
        world.Publish(SetResult.None, 0, DoorKeeperState(true).Switches);
        Assert.True(RunUntil(() => Recorder.Made.Count == 2 && Recorder.Made[1].Ticks > 0));
        // The disposed first instance got no further ticks.
        Assert.Equal(ticks, Recorder.Made[0].Ticks);

        // The local Client.DoorKeeper Enabled switch stops it although the server allows it.
        settings.BindModule("DoorKeeper").Value = false;
        // Disposal happens as the value is set, before any frame runs, and the value is saved to
        // the client config.
        Assert.True(Recorder.Made[1].Disposed);
        Assert.Contains("Enabled = false", File.ReadAllText(Path.Combine(Paths.ConfigPath, ClientSettings.FileName)));
        settings.BindModule("DoorKeeper").Value = true;
        // Switching back on creates the third instance at once.
        Assert.Equal(3, Recorder.Made.Count);

        // A server without the module's switch keeps a module that needs the server off.
        world.Publish(SetResult.None, 0, DoorKeeperState(true).Switches.Skip(2).ToArray());
        // Skip(2) leaves only SeaSalvage, so DoorKeeper's switch is missing from the snapshot.
        Assert.True(RunUntil(() => Recorder.Made[2].Disposed));
    }

    [Fact]
    public void WithoutHeimKitOnTheServerOnlyModulesThatNeedNoServerRun()
    {
        Recorder.Made.Clear();
        using var world = new ClientWorld(host: false) { Answer = false };
        var settings = new ClientSettings(Paths.ConfigPath);
        using var link = new ClientLink("0.2.4", world.Log);
        using var modules = new ClientModuleHost(settings, link, world.Log);
        modules.Register(new ClientModule<Recorder>("DoorKeeper", true, () => new Recorder(), (module, _) => module.Ticks++));
        modules.Register(new ClientModule<Recorder>("TameControls", false, () => new Recorder(), (module, _) => module.Ticks++));
        // Only the link is ticked here, until it gives up on the server and reports ClientOnly,
        // within 400 frames.
        for (int i = 0; i < 400 && link.State != LinkState.ClientOnly; i++) { Engine.Frame(0.1f); world.Server.Update(0.1f); link.Tick(Time.unscaledTime); }
        Assert.Equal(LinkState.ClientOnly, link.State);
        // Seven unanswered hellos is where the link stops asking.
        Assert.Equal(7, world.Hellos);
        modules.Tick(Time.unscaledTime);
        // Single: only TameControls, which needs no server, was ever created; DoorKeeper never
        // was.
        Assert.True(Recorder.Made.Single().Ticks > 0);
    }

    /// <summary>
    /// The header is the text that holds "Type:".
    /// </summary>
    static string Headline(ClientWorld world) => world.Texts.First(text => text.Contains("Type:"));

    [Fact]
    public void HostedWorldsServersWithoutClientSupportOrOnAnotherProtocolOrWithoutHeimKitShowAsSuch()
    {
        // A world this game hosts counts as local: its own runtime answers for the server.
        using (var world = new ClientWorld(hosted: true))
        {
            world.Run(2);
            world.Press(KeyCode.F7);
            Assert.StartsWith("<color=#DBB477>Type:</color> Hosted world  <color=#9F8055>|</color>  <color=#DBB477>Status:</color> Connected", Headline(world));
            // No hello reaches the loopback server for a hosted world.
            Assert.Equal(0, world.Hellos);
        }
        // Client support off: the server answers the early identification and ignores hellos.
        using (var world = new ClientWorld(server: server => server.Rpc.Register<ZPackage>(ControlProtocol.Identify,
            (rpc, _) => rpc.Invoke(ControlProtocol.Disabled, ControlProtocol.WriteHello("0.2.3")))) { Answer = false })
        {
            world.Run(2);
            world.Press(KeyCode.F7);
            Assert.Contains("<color=#DBB477>Settings:</color> Client support disabled", Headline(world));
            // The Disabled answer carries the server version written by WriteHello.
            Assert.Contains("Client version: 0.2.4   |   Server version: 0.2.3", world.Texts);
            Assert.Contains("Server settings unavailable while client support is disabled", world.Texts);
            int hellos = world.Hellos;
            // Twelve more seconds bring no further hellos after the Disabled answer.
            world.Run(12);
            Assert.Equal(hellos, world.Hellos);
        }
        using (var world = new ClientWorld())
        {
            // Protocol 1 differs from ControlProtocol.Version, and Publish passes that difference
            // on to WriteState.
            world.State.Protocol = 1;
            world.Run(2);
            world.Press(KeyCode.F7);
            Assert.Contains("<color=#DBB477>Settings:</color> Protocol mismatch", Headline(world));
        }
        // No answer to seven hellos: the server has no HeimKit, and the panel does not open.
        using (var world = new ClientWorld { Answer = false })
        {
            world.Press(KeyCode.F7);
            Assert.True(world.PanelOpen);
            // Before any answer, the status reads Checking….
            Assert.Contains("<color=#DBB477>Status:</color> Checking…", Headline(world));
            world.Run(40);
            // After seven hellos without an answer, the panel closes and F7 no longer opens it.
            Assert.Equal(7, world.Hellos);
            Assert.False(world.PanelOpen);
            world.Press(KeyCode.F7);
            Assert.False(world.PanelOpen);
        }
    }

    /// <summary>
    /// Three client traces are switched on from Client Settings and checked in their own log files.
    /// </summary>
    [Fact]
    public void TracesWriteTheirLogsWhenSwitchedOn()
    {
        using var world = new ClientWorld();
        // A wooden chest is spawned from a prefab made for this test.
        var chest = ZNetScene.CreatePrefab("piece_chest_wood", typeof(Container));
        ZNetScene.instance.AddPrefab(chest);
        var container = ZNetScene.SpawnObject(chest, new Vector3(2, 0, 0), Quaternion.identity).GetComponent<Container>();
        var entry = new GameObject("Crypt door").AddComponent<Teleport>();
        var exit = new GameObject("Crypt inside").AddComponent<Teleport>();
        // The entry door stands one unit above ground and the exit far above; each door targets
        // the other.
        entry.transform.position = new Vector3(0, ZoneSystem.instance.GetGroundHeight(Vector3.zero) + 1, 0);
        exit.transform.position = new Vector3(0, 5000, 0);
        (entry.m_targetPoint, exit.m_targetPoint) = (exit, entry);
        // The trace logs are files in the BepInEx root.
        string interactions = Path.Combine(Paths.BepInExRootPath, "HeimKit-interactions.log"), travel = Path.Combine(Paths.BepInExRootPath, "HeimKit-tametravel.log");

        // Switched off, nothing is written.
        container.Interact(world.Player, false, false);
        entry.Interact(world.Player, false, false);
        // Waits for the teleport to finish before checking that no log file was created.
        Assert.True(world.RunUntil(() => !world.Player.IsTeleporting(), 20));
        Assert.False(File.Exists(interactions));
        Assert.False(File.Exists(travel));

        Assert.True(world.RunUntil(() => world.Hellos > 0));
        world.Press(KeyCode.F7);
        world.Click(world.Button("Client Settings"));
        world.Click(world.Switch("Object interaction logging"));
        world.Click(world.Button("TameTravel"));
        world.Click(world.Switch("Debug logging"));
        container.Interact(world.Player, false, false);
        // The interaction line names the chest's ZDO id.
        Assert.Contains($"[interaction] client interact object={container.GetComponent<ZNetView>().GetZDO().m_uid}", File.ReadAllText(interactions));
        exit.Interact(world.Player, false, false);
        var log = File.ReadAllText(travel);
        Assert.Contains("[TameTravel.client] enabled", log);
        Assert.Contains("player_travel_accepted local_peer=", log);
        Assert.Contains("gateway=dungeon_exit", log);
        Assert.True(world.RunUntil(() => File.ReadAllText(travel).Contains("player_arrived"), 20));

        // With TameTravel's debug logging off again, using the entry door leaves the file length
        // unchanged.
        world.Click(world.Switch("Debug logging"));
        var length = new FileInfo(travel).Length;
        entry.Interact(world.Player, false, false);
        world.Run(1);
        Assert.Equal(length, new FileInfo(travel).Length);

        // HeimDefender's trace: a player-built ballista near the player takes a target.
        world.Click(world.Button("HeimDefender"));
        world.Click(world.Switch("Debug logging"));
        ZNetScene.instance.AddPrefab(ZNetScene.CreatePrefab("piece_turret", typeof(Piece), typeof(Turret)));
        // The ballista exists only as a ZDO five units off in x and z, with a creator id set as a
        // player-built piece has.
        var ballista = ZDOMan.instance.CreateNewZDO(world.Player.transform.position + new Vector3(5, 0, 5), "piece_turret".GetStableHashCode());
        ballista.Persistent = true;
        ballista.Set(ZDOVars.s_creator, 42L);
        string defender = Path.Combine(Paths.BepInExRootPath, "HeimKit-HeimDefender-client.log");
        // The client log file must appear within 5 s.
        Assert.True(world.RunUntil(() => File.Exists(defender), 5));
        Assert.Contains($"HeimDefender.target: source=client_owner world={ZNet.instance.GetWorldUID()} ballista={ballista.m_uid}", File.ReadAllText(defender));
        Assert.Contains($"target={world.Player.GetZDOID()} prefab=Player", File.ReadAllText(defender));
    }

    static SwitchState On(string module, bool value = true) => Switch(module, "Enabled", module, true, value, value ? SwitchStatus.On : SwitchStatus.Off);

    /// <summary>
    /// Reads Minimap's non-public m_pins list through reflection.
    /// </summary>
    static List<Minimap.PinData> Pins() => (List<Minimap.PinData>)typeof(Minimap).GetField("m_pins", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Minimap.instance)!;

    /// <summary>
    /// The id ClientWorld's server and the Astrid roster row use; it is also passed as the admin to
    /// HostServer and GameClient.
    /// </summary>
    const string Admin = "Steam_76561197960265729";

    /// <summary>An admin turns a module on or off on the server through the settings panel.</summary>
    static void Toggle(GameClient client, string module)
    {
        // Opens the panel, picks the module's page, flips its Enabled switch and closes the panel
        // again.
        client.Press(KeyCode.F7);
        client.Click(module);
        client.Click("Enabled");
        client.Press(KeyCode.F7);
    }

    [Fact]
    public void SharedMapShowsTheServersMarkersAndAnUnconnectedPortalWhileTheServerRunsItsModule()
    {
        // SharedMap starts off on the server, so the client can first be seen showing nothing.
        using var server = new HostServer("[SharedMap]\nEnabled = false\n", Admin);
        using var client = new GameClient(server, "Astrid", Admin, 300, 300);
        // The player's world: a copper deposit, and a portal named Home whose other end is not built.
        ZDOMan.instance.CreateNewZDO(new Vector3(280, 10, 300), "MineRock_Copper".GetStableHashCode()).Persistent = true;
        var portal = ZDOMan.instance.CreateNewZDO(new Vector3(300, 10, 320), "portal_wood".GetStableHashCode());
        portal.Persistent = true;
        portal.Set(ZDOVars.s_creator, 42L);
        portal.Set(ZDOVars.s_tag, "Home");
        // The one pin whose label starts so, or null while there is none or, for the second that a local sighting and the
        // server's last delivery disagree, more than one.
        Minimap.PinData? Pin(string name) => Pins().Where(pin => pin.m_NamePinData?.PinNameText.text.StartsWith(name) == true).ToList() is [var one] ? one : null;

        // The server runs no SharedMap: the client shows nothing of it.
        client.Run(5);
        Assert.Empty(Pins());

        Toggle(client, "SharedMap");
        // Up to 60 s for both pins; the server's state is the failure message.
        Assert.True(client.RunUntil(() => Pin("Copper") != null && Pin("Home (Unconnected)") != null, 60), server.ToString());
        // An unconnected portal's pin is white, unlike the copper pin.
        Assert.Equal(Color.white, Pin("Home")!.m_iconElement.color);
        Assert.NotEqual(Color.white, Pin("Copper")!.m_iconElement.color);
        // Once the portal is connected, the label and the colour are the game's own.
        portal.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOMan.instance.CreateNewZDO(new Vector3(90, 0, 0), portal.GetPrefab()).m_uid);
        // Connecting the portal to a new ZDO of the same prefab drops the "(Unconnected)" suffix.
        Assert.True(client.RunUntil(() => Pin("Home")?.m_NamePinData.PinNameText.text == "Home", 10));
        // One more frame before the colour is checked.
        client.Run(0.1f);
        Assert.NotEqual(Color.white, Pin("Home")!.m_iconElement.color);

        // The admin turns SharedMap off: its markers leave the map.
        Toggle(client, "SharedMap");
        Assert.True(client.RunUntil(() => Pins().Count == 0, 10));
        // The personal ledger was kept for this world and character.
        Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "SharedMap", $"{ZNet.instance.GetWorldUID():X16}-{Player.m_localPlayer.GetPlayerID():X16}.personal")));
        // No warning or error was logged during the whole run.
        Assert.DoesNotContain(client.World.Lines, line => line.StartsWith("Warning") || line.StartsWith("Error"));
    }

    [Fact]
    public void WithoutHeimKitOnTheServerSharedMapMarksWhatThePlayerFindsHimself()
    {
        using var world = new ClientWorld { Answer = false };
        var portal = ZDOMan.instance.CreateNewZDO(new Vector3(20, 0, 0), "portal_wood".GetStableHashCode());
        portal.Persistent = true;
        portal.Set(ZDOVars.s_creator, 42L);
        portal.Set(ZDOVars.s_tag, "Home");
        // Without a server answer, the client itself still finds and pins the unconnected portal
        // within 60 s.
        Assert.True(world.RunUntil(() => Pins().Any(pin => pin.m_name == "Home (Unconnected)"), 60));
        Assert.Equal(7, world.Hellos);
    }

    [Fact]
    public void PettingHisTameMakesItFollowThePlayerThroughTheServersTameControls()
    {
        using var server = new HostServer("[SharedMap]\nEnabled = false\n[TameControls]\nEnabled = false\n", Admin);
        using var client = new GameClient(server, "Astrid", Admin, 10, 10);
        var boar = ZDOMan.instance.CreateNewZDO(GameClient.Ground(12, 10), "Boar".GetStableHashCode());
        boar.Persistent = true;
        boar.Set(ZDOVars.s_tamed, true);
        // The follow value holds a player name, or is empty when nothing is followed.
        string Follow() => boar.GetString(ZDOVars.s_follow);
        // Interacts as the local player with the Tameable whose ZDO is the boar; Single expects
        // exactly one.
        bool Pet() => UnityEngine.Object.FindObjectsOfType<Tameable>().Single(t => t.GetComponent<ZNetView>()?.GetZDO() == boar)
            .Interact(Player.m_localPlayer, false, false);

        // The server runs no TameControls: petting is the game's own.
        client.Run(4);
        Assert.True(Pet());
        client.Run(3);
        // The game's own petting leaves the follow target empty.
        Assert.Equal("", Follow());

        Toggle(client, "TameControls");
        client.Run(4);
        Assert.True(Pet());
        // With the server module on, petting sets follow to Astrid within 10 s.
        Assert.True(client.RunUntil(() => Follow() == "Astrid", 10), server.ToString());
        client.Run(5);
        // Five more seconds show the value stays, and the server logged no unconfirmed request.
        Assert.Equal("Astrid", Follow());
        Assert.False(server.Logged("was not confirmed"), server.ToString());

        // The local pet switch stops the requests although the server allows them.
        client.Press(KeyCode.F7);
        client.Click("Client Settings");
        client.Click("TameControls");
        client.Click("Pet follow toggle");
        client.Press(KeyCode.Escape);
        Assert.True(Pet());
        client.Run(3);
        // Petting still succeeds but follow is unchanged, so no toggle request went out.
        Assert.Equal("Astrid", Follow());
    }

    [Fact]
    public void HisTamesAttackTheFoeThePlayerAimsAtWithTheAttackKey()
    {
        using var server = new HostServer("[SharedMap]\nEnabled = false\n");
        using var client = new GameClient(server, "Astrid", Admin);
        // The player's own wolf follows him; a wild wolf stands 40 m away, beyond what his wolf notices by itself.
        var wolf = ZDOMan.instance.CreateNewZDO(GameClient.Ground(3, 0), "Wolf".GetStableHashCode());
        wolf.Persistent = true;
        wolf.Set(ZDOVars.s_tamed, true);
        wolf.Set(ZDOVars.s_follow, "Astrid");
        var foe = ZDOMan.instance.CreateNewZDO(GameClient.Ground(0, 40), "Wolf".GetStableHashCode());
        foe.Persistent = true;
        // NaN while the foe has no stored health.
        float Health() => foe.GetFloat(ZDOVars.s_health, float.NaN);
        // Both wolves must be instantiated before aiming.
        Assert.True(client.RunUntil(() => ZNetScene.instance.FindInstance(foe) != null && ZNetScene.instance.FindInstance(wolf) != null, 10));
        // Four seconds pass before the baseline health is read.
        client.Run(4);
        float before = Health();

        // He aims at the wild wolf and presses the attack key (Y): the server sends his wolf, which attacks.
        var camera = GameCamera.instance.transform;
        // The camera sits two units above the player and faces the foe's center point.
        camera.position = Player.m_localPlayer.transform.position + Vector3.up * 2f;
        camera.rotation = Quaternion.LookRotation(ZNetScene.instance.FindInstance(foe).GetComponent<Character>().GetCenterPoint() - camera.position);
        // Y is the default attack key, as the client settings test shows.
        client.Press(KeyCode.Y);
        Assert.True(client.RunUntil(() => Health() < before, 20), server.ToString());
        // The server's feedback shows on his screen.
        Assert.Contains("1 of 1 nearby follower(s) accepted the attack order.", MessageHud.instance.m_messageText.text);
    }
}
