/*
 * Tests for the SharedMap module, which the asserts show merging explored cells and pins into
 * cartography-table ZDOs, keeping its own store files beside the config and answering client RPCs.
 * Start writes a config with one-second table and save intervals, can seed the world before the
 * core starts, and Ready also waits for the first-run import. Helpers build table payloads in the
 * gzip layout that Explored and Pins read back, and they place portals, location proxies and
 * location prefabs. The tests cover sharing after a restart, generated pins, upload refusal, the
 * import, pin administration and the per-client marker and policy RPCs.
 */
using System.IO.Compression;
using HeimKit.Features.SharedMap;
using HeimKit.Features.SharedMap.Models;
using HeimKit.Core.Scheduling;
using UnityEngine;

namespace HeimKit.Tests;

public class SharedMapTests
{
    /// <summary>
    /// Cells per minimap side; it is passed to every decode and used for every payload built in
    /// this file.
    /// </summary>
    const int Size = 256;

    /// <summary>A server with a minimap of 256 cells of 12 m and the module joined as GameplayModules joins it.</summary>
    static TestWorld Start(string settings = "", Action<TestWorld>? before = null)
    {
        var world = new TestWorld();
        // No raid pauses the module's work.
        RandEventSystem.instance.m_eventChance = 0f;
        var map = Minimap.instance;
        // Size and the 0.5 explore interval are the same values Explored gives to
        // SharedMapExploration, so payloads read here match the module's map.
        map.m_textureSize = Size; map.m_exploreInterval = 0.5f;
        // Runs before the config is written and the core started, so objects it creates already
        // exist when the first-run import runs.
        before?.Invoke(world);
        Directory.CreateDirectory(Path.GetDirectoryName(world.ConfigPath)!);
        // Any extra settings are appended under the same [SharedMap] section.
        File.WriteAllText(world.ConfigPath, "[SharedMap]\nTableIntervalSeconds = 1\nSaveIntervalSeconds = 1\n" + settings);
        world.StartCore((host, config, log, players) =>
            host.Register(() => new SharedMap(config, log, players), "SharedMap", true));
        return world;
    }

    /// <summary>
    /// Stores live in HeimKit/SharedMap beside the config and are named after the world UID in 16
    /// hex digits; a UID of 255 would give world-00000000000000FF.map.
    /// </summary>
    static string Store(TestWorld world, string suffix) =>
        Path.Combine(Path.GetDirectoryName(world.ConfigPath)!, "HeimKit", "SharedMap", $"world-{ZNet.instance.GetWorldUID():X16}{suffix}");

    static SharedMapExploration Explored(byte[]? table)
    {
        var exploration = new SharedMapExploration(Size, 12f, 100f, 0.5f);
        // Decode reads the table bytes for a map of this size, and ImportValidated fills a fresh
        // exploration so that IsExplored can be asked about world x and z.
        SharedMapTableData.ImportValidated(exploration, SharedMapTableData.Decode(Size, table));
        return exploration;
    }

    /// <summary>Joins a player whose character has health (the map samples living characters only).</summary>
    static LoopbackClient Join(TestWorld world, string name, Vector3 position)
    {
        var client = world.Join(name, position);
        client.GetZDO(client.CharacterID).Set(ZDOVars.s_health, 100f);
        return client;
    }

    /// <summary>
    /// Created directly on the server, so the server owns these tables, unlike the client-made
    /// table in PlayerUploadsAreRefusedWhenMapWritesAreOff.
    /// </summary>
    static ZDO Table(Vector3 position) => ZDOMan.instance.CreateNewZDO(position, "piece_cartographytable".GetStableHashCode());

