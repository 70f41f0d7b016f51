/*
 * Verifies and restores the files of an EvviTro install against a manifest embedded in the
 * executable. Main checks that the install root and the executable itself are protected, loads and
 * validates the manifest, then reports damaged files, builds a verified recovery zip from an
 * installer archive, asks an elevated copy of itself to repair, or repairs directly. Repair stages
 * fresh copies from the cached recovery zip, swaps them into place and rescans everything, pausing
 * two services around the swap. Paths are checked for reparse points and for write access by
 * untrusted accounts before use. Reply prints each outcome as one JSON line, and its code is also
 * the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static class EvviTroIntegrity
{
    private const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    /// <summary>
    /// Caps JSON text at 2097152 characters for both the manifest and Reply's output; a longer
    /// manifest makes Deserialize throw, which Main reports as InvalidRecovery.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 2097152 };
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EvviTro");
    /// <summary>
    /// Stays "unknown" until Load succeeds, so replies sent before then, such as InvalidCommand,
    /// report that value.
    /// </summary>
    private static string buildVersion = "unknown";

    /// <summary>
    /// One manifest record: a forward-slash path relative to Root, its lowercase hex SHA-256 and
    /// its exact length in bytes. The field names are the JSON keys the serializer binds to.
    /// </summary>
    public sealed class Entry
    {
        public string path;
        public string sha256;
        public long bytes;
    }
    public sealed class Manifest
    {
        public int schema;
        public string version;
        public Entry[] files;
    }
    /// <summary>
    /// A missing resource becomes InvalidDataException, which Main reports as InvalidRecovery.
    /// </summary>
    private static Stream Resource(string name)
    {
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (stream == null) throw new InvalidDataException("RecoveryResourceMissing");
        return stream;
    }
    /// <summary>
    /// Hashes from the stream's current position to its end and gives lowercase hex with no dashes:
    /// bytes 0xAB 0x01 become "AB-01", then "ab01", matching the manifest's sha256 format.
    /// </summary>
    private static string Hash(Stream stream)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    private static string HashFile(string path)
    {
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) return Hash(stream);
    }
    /// <summary>
    /// Accepts LocalSystem (S-1-5-18), the built-in Administrators group (S-1-5-32-544) and
    /// TrustedInstaller.
    /// </summary>
    private static bool Trusted(string sid)
    {
        return sid == "S-1-5-18" || sid == "S-1-5-32-544" || sid == TrustedInstaller;
    }
    /// <summary>
    /// Throws unless the path is not a reparse point, has a DACL, is owned by a trusted SID, and no
    /// allow rule gives another SID any right in the mask. Inherit-only rules are skipped because
    /// they do not apply to the object itself; explicit and inherited rules are both examined.
    /// </summary>
    private static void Protected(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException("ReparsePoint");
        var access = Directory.Exists(path) ? (FileSystemSecurity)Directory.GetAccessControl(path) : File.GetAccessControl(path);
        var descriptor = new RawSecurityDescriptor(access.GetSecurityDescriptorBinaryForm(), 0);
        if (descriptor.DiscretionaryAcl == null || !Trusted(access.GetOwner(typeof(SecurityIdentifier)).Value)) throw new UnauthorizedAccessException("UnprotectedPath");
        foreach (FileSystemAccessRule rule in access.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if ((rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 && rule.AccessControlType == AccessControlType.Allow &&
                !Trusted(rule.IdentityReference.Value) && (rule.FileSystemRights & (FileSystemRights)1343029590) != 0)
                throw new UnauthorizedAccessException("WritablePath");
    }
    /// <summary>
    /// Maps a manifest path to a full path under Root: only the four listed resource folders and a
    /// fixed character set are allowed, and ".." or ":" anywhere is refused. For example,
    /// "resources/web/index.html" becomes Root\resources\web\index.html.
    /// </summary>
    private static string Target(string relative)
    {
        if (relative == null || !Regex.IsMatch(relative, "^resources/(runtime|remote-connection|remote-engine|web)/[A-Za-z0-9_./@+ -]+$") || relative.Contains("..") || relative.Contains(":")) throw new InvalidDataException("RecoveryPath");
        var full = Path.GetFullPath(Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as "EvviTro2\x" from passing the prefix
        // check.
        if (!full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("RecoveryScope");
        // Walks from the file's directory up to Root itself, checking each existing ancestor. For
        // Root\resources\web\a.js the checked directories are web, resources and Root. Directories
        // that do not exist yet are skipped; Repair calls Target again after creating them.
        for (var parent = Path.GetDirectoryName(full); parent.Length >= Root.Length; parent = Path.GetDirectoryName(parent))
        {
            if (Directory.Exists(parent)) Protected(parent);
            if (parent == Root) break;
        }
        // A missing file is allowed, so Damaged can report it instead of throwing.
        if (File.Exists(full)) Protected(full);
        return full;
    }
    private static Manifest Load()
    {
        Manifest manifest;
        using (var resource = Resource("manifest.json")) using (var reader = new StreamReader(resource, new UTF8Encoding(false))) manifest = Json.Deserialize<Manifest>(reader.ReadToEnd());
        if (manifest.schema != 2 || !Regex.IsMatch(manifest.version ?? "", @"^[0-9]+\.[0-9]+\.[0-9]+$") || manifest.files == null || manifest.files.Length < 1 || manifest.files.Length > 3000) throw new InvalidDataException("RecoveryManifest");
        // Set before the entries are checked, so a failure in the loop below still reports the
        // manifest's version.
        buildVersion = manifest.version;
        // Duplicates are found case-insensitively, so "a.js" and "A.js" count as one path.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.files)
        {
            // Called only for its checks; one bad path or unprotected existing file aborts the
            // whole load.
            Target(entry.path);
            if (!paths.Add(entry.path) || !Regex.IsMatch(entry.sha256 ?? "", "^[a-f0-9]{64}$") || entry.bytes < 0 || entry.bytes > 200000000L)
                throw new InvalidDataException("RecoveryEntry");
        }
        return manifest;
    }
    private static List<Entry> Damaged(Manifest manifest)
    {
        var damaged = new List<Entry>();
        foreach (var entry in manifest.files)
        {
            var path = Target(entry.path);
            // Missing, wrong length or wrong hash counts as damaged; the length test comes first,
            // so a file of the wrong size is never hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != entry.bytes || HashFile(path) != entry.sha256) damaged.Add(entry);
        }
        return damaged;
    }
    /// <summary>
    /// Unlike Target, this requires resources and resources\integrity to exist, because Protected
    /// reads their attributes and throws if they are absent.
    /// </summary>
    private static string CachePath()
    {
        var cache = Path.Combine(Root, "resources", "integrity");
        Protected(Path.Combine(Root, "resources"));
        Protected(cache);
        var archive = Path.Combine(cache, "recovery.zip");
        if (File.Exists(archive)) Protected(archive);
        return archive;
    }
    private static bool Elevated()
    {
        // Counts both an elevated administrator token and the LocalSystem account.
        using (var identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator) || identity.IsSystem;
    }
    /// <summary>
    /// Keys use forward slashes and ignore case, matching manifest paths. Names over 512
    /// characters, rooted or drive names, NULs and ".." segments are rejected. Directory entries
    /// ending in "/" are validated but not indexed.
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry> Index(ZipArchive zip)
    {
        if (zip.Entries.Count > 5000) throw new InvalidDataException("RecoveryArchiveEntries");
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            var path = entry.FullName.Replace('\\', '/');
            if (path.Length > 512 || path.StartsWith("/") || path.Contains(":") || path.IndexOf('\0') >= 0 || Array.IndexOf(path.Split('/'), "..") >= 0)
                throw new InvalidDataException("ArchivePath");
            if (!path.EndsWith("/"))
            {
                if (entries.ContainsKey(path)) throw new InvalidDataException("DuplicateArchiveEntry");
                entries.Add(path, entry);
            }
        }
        return entries;
    }
    private static Stream Original(Dictionary<string, ZipArchiveEntry> entries, Entry entry)
    {
        ZipArchiveEntry item;
        // The declared length is checked before opening; CopyVerified still counts the bytes
        // actually read.
        if (!entries.TryGetValue(entry.path, out item) || item.Length != entry.bytes) throw new InvalidDataException("RecoveryArchiveMember");
        return item.Open();
    }
    /// <summary>
    /// Streams and hashes together and aborts as soon as the count passes entry.bytes. For a
    /// 100-byte entry fed 70 then 40 bytes, it throws at 110 before writing the second block. At
    /// the end, both the total and the hash must match.
    /// </summary>
    private static void CopyVerified(Stream original, Stream destination, Entry entry)
    {
        var buffer = new byte[65536];
        int n;
        long total = 0;
        using (var actual = SHA256.Create())
        {
            while ((n = original.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += n;
                if (total > entry.bytes) throw new InvalidDataException("RecoverySize");
                actual.TransformBlock(buffer, 0, n, buffer, 0);
                destination.Write(buffer, 0, n);
            }
            // actual.Hash is only available after this final call.
            actual.TransformFinalBlock(new byte[0], 0, 0);
            if (total != entry.bytes || BitConverter.ToString(actual.Hash).Replace("-", "").ToLowerInvariant() != entry.sha256)
                throw new InvalidDataException("RecoveryHash");
        }
    }
    /// <summary>
    /// Copies each manifest file out of the installer zip with its hash checked into a temporary
    /// zip beside the cache. It then reopens that zip and checks every member again before it
    /// replaces the cache. The mutex name is shared with Repair, so a rebuild and a repair never
    /// overlap. WaitOne(0) does not wait, so a second caller gets RepairBusy at once.
    /// </summary>
    private static int PrepareCache(Manifest manifest, string archivePath)
    {
        if (!Elevated()) return Reply(false, "AdministratorRequired", 740);
        archivePath = Path.GetFullPath(archivePath);
        // Requires a drive-letter path, so a UNC path such as \\server\share fails. It also
        // refuses a second colon such as a stream name, a reparse point, and any archive over 1
        // GiB.
        if (!Regex.IsMatch(archivePath, @"^[A-Za-z]:\\") || archivePath.Substring(2).Contains(":") || (File.GetAttributes(archivePath) & FileAttributes.ReparsePoint) != 0 ||
            new FileInfo(archivePath).Length > 1073741824L) throw new InvalidDataException("InstallerArchive");
        var target = CachePath();
        // The random suffix keeps temporary names apart, and FileMode.CreateNew refuses any name
        // that already exists.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var mutex = new Mutex(false, @"Global\EvviTro.IntegrityRepair"))
        {
            var acquired = false;
            try
            {
                // An abandoned mutex still grants ownership, so an earlier run that died holding
                // it does not block later runs.
                try { acquired = mutex.WaitOne(0); } catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) return Reply(false, "RepairBusy", 1618);
                using (var input = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var source = new ZipArchive(input, ZipArchiveMode.Read))
                {
                    var entries = Index(source);
                    using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.WriteThrough))
                    {
                        // leaveOpen is true so output is still usable for the flush to disk after
                        // the zip writes its directory on dispose.
                        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
                        {
                            foreach (var item in manifest.files)
                            {
                                var replacement = archive.CreateEntry(item.path, CompressionLevel.Optimal);
                                using (var original = Original(entries, item)) using (var destination = replacement.Open()) CopyVerified(original, destination, item);
                            }
                        }
                        output.Flush(true);
                    }
                }
                Protected(temporary);
                using (var input = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var archive = new ZipArchive(input, ZipArchiveMode.Read))
                {
                    var entries = Index(archive);
                    // An equal count plus a match for every manifest member means the zip holds
                    // exactly the manifest's files.
                    if (entries.Count != manifest.files.Length) throw new InvalidDataException("RecoveryArchiveCount");
                    foreach (var item in manifest.files) using (var original = Original(entries, item)) CopyVerified(original, Stream.Null, item);
                }
                // File.Replace needs an existing destination, so File.Move is used when there is
                // no cache yet.
                if (File.Exists(target)) File.Replace(temporary, target, null);
                else File.Move(temporary, target);
                Protected(target);
                return Reply(true, "RecoveryPrepared", 0);
            }
            finally
            {
                // After a successful move nothing is left here; on failure the partial temporary
                // zip is checked and deleted.
                if (File.Exists(temporary))
                {
                    Protected(temporary);
                    File.Delete(temporary);
                }
                if (acquired) mutex.ReleaseMutex();
            }
        }
    }
    /// <summary>
    /// A missing ImagePath converts to an empty string and that service is skipped. Any other value
    /// must equal the expected quoted command line. Only services that were running are returned,
    /// so Resume restarts just those. If any step throws, the services already stopped are
    /// restarted before the exception is rethrown.
    /// </summary>
    private static List<ServiceController> PauseServices()
    {
        var services = new List<ServiceController>();
        try
        {
            foreach (var name in new[] { "PersonelMessengerDesktop", "EvviTroRemoteEngineAccess" })
            {
                var value = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + name, "ImagePath", null));
                if (value == "") continue;
                var expected = name == "PersonelMessengerDesktop"
                    ? "\"" + Path.Combine(Root, @"resources\remote-connection\PersonelConnection.exe") + "\" --desktop-service"
                    : "\"" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"EvviTro Remote Engine Access\EvviTroRemoteEngine.exe") + "\" --access-service";
                if (!String.Equals(value, expected, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("ServiceBinding");
                var service = new ServiceController(name);
                service.Refresh();
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    services.Add(service);
                    // A timeout throws here, and the catch below restarts the services stopped so
                    // far.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
                else service.Dispose();
            }
        }
        catch
        {
            Resume(services);
            throw;
        }
        return services;
    }
    private static void Resume(List<ServiceController> services)
    {
        // Each controller is disposed after use, so the list cannot be reused after the call.
        foreach (var service in services) using (service)
        {
            service.Refresh();
            // A service still stopping after the pause's wait timed out is waited for, so it is
            // started again once it stops.
            if (service.Status == ServiceControllerStatus.StopPending) service.WaitForStatus(ServiceControllerStatus.Stopped);
            // Only stopped services are started; one found running again is left alone.
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
    }
    /// <summary>
    /// Looks for damaged files, pauses the services unless installing, and stages verified copies
    /// from the cached zip in a new directory. It then swaps the copies in one by one. Every copy
    /// is staged before any swap, so a bad cache member fails before an installed file is touched.
    /// With installation set, every manifest file is then flushed to disk. The result comes from a
    /// fresh Damaged scan, not from the swap count.
    /// </summary>
    private static int Repair(Manifest manifest, bool installation)
    {
        if (!Elevated()) return Reply(false, "AdministratorRequired", 740);
        using (var mutex = new Mutex(false, @"Global\EvviTro.IntegrityRepair"))
        {
            var acquired = false;
            try
            {
                try { acquired = mutex.WaitOne(0); } catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) return Reply(false, "RepairBusy", 1618);
                var damaged = Damaged(manifest);
            // Services are paused only when something needs replacing.
            var services = installation ? new List<ServiceController>() : (damaged.Count > 0 ? PauseServices() : new List<ServiceController>());
            var stage = Path.Combine(Root, "resources", "integrity-stage-" + Guid.NewGuid().ToString("N"));
            var repaired = 0;
            try
            {
                if (damaged.Count > 0)
                {
                    Directory.CreateDirectory(stage);
                    Protected(stage);
                    using (var input = new FileStream(CachePath(), FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var archive = new ZipArchive(input, ZipArchiveMode.Read))
                    {
                        var entries = Index(archive);
                        for (var i = 0; i < damaged.Count; i++)
                        {
                            var entry = damaged[i];
                            // Staged files are named by index, so the second loop finds file i for
                            // damaged[i].
                            var staged = Path.Combine(stage, i.ToString());
                            using (var original = Original(entries, entry)) using (var stagedFile = new FileStream(staged, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.WriteThrough))
                            {
                                CopyVerified(original, stagedFile, entry);
                                stagedFile.Flush(true);
                                // Rewinds and hashes again to check the bytes as they were written
                                // to disk.
                                stagedFile.Position = 0;
                                if (Hash(stagedFile) != entry.sha256) throw new InvalidDataException("RecoveryHash");
                            }
                        }
                    }
                    for (var i = 0; i < damaged.Count; i++)
                    {
                        var entry = damaged[i];
                        var destination = Target(entry.path);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        // Runs again so that parent directories just created are also checked
                        // before the file is moved in.
                        Target(entry.path);
                        var source = Path.Combine(stage, i.ToString());
                        if (File.Exists(destination)) File.Replace(source, destination, null);
                        else File.Move(source, destination);
                        Protected(destination);
                        // A mismatch stops the remaining swaps; files already swapped stay in
                        // place.
                        if (HashFile(destination) != entry.sha256) throw new InvalidDataException("ReplacementHash");
                        repaired += 1;
                    }
                }
                if (installation) foreach (var entry in manifest.files)
                {
                    var path = Target(entry.path);
                    // Opened for write only to flush with WriteThrough; nothing is written.
                    using (var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.WriteThrough)) file.Flush(true);
                }
                damaged = Damaged(manifest);
                // Exit code 0 when nothing is damaged, otherwise 13, listing the paths still
                // damaged.
                return Reply(damaged.Count == 0, damaged.Count == 0 ? "Verified" : "RepairIncomplete", damaged.Count == 0 ? 0 : 13, damaged, repaired);
            }
            finally
            {
                try
                {
                    // Stage cleanup runs even on failure, and the inner finally resumes the
                    // services even if the deletion throws.
                    if (Directory.Exists(stage))
                    {
                        Protected(stage);
                        foreach (var file in Directory.GetFiles(stage))
                        {
                            Protected(file);
                            File.Delete(file);
                        }
                        Directory.Delete(stage);
                    }
                }
                finally { Resume(services); }
            }
            }
            finally { if (acquired) mutex.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// damaged_paths is empty and damaged_count is 0 when no list is passed.
    /// </summary>
    private static int Reply(bool ready, string stage, int code, List<Entry> damaged = null, int repaired = 0)
    {
        Console.WriteLine(Json.Serialize(new
        {
            ready, stage, code, version = buildVersion,
            damaged_count = damaged == null ? 0 : damaged.Count,
            repaired_count = repaired,
            damaged_paths = damaged == null ? new string[0] : damaged.ConvertAll(entry => entry.path).ToArray()
        }));
        return code;
    }
    [STAThread]
    private static int Main(string[] args)
    {
        // Every exception below ends with code 13: failed access checks report PathRejected, IO
        // errors FileUnavailable, and anything else InvalidRecovery.
        try
        {
            // Accepts exactly one of four single commands, or --prepare-cache followed by one
            // archive path.
            if ((args.Length != 1 || (args[0] != "--check" && args[0] != "--repair" && args[0] != "--install" && args[0] != "--request-repair")) &&
                (args.Length != 2 || args[0] != "--prepare-cache")) return Reply(false, "InvalidCommand", 87);
            // Root and this executable must pass the protection check before the manifest is even
            // read.
            Protected(Root);
            Protected(Assembly.GetExecutingAssembly().Location);
            var manifest = Load();
            if (args[0] == "--prepare-cache") return PrepareCache(manifest, args[1]);
            if (args[0] == "--check")
            {
                var damaged = Damaged(manifest);
                return Reply(damaged.Count == 0, damaged.Count == 0 ? "Verified" : "Damaged", damaged.Count == 0 ? 0 : 13, damaged);
            }
            if (args[0] == "--request-repair")
            {
                // Nothing is damaged, so no elevation prompt is shown.
                if (Damaged(manifest).Count == 0) return Reply(true, "Verified", 0);
                try
                {
                    // The runas verb with shell execute asks for elevation and runs this
                    // executable with --repair. This process waits and then rescans itself, so its
                    // reply reflects the disk rather than the child's output.
                    using (var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = Assembly.GetExecutingAssembly().Location, Arguments = "--repair", Verb = "runas",
                        UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden
                    }))
                    {
                        process.WaitForExit();
                        if (process.ExitCode != 0) return Reply(false, "RepairFailed", process.ExitCode);
                    }
                }
                catch (System.ComponentModel.Win32Exception error)
                {
                    // Native code 1223 is reported as ElevationCancelled and any other code as
                    // ElevationFailed; the native code becomes the exit code.
                    return Reply(false, error.NativeErrorCode == 1223 ? "ElevationCancelled" : "ElevationFailed", error.NativeErrorCode);
                }
                var damaged = Damaged(manifest);
                return Reply(damaged.Count == 0, damaged.Count == 0 ? "Verified" : "RepairIncomplete", damaged.Count == 0 ? 0 : 13, damaged);
            }
            // --repair and --install both reach Repair; only --install skips the service pause and
            // flushes every file.
            return Repair(manifest, args[0] == "--install");
        }
        catch (Exception error) { return Reply(false, error is UnauthorizedAccessException ? "PathRejected" : error is IOException ? "FileUnavailable" : "InvalidRecovery", 13); }
    }
}
