/*
 * Checks the startup guard around server modules. Start registers one module whose Initialize
 * throws and one that succeeds, starts the server and runs for a second. A second TestWorld opened
 * on the same root reloads the same saved world, so anything the first run wrote carries over. The
 * first test expects the failure to be recorded and the failing module to be skipped on the next
 * start. The second expects a newer game version to archive and verify the world before any module
 * starts, and a later start to verify that same backup.
 */
using HeimKit.Core.Scheduling;

namespace HeimKit.Tests;

public class StartupTests
{
    sealed class Probe(string name, bool fail) : IServerModule
    {
        public int Starts, Ticks;
        public string Name => name;
        public bool IsActive { get; private set; }
        /// <summary>
        /// Starts is counted before the throw. A count of 1 therefore shows the broken module was
        /// tried, and 0 on the second run shows it was skipped.
        /// </summary>
        public void Initialize(string gameVersion) { Starts++; if (fail) throw new InvalidOperationException("broken on purpose"); IsActive = true; }
        public void Tick(float now) => Ticks++;
        public void Shutdown() => IsActive = false;
    }

    static (Probe Broken, Probe Healthy) Start(TestWorld world)
    {
        Probe broken = new("Broken", true), healthy = new("Healthy", false);
        // The factories hand back the probes made here, so the test can read their counters
        // afterwards.
        world.StartCore((host, _, _, _) =>
        {
            host.Register(() => broken, "Broken");
            host.Register(() => healthy, "Healthy");
        }, startup: true);
        world.StartServer();
        world.Run(1);
        return (broken, healthy);
    }

    [Fact]
    public void AModuleThatFailsAtStartStaysDisabledForTheSameWorldAndVersion()
    {
        string root;
        using (var world = new TestWorld(start: false))
        {
            root = world.Root;
            var (broken, healthy) = Start(world);
            Assert.Equal(1, broken.Starts);
            Assert.True(healthy.IsActive && healthy.Ticks > 0);
            Assert.Contains("Broken", File.ReadAllText(world.Protection!.RecordPath));
        }
        using (var again = new TestWorld(start: false, root: root))
        {
            var (broken, healthy) = Start(again);
            Assert.Equal(0, broken.Starts);
            Assert.True(healthy.IsActive);
            Assert.True(again.Logged("disabled features: 1"));
        }
    }

    [Fact]
    public void ANewerGameVersionArchivesTheWorldBeforeAnyModuleStarts()
    {
        string root;
        // The world was played on the audited version before the game was upgraded.
        using (var before = new TestWorld()) root = before.Root;
        using (var world = new TestWorld(start: false, root: root) { GameVersion = "1.0.40" })
        {
            var probe = new Probe("Healthy", false);
            world.StartCore((host, _, _, _) => host.Register(() => probe, "Healthy"), startup: true);
            // This runs half a second before the server starts, so the probe must not have been
            // initialised yet.
            world.Run(0.5f);
            Assert.Equal(0, probe.Starts);
            world.StartServer();
            world.Run(0.5f);
            Assert.Equal(1, probe.Starts);
            var backups = Path.Combine(BepInEx.Paths.ConfigPath, "HeimKit", "Backups");
            Assert.Single(Directory.GetFiles(backups, "upgrade-*.zip"));
            // This picks the backup's record file; the failures record beside it shares the
            // upgrade- prefix and is excluded.
            var record = Assert.Single(Directory.GetFiles(backups, "upgrade-*.xml"), f => !f.EndsWith(".failures.xml"));
            Assert.Contains("Complete", File.ReadAllText(record));
            Assert.True(world.Logged("Created and verified a world backup"));
        }
        // A third start at the same version finds the backup and only verifies it, and the module
        // still starts once.
        using var again = new TestWorld(start: false, root: root) { GameVersion = "1.0.40" };
        var second = new Probe("Healthy", false);
        again.StartCore((host, _, _, _) => host.Register(() => second, "Healthy"), startup: true);
        again.StartServer();
        again.Run(0.5f);
        Assert.Equal(1, second.Starts);
        Assert.True(again.Logged("Verified the existing backup"));
    }
}