    [Fact]
    public void ExplorationIsSharedSavedAndLoadedAfterRestart()
    {
        using var world = Start();
        var client = Join(world, "Astrid", new Vector3(300, 10, 300));
        // The .map store appears once the first-run import is done; the tests wait for it before
        // they rely on tables.
        Assert.True(world.RunUntil(() => File.Exists(Store(world, ".map")), 120), "the first-run import did not finish");
        var table = Table(new Vector3(300, 10, 320));
        // The player stands at 300,300, so that cell must reach the table, while -600,-600 must
        // stay unexplored.
        Assert.True(world.RunUntil(() => Explored(table.GetByteArray(ZDOVars.s_data)).IsExplored(300, 300), 300), string.Join("\n", world.Lines));
        Assert.False(Explored(table.GetByteArray(ZDOVars.s_data)).IsExplored(-600, -600));
        // The first table is destroyed and the player is moved away, so the second table can only
        // learn about 300,300 from the module's kept or saved map.
        ZDOMan.instance.DestroyZDO(table);
        TestWorld.Move(client, new Vector3(-600, 10, -600));
        world.Run(2);
        var path = Store(world, ".map");
        // The saved store starts with the ASCII magic HKSM.
        Assert.Equal("HKSM"u8.ToArray(), File.ReadAllBytes(path).Take(4).ToArray());
        // An empty Reapply restarts the module, and the shared map must survive that restart.
        world.Host.Reapply("SharedMap", () => { });
        var second = Table(new Vector3(-600, 10, -620));
        Assert.True(world.RunUntil(() => Explored(second.GetByteArray(ZDOVars.s_data)).IsExplored(300, 300), 300), string.Join("\n", world.Lines));
    }

    /// <summary>A table's data as a player's map writes it: version 3, no explored cells, the given pins.</summary>
    static byte[] TableData(params MapPin[] pins) => TableData(null, pins);

