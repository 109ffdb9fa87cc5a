/*
 * Covers the parsing and storage rules that need no running world: tokenizing command lines,
 * parsing durations, computing expiry ticks, looking up animals by name or alias, and FormStore's
 * save, backup, load and prune. BadFiles builds malformed state files byte by byte with
 * BinaryWriter to check that FormStore.Load refuses each one and leaves the store empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AdminAnimals.Core;
using Xunit;

namespace AdminAnimals.Tests;

public class RulesTests
{
    [Fact]
    public void TokensGroupQuotedWordsKeepEmptyQuotesAndRejectAnUnclosedQuote()
    {
        // Runs of spaces separate tokens, and a quoted span stays one token with its space.
        Assert.Equal(new[] { "animalform", "Big Bob", "wolf" }, Rules.Tokens("animalform \"Big Bob\"   wolf"));
        Assert.Equal(new[] { "a", "", "b" }, Rules.Tokens("a \"\" b"));
        Assert.Throws<ArgumentException>(() => Rules.Tokens("a \"b c"));
    }

    /// <summary>
    /// A null duration is valid and means zero; 31536000 is accepted, 31536000.5 is not, and
    /// exponent notation such as 1e3 parses to 1000.
    /// </summary>
    [Theory]
    [InlineData(null, true, 0)]
    [InlineData("31536000", true, 31536000)]
    [InlineData("31536000.5", false, 0)]
    [InlineData("-1", false, 0)]
    [InlineData("NaN", false, 0)]
    [InlineData("1e3", true, 1000)]
    public void DurationIsZeroToOneYearInSeconds(string text, bool valid, double seconds)
    {
        Assert.Equal(valid, Rules.Duration(text, out double parsed));
        if (valid) Assert.Equal(seconds, parsed);
    }

    [Fact]
    public void ExpiryIsZeroWithoutDurationAndRefusesToOverflow()
    {
        // Zero seconds gives 0; otherwise seconds become ticks added to now: 5 + 1.5 × 10,000,000
        // = 15,000,005, and a sum past long.MaxValue throws.
        Assert.Equal(0, Rules.Expiry(5, 0));
        Assert.Equal(15_000_005, Rules.Expiry(5, 1.5));
        Assert.Throws<OverflowException>(() => Rules.Expiry(long.MaxValue - 5, 1));
    }

    [Fact]
    public void AnimalsAreFoundByNameOrAliasIgnoringCase()
    {
        Assert.Equal("crow", Animals.Find("BIRD").Name);
        Assert.Equal("hare", Animals.Find("Rabbit").Name);
        Assert.True(Animals.Find("seagull").Bird);
        Assert.Null(Animals.Find("human"));
    }

    [Fact]
    public void StoreSavesLoadsAndKeepsThePreviousFile()
    {
        // The "s" folder does not exist yet, so Save has to create it.
        string path = Path.Combine(Directory.CreateTempSubdirectory("store").FullName, "s", "world.dat");
        var store = new FormStore();
        store.Records["a"] = new FormRecord { Account = "a", Animal = "wolf", Tools = true, ExpiresUtcTicks = 7 };
        store.Save(path);
        store.Records["b"] = new FormRecord { Account = "b", Animal = "hen" };
        // The second save keeps the first file as .bak, which holds only record "a".
        store.Save(path);
        var loaded = new FormStore();
        loaded.Load(path);
        Assert.Equal(new[] { "a", "b" }, loaded.Records.Keys);
        Assert.True(loaded.Records["a"].Tools);
        Assert.Equal(7, loaded.Records["a"].ExpiresUtcTicks);
        loaded.Load(path + ".bak");
        Assert.Equal(new[] { "a" }, loaded.Records.Keys);
        // A record whose expiry equals the given time is removed; Prune reports whether anything
        // was removed, so the second call is false.
        Assert.True(loaded.Prune(7));
        Assert.False(loaded.Prune(7));
        Assert.Empty(loaded.Records);
    }

    /// <summary>
    /// Layout is an int version, an int count, then per record account, animal, tools bool and
    /// expiry long; each case pairs a file with the expected message.
    /// </summary>
    public static IEnumerable<object[]> BadFiles() => new[]
    {
        new object[] { File(2, 0, w => { }), "Unsupported animal state version." },
        new object[] { File(1, -1, w => { }), "Invalid record count." },
        new object[] { File(1, 1, w => Record(w, "", "wolf", 0)), "Invalid or duplicate form record." },
        new object[] { File(1, 1, w => Record(w, "a", new string('x', 33), 0)), "Invalid or duplicate form record." },
        new object[] { File(1, 1, w => Record(w, "a", "wolf", -1)), "Invalid or duplicate form record." },
        new object[] { File(1, 2, w => { Record(w, "a", "wolf", 0); Record(w, "a", "hen", 0); }), "Invalid or duplicate form record." },
        new object[] { File(1, 1, w => { Record(w, "a", "wolf", 0); w.Write((byte)0); }), "Trailing state data." },
    };

    [Theory]
    [MemberData(nameof(BadFiles))]
    public void StoreRejectsABadFileWhole(byte[] file, string message)
    {
        string path = Path.GetTempFileName();
        System.IO.File.WriteAllBytes(path, file);
        var store = new FormStore();
        // The pre-existing record must be gone after a failed load, so a bad file never leaves old
        // or partial records behind.
        store.Records["kept"] = new FormRecord { Account = "kept", Animal = "wolf" };
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => store.Load(path)).Message);
        Assert.Empty(store.Records);
    }

    /// <summary>
    /// Version and count are written apart from the records, so they can disagree with what
    /// follows.
    /// </summary>
    private static byte[] File(int version, int count, Action<BinaryWriter> records)
    {
        var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream)) { w.Write(version); w.Write(count); records(w); }
        return stream.ToArray();
    }

    private static void Record(BinaryWriter w, string account, string animal, long expires)
    {
        w.Write(account); w.Write(animal); w.Write(false); w.Write(expires);
    }
}
