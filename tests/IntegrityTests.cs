/*
 * Checks EvviTroIntegrity: its embedded manifest must describe the AlreFen.exe built beside the
 * tests, a bad command line must exit 87 with a fixed JSON reply, and the private recovery helpers
 * must reject unsafe archive names and bytes whose size or SHA-256 differs from the manifest
 * entry. Small in-memory zips whose entries each hold the ten bytes "0123456789" serve as recovery
 * archives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

public class IntegrityTests
{
    // EvviTroIntegrity's helpers are private, so they are called by reflection.
    private static object Call(string name, params object[] args)
    {
        try { return typeof(EvviTroIntegrity).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }
    private static string Sha(byte[] data)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
    private static ZipArchive Zip(params string[] names)
    {
        var memory = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the writer archive is disposed, so it can
        // be reopened for reading.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var name in names) using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("0123456789");
        memory.Position = 0;
        return new ZipArchive(memory, ZipArchiveMode.Read);
    }
    private static void Rejected(string reason, Action action)
    {
        // Each rejection is identified by the exception message alone.
        Assert.Equal(reason, Assert.Throws<InvalidDataException>(action).Message);
    }

    [Fact]
    public void ManifestListsTheAlreFenBuiltBesideIt()
    {
        string text;
        using (var reader = new StreamReader(typeof(EvviTroIntegrity).Assembly.GetManifestResourceStream("manifest.json"))) text = reader.ReadToEnd();
        var manifest = new JavaScriptSerializer().Deserialize<EvviTroIntegrity.Manifest>(text);
        var helper = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlreFen.exe"));
        Assert.Equal(2, manifest.schema);
        Assert.Matches(@"^[0-9]+\.[0-9]+\.[0-9]+$", manifest.version);
        var entry = Assert.Single(manifest.files);
        Assert.Equal("resources/remote-connection/_internal/vendor-bin/AlreFen.exe", entry.path);
        // Hash and byte count must match the file actually built, so the manifest has to be
        // regenerated whenever AlreFen.exe changes.
        Assert.Equal(Sha(helper), entry.sha256);
        Assert.Equal(helper.Length, entry.bytes);
    }

    [Fact]
    public void WrongCommandAnswersInvalidCommand()
    {
        foreach (var arguments in new[] { "", "--check extra" })
        {
            string output;
            Assert.Equal(87, AlreFenTests.Run("EvviTroIntegrity.exe", arguments, out output));
            Assert.Equal("{\"ready\":false,\"stage\":\"InvalidCommand\",\"code\":87,\"version\":\"unknown\",\"damaged_count\":0,\"repaired_count\":0,\"damaged_paths\":[]}", output.Trim());
        }
    }

    [Fact]
    public void IndexRejectsUnsafeOrDuplicateNames()
    {
        // A parent segment, a leading slash or a drive prefix is rejected as ArchivePath.
        foreach (var name in new[] { "resources/../x", "/x", "c:x" })
            using (var zip = Zip(name)) Rejected("ArchivePath", () => Call("Index", zip));
        // Names differing only in case count as duplicates.
        using (var zip = Zip("resources/web/A.txt", "resources/web/a.txt")) Rejected("DuplicateArchiveEntry", () => Call("Index", zip));
        // Directory entries ending in '/' are left out of the index.
        using (var zip = Zip("resources/", "resources/web/a.txt"))
            Assert.Equal(new[] { "resources/web/a.txt" }, ((Dictionary<string, ZipArchiveEntry>)Call("Index", zip)).Keys.ToArray());
    }

    [Fact]
    public void CopyVerifiedCopiesOnlyTheListedBytes()
    {
        var data = System.Text.Encoding.ASCII.GetBytes("0123456789");
        var entry = new EvviTroIntegrity.Entry { path = "resources/web/a.txt", sha256 = Sha(data), bytes = data.Length };
        using (var zip = Zip(entry.path))
        {
            var entries = Call("Index", zip);
            var copy = new MemoryStream();
            using (var original = (Stream)Call("Original", entries, entry)) Call("CopyVerified", original, copy, entry);
            Assert.Equal(data, copy.ToArray());
            // Original refuses a member whose length (10) differs from the listed 11 bytes.
            Rejected("RecoveryArchiveMember", () => Call("Original", entries, new EvviTroIntegrity.Entry { path = entry.path, sha256 = entry.sha256, bytes = 11 }));
        }
        // Twenty bytes exceed the listed ten, so the size check fails first; reversed bytes have
        // the right length but fail the hash.
        Rejected("RecoverySize", () => Call("CopyVerified", new MemoryStream(data.Concat(data).ToArray()), Stream.Null, entry));
        Rejected("RecoveryHash", () => Call("CopyVerified", new MemoryStream(data.Reverse().ToArray()), Stream.Null, entry));
    }
}