    static byte[] TableData(SharedMapExploration? explored, params MapPin[] pins)
    {
        using var output = new MemoryStream();
        // leaveOpen true keeps output usable after the gzip stream is disposed, and disposing it
        // flushes the compressed bytes before ToArray reads them.
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true))
        using (var writer = new BinaryWriter(gzip))
        {
            // Writes the version, the cell count and one byte per cell, then the pin count and
            // each pin's fields in the order ReadPins expects.
            writer.Write(3); writer.Write(Size * Size); writer.Write(explored?.Pixels ?? new byte[Size * Size]);
            writer.Write(pins.Length);
            foreach (var pin in pins)
            {
                writer.Write(pin.Owner); writer.Write(pin.Name); writer.Write(pin.X); writer.Write(pin.Y); writer.Write(pin.Z);
                writer.Write(pin.Icon); writer.Write(pin.Checked); writer.Write(pin.Author);
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Reads the pins from the table's data field for a map of this size.
    /// </summary>
    static IReadOnlyList<MapPin> Pins(ZDO table) => SharedMapTableData.ReadPins(Size, table.GetByteArray(ZDOVars.s_data));

    static bool HasPin(ZDO table, string name) => Pins(table).Any(p => p.Name == name);

    static ZDO Portal(Vector3 position, string tag)
    {
        var portal = ZDOMan.instance.CreateNewZDO(position, "portal_wood".GetStableHashCode());
        // The tag becomes the pin name the tests look for, as in Lost (Unconnected).
        portal.Set(ZDOVars.s_creator, 42L);
        portal.Set(ZDOVars.s_tag, tag);
        return portal;
    }

    static TestWorld Ready(string settings = "")
    {
        var world = Start(settings);
        Assert.True(world.RunUntil(() => File.Exists(Store(world, ".map")), 120), "the first-run import did not finish");
        return world;
    }

    [Fact]
    public void TablesGetThePinsAndLoseDeathPins()
    {
        using var world = Ready();
        Join(world, "Astrid", new Vector3(300, 10, 300));
        var table = Table(new Vector3(300, 10, 320));
        // Two pins with owner 7: Home with icon 0 and Death with icon 4.
        table.Set(ZDOVars.s_data, TableData(new MapPin(7, "Home", 310, 10, 310, 0), new MapPin(7, "Death", 320, 10, 320, 4)));
        Portal(new Vector3(300, 10, 380), "Lost");
        // The unconnected portal tagged Lost must gain a pin named Lost (Unconnected); on failure
        // the message lists the table's pin names.
        Assert.True(world.RunUntil(() => HasPin(table, "Lost (Unconnected)"), 300), string.Join(", ", Pins(table).Select(p => p.Name)));
        Assert.True(HasPin(table, "Home"));
        // Read again with the extra true argument, the table may hold no pin with icon 4 any more.
        Assert.DoesNotContain(SharedMapTableData.ReadPins(Size, table.GetByteArray(ZDOVars.s_data), true), p => p.Icon == 4);
        // One key per generated pin rides beside the data, for the clients to match their pins.
        var generated = Pins(table).Where(p => SharedMapTableData.ManagedOwner(p.Owner)).ToList();
        // There are 32 bytes per generated pin, so three generated pins would give a 96-byte keys
        // field.
        Assert.Equal(generated.Count * 32, table.GetByteArray(SharedMapTableKeys.Field)?.Length);
    }

    [Fact]
    public void PortalsAreGroupedAtTheGroupingDistance()
    {
        using var world = Ready();
        Join(world, "Astrid", new Vector3(300, 10, 300));
        var table = Table(new Vector3(300, 10, 320));
        var a = Portal(new Vector3(310, 10, 300), "Home");
        var b = Portal(new Vector3(330, 10, 300), "Home");
        // Linked both ways, so neither portal counts as unconnected.
        a.SetConnection(ZDOExtraData.ConnectionType.Portal, b.m_uid);
        b.SetConnection(ZDOExtraData.ConnectionType.Portal, a.m_uid);
        // Two portals 20 m apart with the same tag are merged into one Multi Portals (2) pin at
        // the default grouping distance.
        Assert.True(world.RunUntil(() => HasPin(table, "Multi Portals (2)"), 300), string.Join(", ", Pins(table).Select(p => p.Name)));
        Assert.DoesNotContain(Pins(table), p => p.Name.Contains("Unconnected"));
        // The settings panel sets the grouping distance to zero: each portal gets its own marker.
        var module = world.Host.Modules.Single(m => m.Name == "SharedMap");
        ((IModuleNumericSettings)module).NumericSettings.Single().Entry.BoxedValue = 0f;
        // The setting is changed without Reapply; once grouping is off, both portals show as
        // separate pins named Home, after their tag.
        Assert.True(world.RunUntil(() => Pins(table).Count(p => p.Name == "Home") == 2, 300), string.Join(", ", Pins(table).Select(p => p.Name)));
        // The "Portal markers" switch turns the portal markers off.
        var portals = ((IModuleSwitches)module).Switches.Single(s => s.Label == "Portal markers");
        Assert.True(world.Host.Reapply("SharedMap", () => portals.Entry.Value = false, portals));
        Assert.True(world.RunUntil(() => !HasPin(table, "Home"), 300), string.Join(", ", Pins(table).Select(p => p.Name)));
    }

    [Fact]
    public void PlayerUploadsAreRefusedWhenMapWritesAreOff()
    {
        using var world = Ready();
        var client = Join(world, "Astrid", new Vector3(300, 10, 300));
        // Made by the client, so the client owns the table and its data changes reach the server
        // as a player upload.
        var table = client.CreateZDO(new Vector3(300, 10, 320), "piece_cartographytable".GetStableHashCode());
        // Waits until the module has written map data into the client's table.
        Assert.True(world.RunUntil(() => ZDOMan.instance.GetZDO(table.m_uid)?.GetByteArray(ZDOVars.s_data) != null, 300));
        var server = ZDOMan.instance.GetZDO(table.m_uid);
        table.Set(ZDOVars.s_data, TableData(new MapPin(7, "Mine", 310, 10, 310, 0)));
        Assert.True(world.RunUntil(() => HasPin(server, "Mine"), 60));
        // The upload carried no explored cells, yet the server's copy still shows 300,300, so the
        // upload was merged with the shared map.
        Assert.True(Explored(server.GetByteArray(ZDOVars.s_data)).IsExplored(300, 300), "the upload was not merged with the shared map");
        // The "Allow player map writes" switch goes off in place; the next upload is refused.
        var module = world.Host.Modules.Single(m => m.Name == "SharedMap");
        var writes = ((IModuleSwitches)module).Switches.Single(s => s.Label == "Allow player map writes");
        Assert.True(world.Host.Reapply("SharedMap", () => writes.Entry.Value = false, writes));
        // Unlike the Enabled switch, this switch leaves the module active.
        Assert.True(module.IsActive);
        table.Set(ZDOVars.s_data, TableData(new MapPin(7, "Other", 330, 10, 330, 0)));
        world.Run(3);
        // Three runs later the refused upload has added nothing, and the pin from the earlier
        // accepted upload remains.
        Assert.False(HasPin(server, "Other"));
        Assert.True(HasPin(server, "Mine"));
    }

    [Fact]
    public void FirstRunImportsTheExistingTables()
    {
        // The exploration an older table already holds, with only -600,-600 revealed.
        var old = new SharedMapExploration(Size, 12f, 100f, 0.5f);
        old.Reveal(-600, -600);
        // A second table's map field cannot be read: the import skips it, warns and keeps the module on.
        using var world = Start(before: _ =>
        {
            Table(new Vector3(-600, 10, -600)).Set(ZDOVars.s_data, TableData(old));
            // Four bytes the import cannot read as table map data.
            Table(new Vector3(-300, 10, -600)).Set(ZDOVars.s_data, new byte[] { 1, 2, 3, 4 });
        });
        Assert.True(world.RunUntil(() => File.Exists(Store(world, ".map")), 120), "the first-run import did not finish");
        // The import reports 1 of 2 tables used and logs the skipped payload, and the module stays
        // active.
        Assert.True(world.Logged("from 1 of 2 existing cartography tables"), string.Join("\n", world.Lines));
        Assert.True(world.Logged("First-run import skipped 1 invalid table map payloads"));
        Assert.True(world.Host.Modules.Single(m => m.Name == "SharedMap").IsActive);
        Join(world, "Astrid", new Vector3(300, 10, 300));
        var table = Table(new Vector3(300, 10, 320));
        // A table placed later, far from -600,-600, still learns that cell from the imported map.
        Assert.True(world.RunUntil(() => Explored(table.GetByteArray(ZDOVars.s_data)).IsExplored(-600, -600), 300));
    }

    /// <summary>A place's prefab (an asset loaded on demand) under an inactive holder, listed among the world's locations.</summary>
    static GameObject Location(string name, Action<GameObject> build)
    {
        // Because the holder is inactive, the root and its children stay inactive in the scene;
        // the root is registered by name and listed as a zone location.
        var holder = new GameObject("_Assets"); holder.SetActive(false);
        var root = new GameObject(name);
        root.transform.SetParent(holder.transform, false);
        root.AddComponent<Location>();
        build(root);
        SoftReferenceableAssets.AssetRegistry.Register(name, root);
        ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_name = name, m_prefab = new(name) });
        return root;
    }

    static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = local;
        return child;
    }

    static ZDO Proxy(string location, Vector3 position)
    {
        var proxy = ZDOMan.instance.CreateNewZDO(position, "LocationProxy".GetStableHashCode());
        proxy.Persistent = true;
        // The proxy refers to its location only by the hash of the name, so that name must match
        // one that Places registered.
        proxy.Set(ZDOVars.s_location, location.GetStableHashCode());
        return proxy;
    }

    static void Places(TestWorld world)
    {
        Location("Crypt2", root =>
        {
            // Crypt2 gets an interior 5000 m up, with paired teleports whose hover texts mark the
            // entrance and the exit.
            root.GetComponent<Location>().m_hasInterior = true;
            var enter = Child(root, "Entrance", new Vector3(0, 0, 5)).AddComponent<Teleport>();
            var exit = Child(Child(root, "Interior", new Vector3(0, 5000, 0)), "Exit", Vector3.zero).AddComponent<Teleport>();
            enter.m_hoverText = "$location_enter"; exit.m_hoverText = "$location_exit";
            enter.m_targetPoint = exit; exit.m_targetPoint = enter;
        });
        Location("Runestone_Boars", root =>
        {
            // Runestone_Boars carries a RuneStone one metre above its root.
            var stone = Child(root, "Stone", new Vector3(0, 1, 0));
            stone.AddComponent<RuneStone>(); stone.AddComponent<LodFadeInOut>(); stone.AddComponent<StaticPhysics>();
        });
    }

    [Fact]
    public void DepositsDungeonsAndRunestonesBecomePins()
    {
        using var world = Start(before: Places);
        Assert.True(world.RunUntil(() => File.Exists(Store(world, ".map")), 120), "the first-run import did not finish");
        // A persistent copper deposit 20 m west of where the player will stand.
        var deposit = ZDOMan.instance.CreateNewZDO(new Vector3(280, 10, 300), "MineRock_Copper".GetStableHashCode());
        deposit.Persistent = true;
        var crypt = Proxy("Crypt2", new Vector3(340, 10, 300));
        var stone = Proxy("Runestone_Boars", new Vector3(300, 10, 250));
        Join(world, "Astrid", new Vector3(300, 10, 300));
        var table = Table(new Vector3(300, 10, 350));
        string names() => string.Join(", ", Pins(table).Select(p => p.Name + "@" + p.X + "," + p.Z));
        Assert.True(world.RunUntil(() => HasPin(table, "Burial Chamber") && HasPin(table, "Boar Runestone")
            && Pins(table).Any(p => p.Name.StartsWith("Copper")), 300), names() + "\n" + string.Join("\n", world.Lines));
        // The Burial Chamber pin sits at 340,305: the crypt proxy at 340,300 plus the entrance's
        // local offset of 5 on z.
        Assert.Contains(Pins(table), p => p.Name == "Burial Chamber" && p.X == 340 && p.Z == 305);
        // Mined out: the deposit's only section has no health left, and its pin goes.
        deposit.Set("Health0".GetStableHashCode(), 0f);
        Assert.True(world.RunUntil(() => !Pins(table).Any(p => p.Name.StartsWith("Copper")), 300), names());
        Assert.True(HasPin(table, "Burial Chamber"));
        // The places are gone and the module restarts: their markers come back from the saved stores.
        ZDOMan.instance.DestroyZDO(crypt); ZDOMan.instance.DestroyZDO(stone);
        world.Host.Reapply("SharedMap", () => { });
        // Each store file begins with its own four-letter ASCII magic.
        foreach (var (suffix, magic) in new[] { (".entrances", "HKDG"), (".runestones", "HKML"), (".resources", "HKRD") })
            Assert.Equal(System.Text.Encoding.ASCII.GetBytes(magic), File.ReadAllBytes(Store(world, suffix)).Take(4).ToArray());
        var fresh = Table(new Vector3(300, 10, 280));
        Assert.True(world.RunUntil(() => HasPin(fresh, "Burial Chamber") && HasPin(fresh, "Boar Runestone"), 300), names());
        // The mined-out deposit does not come back after the restart.
        Assert.DoesNotContain(Pins(fresh), p => p.Name.StartsWith("Copper"));
    }

    [Fact]
    public void ADepositSeenLiveAgainAfterItWasMinedOutIsSavedLoadably()
    {
        // Uses a fresh temporary directory, so no earlier store can be loaded by mistake.
        var directory = Directory.CreateTempSubdirectory("heimkit-resources").FullName;
        var store = new SharedMapResourceStore(directory, 255);
        // Three observations of one copper deposit at 10,0,10, ending with it seen live again;
        // after a save and reload the single deposit must not be depleted.
        store.Observe(ResourceKind.Copper, 10, 0, 10, false, true, new MiningProgress(2, 4));
        store.Observe(ResourceKind.Copper, 10, 0, 10, true, false);
        store.Observe(ResourceKind.Copper, 10, 0, 10, false, false);
        store.Save();
        var loaded = new SharedMapResourceStore(directory, 255);
        Assert.True(loaded.Load());
        Assert.False(Assert.Single(loaded.Deposits).Depleted);
    }

    [Fact]
    public void PinAdministrationFindsRemovesAndAllows()
    {
        using var world = Ready();
        Join(world, "Astrid", new Vector3(300, 10, 300));
        var table = Table(new Vector3(300, 10, 320));
        var camp = new MapPin(7, "Camp", 310, 10, 310, 0);
        table.Set(ZDOVars.s_data, TableData(camp, new MapPin(7, "Home", 330, 10, 330, 0)));
        // Identity gives the pin id that find prints and that remove and allow take.
        var id = SharedMapPinRemovals.Identity(camp);
        var request = Store(world, ".pin-admin.request");
        // Each command is written to the request file; once it is handled, the expected line is
        // logged and the file is deleted.
        void Command(string text, string logged)
        {
            File.WriteAllText(request, text);
            Assert.True(world.RunUntil(() => world.Logged(logged), 120), string.Join("\n", world.Lines));
            Assert.False(File.Exists(request));
        }
        Command("find Camp", "Table pin " + id + ": \"Camp\"");
        // Remove sweeps Camp from the table while Home stays, and records the removal in a
        // .pin-removals store that begins with HKRM.
        Command("remove " + id, "Selected-pin cleanup sweep completed");
        Assert.False(HasPin(table, "Camp"));
        Assert.True(HasPin(table, "Home"));
        Assert.Equal("HKRM"u8.ToArray(), File.ReadAllBytes(Store(world, ".pin-removals")).Take(4).ToArray());
        // A removed pin is stripped from an upload too, until it is allowed again.
        table.Set(ZDOVars.s_data, TableData(camp));
        Assert.False(HasPin(table, "Camp"));
        Command("allow " + id, "Future uploads allowed for pin " + id + ".");
        table.Set(ZDOVars.s_data, TableData(camp));
        Assert.True(HasPin(table, "Camp"));
        // A malformed request stays on disk and is warned about.
        File.WriteAllText(request, "remove Camp");
        Assert.True(world.RunUntil(() => world.Logged("Could not process pin-administration request"), 60));
        Assert.True(File.Exists(request));
    }

    [Fact]
    public void NearbyMarkersAndThePolicyAreDelivered()
    {
        using var world = Start(before: Places);
        Assert.True(world.RunUntil(() => File.Exists(Store(world, ".map")), 120), "the first-run import did not finish");
        // A persistent copper deposit 20 m west of Astrid, whose marker the alias below refers to.
        ZDOMan.instance.CreateNewZDO(new Vector3(280, 10, 300), "MineRock_Copper".GetStableHashCode()).Persistent = true;
        var client = Join(world, "Astrid", new Vector3(300, 10, 300));
        // Player id 77 is the value given to Decode below for this player's markers.
        client.GetZDO(client.CharacterID).Set(ZDOVars.s_playerID, 77L);
        // The policy maps the deposit's client-side id (kind and position) to the server's cluster id.
        var alias = new byte[64];
        // Two 32-byte keys: at offset 0 the deposit's id built from its kind and position, and at
        // offset 32 the id "1", both searched for later in the policy.
        SharedMapTableKeys.Encode(SharedMapPinState.MarkerKey(long.MinValue + 1, SharedMapPortalIdentity.Create((int)ResourceKind.Copper, 280, 10, 300)), alias, 0);
        SharedMapTableKeys.Encode(SharedMapPinState.MarkerKey(long.MinValue + 1, "1"), alias, 32);
        Portal(new Vector3(300, 10, 380), "Lost");
        // A second portal far away with its own player and table, so Far becomes a published
        // marker that must still stay out of Astrid's nearby list.
        Portal(new Vector3(900, 10, 900), "Far");
        Join(world, "Bjorn", new Vector3(900, 10, 880));
        var far = Table(new Vector3(900, 10, 860));
        Assert.True(world.RunUntil(() => HasPin(far, "Far (Unconnected)"), 300), "the far portal is no published marker");
        byte[]? markers = null, policy = null;
        // The handlers only keep the latest payloads; the loop below decodes them.
        client.Rpc.Register<ZPackage>("HeimKit_MapMarkers1", (_, pkg) => markers = pkg.GetArray());
        client.Rpc.Register<ZPackage>("HeimKit_MapPolicy2", (_, pkg) => policy = pkg.GetArray());
        List<SharedMapPersonalMarker> rows = [];
        Vector3 centre = default;
        Assert.True(world.RunUntil(() =>
        {
            // Both queries are sent again on each loop; the policy query carries the int at offset
            // 8 of the last policy received, or 0 before any has arrived.
            client.Rpc.Invoke("HeimKit_MapNearby1", 3);
            client.Rpc.Invoke("HeimKit_MapPolicyQuery2", policy == null ? 0 : BitConverter.ToInt32(policy, 8));
            // Decode is given the world UID, player 77 and the same 3 sent with the nearby query,
            // and returns the rows and the centre.
            if (markers != null) rows = SharedMapPersonalMarkers.Decode(markers, ZNet.instance.GetWorldUID(), 77L, 3, out centre, out _);
            // The loop finishes once the Lost marker has arrived and the policy holds the alias
            // bytes somewhere after its first 20 bytes.
            return rows.Any(r => r.Pin.Name == "Lost (Unconnected)") && policy != null && policy.AsSpan(20).IndexOf(alias) >= 0;
        }, 300), string.Join("\n", world.Lines));
        // The centre's x is 300, Astrid's x.
        Assert.Equal(300f, centre.x);
        Assert.DoesNotContain(rows, r => r.Pin.Name.StartsWith("Far"));
        // The policy starts with the world UID, and the int at offset 12 has the PortalMarkerSync
        // category bit set.
        Assert.Equal(ZNet.instance.GetWorldUID(), BitConverter.ToInt64(policy!, 0));
        Assert.Equal(SharedMapPersonalMarkers.Category("PortalMarkerSync"), BitConverter.ToInt32(policy!, 12) & SharedMapPersonalMarkers.Category("PortalMarkerSync"));
    }
}
