/*
 * Drives the admin commands through the console on a test host and checks their replies. It also
 * checks the scene the host reports and the per-world state file under the plugin's config folder.
 * Each test builds a fresh world with Start before typing.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using AdminAnimals.Core;
using Xunit;

namespace AdminAnimals.Tests;

public class CommandTests : HostTest
{
    /// <summary>
    /// The 1 matches the world UID that World.Create uses unless it is given another.
    /// </summary>
    private string WorldFile => Path.Combine(Folder, "BepInEx", "config", "AdminAnimals", "world-1.dat");
    private static AnimalNetwork Network => Plugin.Instance.Network;

    [Fact]
    public void AnimalformMakesTheNamedPlayerTheAnimalWithToolsDisabledUntilReleased()
    {
        Player player = Start();
        Assert.Contains("Admin is now wolf with tools disabled until admin release.", Type("animalform \"Admin\" wolf"));
        Assert.Contains("visible: Admin/AdminAnimals wolf/Visual/Body\n", Type("scene"));
        // Restricted is the tools-disabled side of the lock, and the human release clears the lock
        // as well.
        Assert.True(Network.Restricted(player));
        Assert.Contains("Released Admin.", Type("animalform Admin human"));
        Assert.Contains("visible: Admin/Body, Admin/Hair, Admin/Beard\n", Type("scene"));
        Assert.False(Network.Locked(player));
    }

    [Theory]
    [InlineData("animalform", "Usage: animalform \"Player Name\" animal [seconds]. Omitted/0 duration means until admin release.")]
    [InlineData("animalplay \"Admin wolf", "Close the quote around the player name.")]
    [InlineData("animalform Admin wolf soon", "Duration must be 0–31536000 seconds. Omitted or 0 means until admin release.")]
    [InlineData("animalform Admin dragon", "Animal is unsupported or unavailable. Use animalform list.")]
    [InlineData("animalform Nobody wolf", "No connected player matches that name or account ID.")]
    [InlineData("animalform Admin wolf 5 more", "Use: animalform/animalplay \"Player Name\" animal [seconds].")]
    public void CommandErrorsAreAnswered(string line, string message)
    {
        Start();
        Assert.Contains(message, Type(line));
        // No rejected command may leave the player locked.
        Assert.False(Network.Locked(Player.m_localPlayer));
    }

    [Fact]
    public void AccountIdRandomAndAliasesPickTheForm()
    {
        Start(account: "Steam_76561");
        // A bare number matches the account Steam_76561, matching ignores case, and the name is
        // echoed as typed. bird and rabbit are aliases for crow and hare.
        Assert.Contains("76561 is now crow", Type("animalform 76561 bird"));
        Assert.Contains("steam_76561 is now hare", Type("animalform steam_76561 rabbit"));
        Assert.Matches("Admin is now [a-z]+ with tools disabled", Type("animalform Admin random"));
    }

    [Fact]
    public void ListStatusAndClearallAnswer()
    {
        Start();
        // The order is World's ground animals followed by the two birds.
        Assert.Contains("Available: boar, deer, neck, wolf, lox, hen, chicken, hare, asksvin, crow, seagull. Aliases: bird, rabbit.", Type("animalform list"));
        Type("animalform Admin hare 60");
        // A timed form reports its expiry as a UTC time.
        Assert.Matches(@"Steam_1: hare \(restricted\) expires \d{4}-\d\d-\d\d \d\d:\d\d:\d\dZ", Type("animalform status"));
        Assert.Contains("All forced forms released.", Type("animalform clearall"));
        Assert.Contains("No forced forms.", Type("animalform status"));
        Assert.False(Network.Locked(Player.m_localPlayer));
    }

    [Fact]
    public void AnimalplayKeepsToolsUsable()
    {
        Player player = Start();
        Assert.Contains("Admin is now deer with normal tool use for 60 seconds.", Type("animalplay Admin deer 60"));
        Assert.True(Network.Locked(player));
        Assert.False(Network.Restricted(player));
        Assert.Contains("Steam_1: deer (tools enabled)", Type("animalform status"));
    }

    [Fact]
    public void AnimalsoundPlaysTheFormsSoundAtMostEveryThreeSeconds()
    {
        Start();
        Assert.Contains("You are not in an animal form.", Type("animalsound"));
        Type("animalform Admin wolf");
        Type("animalsound");
        Type("animalsound");
        // Two calls in a row play the idle sound once. After the switch to crow and 151 frames,
        // the crow sound plays.
        Assert.Single(Regex.Matches(Type("scene"), "sfx_wolf_idle at"));
        Type("animalform Admin crow", 151);
        Type("animalsound");
        Assert.Contains("sfx_crow at", Type("scene"));
    }

    [Fact]
    public void FormsAreKeptPerWorldAcrossRestartsAndTimedFormsEndByThemselves()
    {
        Start();
        Type("animalform Admin boar");
        Type("animalform Admin lox 1");
        // The second save leaves a .bak of the earlier file beside it.
        Assert.True(File.Exists(WorldFile + ".bak"));
        Start();
        Assert.Contains("Steam_1: lox (restricted) expires", Type("animalform status"));
        Assert.True(Network.Locked(Player.m_localPlayer));
        // Expiry is by wall clock, so the test sleeps a real second before the frames in which the
        // timed lox ends.
        Thread.Sleep(1000);
        World.Frame(15);
        Assert.False(Network.Locked(Player.m_localPlayer));
        Assert.Contains("No forced forms.", Type("animalform status"));
    }

    [Fact]
    public void ExpiredFormsArePrunedAtStart()
    {
        var store = new FormStore();
        // Ticks of 1 is long past, and a record without an expiry lasts until admin release.
        store.Records["Steam_1"] = new FormRecord { Account = "Steam_1", Animal = "wolf", ExpiresUtcTicks = 1 };
        store.Records["Steam_2"] = new FormRecord { Account = "Steam_2", Animal = "hen" };
        store.Save(WorldFile);
        Start();
        Assert.Equal("Steam_2: hen (restricted) until admin release\n", Type("animalform status"));
        store.Load(WorldFile);
        // Loading the file again shows that the start rewrote it without the expired record.
        Assert.Equal(new[] { "Steam_2" }, store.Records.Keys);
    }

    [Fact]
    public void AStateFileThatCannotLoadBlocksChangesWhileListAndStatusAnswer()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(WorldFile));
        // These four bytes are rejected as an unsupported version. Commands that change forms are
        // refused, list and status still answer, and the file is left exactly as written.
        File.WriteAllBytes(WorldFile, new byte[] { 9, 0, 0, 0 });
        Start();
        Assert.Contains("Saved animal state could not load: Unsupported animal state version.", Type("animalform Admin wolf"));
        Assert.Contains("Saved animal state could not load", Type("animalform clearall"));
        Assert.Contains("No forced forms.", Type("animalform status"));
        Assert.Contains("Available: boar", Type("animalform list"));
        Assert.Equal(new byte[] { 9, 0, 0, 0 }, File.ReadAllBytes(WorldFile));
    }

    [Fact]
    public void GroundFormShowsTheAnimalDrivenByMovementAndRestoresThePlayer()
    {
        Player player = Start();
        Type("animalform Admin wolf");
        string scene = Type("scene");
        // In a ground form the lantern is off, and a feather puff marks the change at (0, 0.5, 0).
        Assert.Contains("lights on: \n", scene);
        Assert.Contains("effects: Bird feather puff at (0.00, 0.50, 0.00)\n", scene);
        Type("move 1 0", 10);
        // move 1 0 is a sideways move, reported as sideway_speed 4 with forward_speed 0.
        Assert.Contains("animator Admin/AdminAnimals wolf/Visual: forward_speed=0 sideway_speed=4 speed=4 onGround=True", Type("scene"));
        Type("animalform Admin human");
        // 61 frames after the release the body and lantern are back, and the release also shows a
        // feather puff.
        scene = Type("scene", 61);
        Assert.Contains("visible: Admin/Body, Admin/Hair, Admin/Beard\n  lights on: Admin/Lantern\n", scene);
        Assert.Contains("effects: Bird feather puff", scene);

        Type("animalform Admin wolf", 61);
        // Dying in the form restores the player parts within one frame, with no effect listed.
        player.m_health = 0f;
        World.Frame();
        scene = Type("scene");
        Assert.Contains("visible: Admin/Body, Admin/Hair, Admin/Beard\n", scene);
        Assert.Contains("effects: \n", scene);
    }
}
