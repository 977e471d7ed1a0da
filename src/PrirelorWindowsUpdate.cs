/*
 * Main reads the embedded release.json, checks the /DIR folder and takes a named mutex for that
 * folder, then hands off to ApplyUpdate. ApplyUpdate checks the installed version and identity,
 * copies the whole installation into a sibling staging folder, extracts the hash-checked
 * release.zip over that copy, and verifies the result. It then renames the original folder aside
 * and moves the staging folder into its place. If a lock blocks that rename, it swaps only the
 * extracted files one at a time and keeps backups. Each path records enough state to undo its
 * steps, and temporary sibling folders are deleted only after a reparse-point and parent check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static class PrirelorWindowsUpdate
{
    /// <summary>
    /// This file name is looked for in the installation, staging and backup folders, and without
    /// its extension it is the process name that RefuseRunningApp checks.
    /// </summary>
    private const string ProgramName = "prirelor_erp_personal_server.exe";
    /// <summary>
    /// This identity file is optional: when present it must match the release, and when absent the
    /// registry uninstall entry is checked instead.
    /// </summary>
    private const string IdentityName = "prirelor_release_identity.json";
    /// <summary>
    /// Both release.json and release.zip are read as manifest resources of this assembly.
    /// </summary>
    private static readonly Assembly Resources = typeof(PrirelorWindowsUpdate).Assembly;

    /// <summary>
    /// Returns 0 on success and 1 on any exception, writing only the exception message to standard
    /// error.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            var target = ParseDirectory(args);
            // release.json supplies the identity to install together with the expected SHA-256 of
            // the archive and of the program.
            var release = ReadJson<Release>(Resources.GetManifestResourceStream("release.json"));
            var product = ProductFor(release.identity);
            VerifyRoot(target);

            // Keep this gate through publishing or rollback.
            var lockName = @"Local\PRIRELOR TECH ERP installer-" + Hash(Encoding.Unicode.GetBytes(target.ToUpperInvariant()));
            using (var gate = new System.Threading.Mutex(false, lockName))
            {
                // WaitOne(0) does not wait, so a second run fails at once. An
                // AbandonedMutexException still grants ownership after a holder exited without
                // releasing, so the update goes ahead.
                try
                {
                    if (!gate.WaitOne(0)) throw new IOException("An ERP update is already in progress.");
                }
                catch (System.Threading.AbandonedMutexException)
                {
                }
                // Ownership is certain here because a failed wait has already thrown, so the
                // finally block only ever releases a mutex this process holds.
                try
                {
                    ApplyUpdate(target, release, product);
                }
                finally
                {
                    gate.ReleaseMutex();
                }
            }
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Uses the first /DIR= argument and accepts the listed silent flags without acting on them. A
    /// second /DIR= or any other argument falls through to the exception.
    /// </summary>
    private static string ParseDirectory(string[] args)
    {
        string target = null;
        foreach (var argument in args)
        {
            if (argument.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase) && target == null)
            {
                target = argument.Substring(5).Trim('"');
            }
            else if (new[] { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/CURRENTUSER" }.ContainsIgnoreCase(argument))
            {
                continue;
            }
            else
            {
                throw new ArgumentException("Unsupported installer argument.");
            }
        }
        // Only an absolute drive-letter path such as C:\Apps\Erp is accepted. Relative paths, UNC
        // paths and any further colon are rejected.
        if (target == null || !System.Text.RegularExpressions.Regex.IsMatch(target, @"^[A-Za-z]:[\\/]") || target.IndexOf(':', 2) != -1)
            throw new ArgumentException("Supply the existing ERP installation with /DIR.");
        var full = Path.GetFullPath(target);
        // A drive root has no parent folder to hold the staging and backup siblings.
        if (full == Path.GetPathRoot(full)) throw new ArgumentException("An ERP installation cannot be a drive root.");
        // Trimming the trailing separator keeps the same form used by the registry comparison and
        // by the prefix check in ApplyArchive.
        return full.TrimEnd(Path.DirectorySeparatorChar);
    }

    private static bool ContainsIgnoreCase(this string[] strings, string value)
    {
        return Array.Exists(strings, item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Edition and app_id must both match one known pair. The returned name is later compared with
    /// ProductName in the program's version resource.
    /// </summary>
    private static string ProductFor(Identity identity)
    {
        switch (identity.edition)
        {
            case "Personal":
                if (identity.app_id == "F137FA46-96B5-4384-BA8C-13F0A7FF65E1") return "PRIRELOR TECH Personal ERP";
                break;
            case "Customer":
                if (identity.app_id == "E48CF878-7750-465A-9BC2-EB805BA53755") return "PRIRELOR TECH ERP";
                break;
        }
        throw new InvalidDataException("Invalid ERP release edition.");
    }

    private static void ApplyUpdate(string target, Release release, string product)
    {
        var targetProgram = Path.Combine(target, ProgramName);
        // Version "2.4.1" with build 37 gives 2.4.1.37. Version.Parse accepts two to four parts,
        // so the version string can have at most three parts.
        var wanted = Version.Parse(release.identity.version + "." + release.identity.build);
        RefuseRunningApp();
        VerifyRegularPath(targetProgram);

        var installed = ReadProgramVersion(targetProgram, product);
        // Reinstalls of the same version and downgrades are both refused.
        if (installed >= wanted) throw new InvalidDataException("An equal or newer ERP version is already installed.");
        VerifyInstalledIdentity(target, release.identity, installed);
        // This hash lets later steps detect whether the installed program changed while the copy
        // was being prepared.
        var originalHash = HashFile(targetProgram);

        // Staging and backup folders are siblings of the installation on the same volume, so the
        // later Directory.Move calls are renames. The random token makes each name unique to this
        // run.
        var parent = Directory.GetParent(target).FullName;
        var token = Guid.NewGuid().ToString("N");
        var stage = Path.Combine(parent, ".prirelor-update-" + token);
        var previous = Path.Combine(parent, ".prirelor-previous-" + token);
        if (Directory.Exists(stage) || Directory.Exists(previous) || File.Exists(stage) || File.Exists(previous))
            throw new IOException("The temporary ERP update path already exists.");

        // installWouldBeLost becomes true once the original folder has been moved aside, and
        // replacementPublished becomes true once the staging copy sits at the target. The catch
        // block uses both flags to choose its undo steps.
        var installWouldBeLost = false;
        var replacementPublished = false;
        try
        {
            // The whole verified copy is prepared before the first final-path change. A failed attempt cannot publish a mixed update.
            CopyDirectory(target, stage);
            // Returns the relative paths of the extracted files, which the per-file path needs.
            var changedFiles = ApplyArchive(stage, release);
            VerifyReplacement(stage, release, product, wanted);

            // Time has passed during the copy, so the path checks and the running check are
            // repeated.
            VerifyRoot(target);
            RefuseRunningApp();
            using (var verifiedProgram = File.Open(targetProgram, FileMode.Open, FileAccess.Read, FileShare.Delete))
            {
                if (Hash(verifiedProgram) != originalHash)
                    throw new IOException("The installed ERP changed during the update.");
            }

            // Returns false only for the lock errors that leave the folder in place. Any other
            // move failure throws.
            if (!TryMoveDirectory(target, previous))
            {
                // A running process may lock an executable that Windows still allows exclusive replacement of.
                // Keep the original complete folder and replace only the checked files that this release owns.
                ReplaceArchiveFiles(target, stage, previous, changedFiles, originalHash, release, product, wanted);
                // On this path the backup folder holds only the replaced originals and is deleted
                // once the swap succeeds. The finally block still removes the staging folder.
                CleanWorkingDirectory(previous, parent);
                return;
            }
            installWouldBeLost = true;

            // Re-check immediately before publishing the verified staging directory.
            RefuseRunningApp();
            VerifyRegularPath(Path.Combine(previous, ProgramName));
            Directory.Move(stage, target);
            replacementPublished = true;
            // If this final check fails, the catch block moves the new folder back to the staging
            // path and restores the original.
            VerifyReplacement(target, release, product, wanted);
        }
        catch
        {
            if (installWouldBeLost)
            {
                // A rollback failure must preserve the original copy and say where it is.
                try
                {
                    // Moving the new copy back to the staging path lets the finally block delete
                    // it.
                    if (replacementPublished) Directory.Move(target, stage);
                    Directory.Move(previous, target);
                }
                catch (Exception rollbackError)
                {
                    // The backup folder is not deleted on this route, because the success-only
                    // cleanup below is skipped.
                    throw new IOException("ERP rollback needs recovery. The original app is at " + previous, rollbackError);
                }
            }
            throw;
        }
        finally
        {
            CleanWorkingDirectory(stage, parent);
        }
        // The backup folder is deleted only after a successful publish.
        CleanWorkingDirectory(previous, parent);
    }

    private static bool TryMoveDirectory(string source, string destination)
    {
        try
        {
            Directory.Move(source, destination);
            return true;
        }
        catch (IOException error)
        {
            // The low 16 bits of HResult carry the Windows error code. Only the two codes tested
            // here, with the source still present and no destination yet, allow a fallback to the
            // per-file path.
            var code = error.HResult & 0xffff;
            if ((code == 32 || code == 33) && Directory.Exists(source) && !Directory.Exists(destination)) return false;
            throw;
        }
    }

    /// <summary>
    /// Every non-program file is swapped first, and the program is swapped last after another
    /// running check. changes and createdDirectories record each step in order, so a failure
    /// anywhere can be undone.
    /// </summary>
    private static void ReplaceArchiveFiles(string target, string stage, string previous, List<string> files, string originalHash, Release release, string product, Version wanted)
    {
        var changes = new List<FileReplacement>();
        var createdDirectories = new List<string>();
        var targetProgram = Path.Combine(target, ProgramName);
        try
        {
            VerifyRoot(target);
            RefuseRunningApp();
            Directory.CreateDirectory(previous);
            // The open handle with FileShare.Delete keeps other processes from opening the program
            // for writing while the other files are swapped.
            using (var verifiedProgram = File.Open(targetProgram, FileMode.Open, FileAccess.Read, FileShare.Delete))
            {
                if (Hash(verifiedProgram) != originalHash)
                    throw new IOException("The installed ERP changed during the update.");
                foreach (var filename in files)
                {
                    if (string.Equals(filename, ProgramName, StringComparison.OrdinalIgnoreCase)) continue;
                    ReplaceFile(target, stage, previous, filename, changes, createdDirectories);
                }
            }
            RefuseRunningApp();
            ReplaceFile(target, stage, previous, ProgramName, changes, createdDirectories);
            VerifyReplacement(target, release, product, wanted);
        }
        catch
        {
            try
            {
                RollBackFiles(changes, createdDirectories);
                // After the originals are restored, the backup folder is no longer needed.
                CleanWorkingDirectory(previous, Directory.GetParent(previous).FullName);
            }
            catch (Exception rollbackError)
            {
                throw new IOException("ERP file rollback needs recovery. Original files are at " + previous, rollbackError);
            }
            throw;
        }
    }

    /// <summary>
    /// The change is recorded before the file operation, so rollback also sees a step that failed
    /// partway. File.Replace puts the staged file in place and keeps the original at Backup.
    /// </summary>
    private static void ReplaceFile(string target, string stage, string previous, string relative, List<FileReplacement> changes, List<string> createdDirectories)
    {
        var installed = Path.Combine(target, relative);
        var incoming = Path.Combine(stage, relative);
        EnsureInstallDirectory(target, Path.GetDirectoryName(installed), createdDirectories);
        var replacement = new FileReplacement { Installed = installed, Incoming = incoming };
        if (File.Exists(installed))
        {
            VerifyRegularPath(installed);
            replacement.Backup = Path.Combine(previous, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(replacement.Backup));
            changes.Add(replacement);
            File.Replace(incoming, installed, replacement.Backup);
        }
        else
        {
            changes.Add(replacement);
            File.Move(incoming, installed);
        }
    }

    /// <summary>
    /// Recurses up to root first, so missing parents are created top-down and listed in that order.
    /// The directory must be root or lie below it.
    /// </summary>
    private static void EnsureInstallDirectory(string root, string directory, List<string> createdDirectories)
    {
        if (!string.Equals(directory, root, StringComparison.OrdinalIgnoreCase))
            EnsureInstallDirectory(root, Directory.GetParent(directory).FullName, createdDirectories);
        if (Directory.Exists(directory))
        {
            VerifyRegularPath(directory);
            return;
        }
        Directory.CreateDirectory(directory);
        createdDirectories.Add(directory);
    }

    /// <summary>
    /// Undoes steps newest first. A new file is deleted only when its staged copy is gone, meaning
    /// the move happened, and originals return through Replace or Move. Created directories are
    /// then removed deepest first, and the non-recursive Delete succeeds only when a directory is
    /// empty.
    /// </summary>
    private static void RollBackFiles(List<FileReplacement> changes, List<string> createdDirectories)
    {
        changes.Reverse();
        foreach (var change in changes)
        {
            if (change.Backup == null)
            {
                if (!File.Exists(change.Incoming) && File.Exists(change.Installed)) File.Delete(change.Installed);
            }
            else if (File.Exists(change.Backup))
            {
                if (File.Exists(change.Installed)) File.Replace(change.Backup, change.Installed, null);
                else File.Move(change.Backup, change.Installed);
            }
        }
        createdDirectories.Reverse();
        foreach (var directory in createdDirectories) Directory.Delete(directory);
    }

    /// <summary>
    /// The installation must exist and must not be a drive root. It and every ancestor up to the
    /// root are checked for reparse points.
    /// </summary>
    private static void VerifyRoot(string target)
    {
        var current = new DirectoryInfo(target);
        if (current.Parent == null || !current.Exists)
            throw new DirectoryNotFoundException("Select an existing ERP installation folder.");
        while (current != null)
        {
            VerifyRegularPath(current.FullName);
            current = current.Parent;
        }
    }

    /// <summary>
    /// GetAttributes works for both files and folders, so this one check covers either.
    /// </summary>
    private static void VerifyRegularPath(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("ERP updates require ordinary folders and files.");
    }

    /// <summary>
    /// With an identity file, edition, app_id and full version must all equal the expected ones.
    /// Without it, a matching uninstall registration is required.
    /// </summary>
    private static void VerifyInstalledIdentity(string target, Identity expected, Version installed)
    {
        var identityPath = Path.Combine(target, IdentityName);
        if (File.Exists(identityPath))
        {
            VerifyRegularPath(identityPath);
            using (var input = File.OpenRead(identityPath))
            {
                var current = ReadJson<Identity>(input);
                if (current.edition != expected.edition || current.app_id != expected.app_id ||
                    Version.Parse(current.version + "." + current.build) != installed)
                    throw new InvalidDataException("The installed ERP identity does not match the release.");
            }
            return;
        }

        if (!HasMatchingRegistration(target, expected.app_id))
            throw new InvalidDataException("The matching ERP installation could not be verified.");
    }

    /// <summary>
    /// Searches both the per-user and the machine hive in both registry views for the
    /// "&lt;app_id&gt;_is1" key. A match needs InstallLocation to resolve to the target path.
    /// </summary>
    private static bool HasMatchingRegistration(string target, string appId)
    {
        var key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + appId + "_is1";
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var root = RegistryKey.OpenBaseKey(hive, view))
                using (var registration = root.OpenSubKey(key, false))
                {
                    var location = registration == null ? null : registration.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrWhiteSpace(location) &&
                        string.Equals(Path.GetFullPath(location).TrimEnd(Path.DirectorySeparatorChar), target, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The handles are disposed before the count is checked. Any process with the program's name
    /// blocks the update, wherever it runs from.
    /// </summary>
    private static void RefuseRunningApp()
    {
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ProgramName));
        foreach (var process in processes) process.Dispose();
        if (processes.Length != 0) throw new IOException("Save your work and close PRIRELOR TECH ERP before updating.");
    }

    private static Version ReadProgramVersion(string path, string product)
    {
        var info = FileVersionInfo.GetVersionInfo(path);
        Version installed;
        if (info.ProductName != product || info.ProductVersion == null ||
            !Version.TryParse(info.ProductVersion.Replace('+', '.'), out installed))
            throw new InvalidDataException("The selected program does not match the ERP release.");
        return installed;
    }

    /// <summary>
    /// The program must have exactly the expected version and a SHA-256 equal to exe_sha256, and
    /// the identity must then check out in this directory.
    /// </summary>
    private static void VerifyReplacement(string directory, Release release, string product, Version expected)
    {
        var program = Path.Combine(directory, ProgramName);
        VerifyRegularPath(program);
        if (ReadProgramVersion(program, product) != expected || HashFile(program) != release.exe_sha256)
            throw new InvalidDataException("The replacement program failed verification.");
        VerifyInstalledIdentity(directory, release.identity, expected);
    }

    /// <summary>
    /// Copies recursively without overwriting, so an existing file at the destination throws.
    /// Reparse points in the source are refused.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        VerifyRegularPath(source);
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            VerifyRegularPath(file);
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        }
        foreach (var child in Directory.EnumerateDirectories(source))
            CopyDirectory(child, Path.Combine(target, Path.GetFileName(child)));
    }

    /// <summary>
    /// Hashes the whole embedded stream, rewinds it, then extracts. Each path part must be
    /// non-blank, must not end in a dot or space, and must hold only valid name characters. The
    /// result must lie strictly inside target and be unique without regard to case.
    /// </summary>
    private static List<string> ApplyArchive(string target, Release release)
    {
        var extractedFiles = new List<string>();
        using (var input = Resources.GetManifestResourceStream("release.zip"))
        {
            if (Hash(input) != release.zip_sha256)
                throw new InvalidDataException("The embedded ERP archive failed verification.");
            input.Position = 0;
            using (var archive = new ZipArchive(input, ZipArchiveMode.Read))
            {
                var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in archive.Entries)
                {
                    var relative = entry.FullName.Replace('/', '\\');
                    // A trailing separator marks a directory entry, which is only created and is
                    // not returned in the list.
                    var isDirectory = relative.EndsWith("\\", StringComparison.Ordinal);
                    var parts = relative.TrimEnd('\\').Split('\\');
                    foreach (var part in parts)
                    {
                        if (string.IsNullOrWhiteSpace(part) || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                            throw new InvalidDataException("Invalid path in the ERP update.");
                    }
                    var destination = Path.GetFullPath(Path.Combine(target, Path.Combine(parts)));
                    if (!destination.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !normalized.Add(destination))
                        throw new InvalidDataException("The ERP archive contains conflicting paths.");
                    if (isDirectory)
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    if (File.Exists(destination))
                    {
                        VerifyRegularPath(destination);
                        // Clearing ReadOnly lets File.Create overwrite the file copied from the
                        // installation.
                        File.SetAttributes(destination, File.GetAttributes(destination) & ~FileAttributes.ReadOnly);
                    }
                    using (var output = entry.Open())
                    using (var file = File.Create(destination))
                        output.CopyTo(file);
                    // An entry "bin/app.dll" is written to target\bin\app.dll and listed as
                    // "bin\app.dll".
                    extractedFiles.Add(Path.Combine(parts));
                }
            }
        }
        return extractedFiles;
    }

    private static T ReadJson<T>(Stream input)
    {
        using (var reader = new StreamReader(input))
            return new JavaScriptSerializer().Deserialize<T>(reader.ReadToEnd());
    }

    private static string HashFile(string path)
    {
        using (var input = File.OpenRead(path)) return Hash(input);
    }

    /// <summary>
    /// Returns 64 lowercase hex characters, compared by plain string equality with the manifest
    /// values, so those values must be lowercase.
    /// </summary>
    private static string Hash(Stream stream)
    {
        using (var digest = SHA256.Create()) return BitConverter.ToString(digest.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    private static string Hash(byte[] bytes)
    {
        using (var stream = new MemoryStream(bytes)) return Hash(stream);
    }

    /// <summary>
    /// Never throws. It deletes a folder only if it is a direct child of parent and its tree has no
    /// reparse points, and otherwise reports that the folder was kept.
    /// </summary>
    private static void CleanWorkingDirectory(string candidate, string parent)
    {
        if (!Directory.Exists(candidate)) return;
        try
        {
            var full = Path.GetFullPath(candidate);
            if (!string.Equals(Directory.GetParent(full).FullName, parent, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Unsafe installer cleanup directory.");
            VerifyTree(full);
            Directory.Delete(full, true);
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Retained the temporary ERP directory at " + candidate + ". " + error.Message);
        }
    }

    private static void VerifyTree(string directory)
    {
        VerifyRegularPath(directory);
        foreach (var child in Directory.EnumerateFileSystemEntries(directory))
        {
            VerifyRegularPath(child);
            if (Directory.Exists(child)) VerifyTree(child);
        }
    }

    /// <summary>
    /// The property names are the JSON keys that JavaScriptSerializer fills.
    /// </summary>
    private sealed class Release
    {
        public Identity identity { get; set; }
        public string zip_sha256 { get; set; }
        public string exe_sha256 { get; set; }
    }

    private sealed class Identity
    {
        public string edition { get; set; }
        public string app_id { get; set; }
        public string version { get; set; }
        public int build { get; set; }
    }

    /// <summary>
    /// A null Backup means the file did not exist before and was moved in new.
    /// </summary>
    private sealed class FileReplacement
    {
        public string Installed;
        public string Incoming;
        public string Backup;
    }
}
