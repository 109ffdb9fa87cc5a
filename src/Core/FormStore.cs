/*
 * Keeps form records keyed by account in memory and persists them to a versioned binary file. Load
 * rebuilds the map from that file, Prune drops records that report themselves expired, and Save
 * writes the layout Load reads: version 1, a count, then account, animal, tools flag and expiry
 * ticks for each record.
 */
namespace AdminAnimals.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public sealed class FormStore
{
    public readonly Dictionary<string, FormRecord> Records = new(StringComparer.Ordinal);

    public void Load(string path)
    {
        Records.Clear();
        if (!File.Exists(path)) return;
        // Records are checked into this separate map and copied over only after the whole file
        // passes, so a rejected file leaves Records empty rather than half filled.
        Dictionary<string, FormRecord> loaded = new(StringComparer.Ordinal);
        using BinaryReader reader = new(File.OpenRead(path));
        if (reader.ReadInt32() != 1) throw new InvalidDataException("Unsupported animal state version.");
        int count = reader.ReadInt32();
        if (count is < 0 or > 10000) throw new InvalidDataException("Invalid record count.");
        for (int i = 0; i < count; i++)
        {
            FormRecord entry = new()
            {
                Account = reader.ReadString(),
                Animal = reader.ReadString(),
                Tools = reader.ReadBoolean(),
                ExpiresUtcTicks = reader.ReadInt64()
            };
            // Accounts must be 1 to 256 characters long and unique, animal names at most 32
            // characters, and expiry ticks non-negative.
            if (entry.Account.Length == 0 || entry.Account.Length > 256 || entry.Animal.Length > 32 ||
                entry.ExpiresUtcTicks < 0 || !loaded.TryAdd(entry.Account, entry))
                throw new InvalidDataException("Invalid or duplicate form record.");
        }
        if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing state data.");
        foreach (KeyValuePair<string, FormRecord> item in loaded) Records.Add(item.Key, item.Value);
    }

    public bool Prune(long now)
    {
        // Matching keys are collected into an array before any removal, and the method returns
        // true only if at least one record was removed.
        string[] expired = Records.Where(p => p.Value.Expired(now)).Select(p => p.Key).ToArray();
        foreach (string key in expired) Records.Remove(key);
        return expired.Length > 0;
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        using (FileStream output = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // Passing true leaves the file stream open after the writer is disposed, so
            // Flush(true) can still push the data to disk.
            using (BinaryWriter writer = new(output, System.Text.Encoding.UTF8, true))
            {
                writer.Write(1);
                writer.Write(Records.Count);
                foreach (FormRecord r in Records.Values)
                {
                    writer.Write(r.Account);
                    writer.Write(r.Animal);
                    writer.Write(r.Tools);
                    writer.Write(r.ExpiresUtcTicks);
                }
                writer.Flush();
            }
            output.Flush(true);
        }
        // The new content lives only in the temp file until this swap, and an existing state file
        // is kept as the .bak copy.
        if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
        else File.Move(temp, path);
    }
}
