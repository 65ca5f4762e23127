/*
 * Launches a Java game client on Windows once it has a current client jar and a Java 17 or newer
 * runtime. Main finds the jar in three places in turn: the folder beside the executable, then a
 * per-user cache, then a download checked against a published SHA-256. It finds a runtime the same
 * way: a private runtime installed from a checksummed zip, then an installed Java found through
 * environment variables, common folders, the registry and PATH. The client runs with its output
 * sent to log files, and if it exits within a minute its local cache files are deleted and it is
 * started once more. Small marker files record hashes that were already checked, so later launches
 * can skip rehashing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;

internal static class GhostPkLauncher
{
    private const string LauncherVersion = "2026-08-03.3";
    /// <summary>
    /// Server root comes from GHOSTPK_SERVER when that variable is set. The other URLs are built by
    /// plain string concatenation, so an override must end with a slash or the paths run together.
    /// </summary>
    private static readonly string ServerBaseUrl = Environment.GetEnvironmentVariable("GHOSTPK_SERVER") ?? "https://game-host.example/";
    private static readonly string DownloadBaseUrl = ServerBaseUrl + "downloads/";
    private static readonly string RuntimeBaseUrl = ServerBaseUrl + "runtime/";
    private static readonly string CacheManifestUrl = ServerBaseUrl + "cache/cache-manifest.json";
    private const string JarName = "GhostPk.jar";
    private const string JarShaName = "GhostPk.jar.sha256";
    private const string RuntimeZipName = "windows-x64-java17.zip";
    private const string RuntimeShaName = "windows-x64-java17.zip.sha256";

    [STAThread]
    private static void Main()
    {
        // Must be set before the first WebClient request in EnsureJar so that every download and
        // checksum fetch uses TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Log("Starting GhostPk launcher " + LauncherVersion);

        try
        {
            // EnsureJar throws when no verified jar can be had, which lands in the catch below and
            // shows its message.
            string jarPath = EnsureJar();
            Log("Using client jar: " + jarPath);

            // EnsureJavaRuntime returns null only after it has already shown its own error dialog,
            // so FindJavaw here is one last search before giving up.
            string java = EnsureJavaRuntime();
            if (java == null)
            {
                java = FindJavaw();
            }

            // No usable Java: exit quietly, because the user has already been told.
            if (java == null)
            {
                return;
            }

            // Prefers java.exe from the same bin folder when it exists; otherwise the javaw path
            // is used unchanged.
            string consoleJava = ToConsoleJava(java);
            Log("Using Java: " + consoleJava);

            string logDir = LogDir();
            Process process = StartClient(consoleJava, jarPath, logDir);

            // True means the process ended within 60 seconds for any reason, including a normal
            // quit by the user; that counts as a failed start.
            if (ClientExitedDuringStartup(process))
            {
                Log("Client exited early with code " + process.ExitCode);
                Log("Repairing local GhostPk cache and retrying once.");
                // Cache files are deleted only after the first early exit; a client still running
                // after the check never triggers a repair.
                RepairClientCache();

                // Second and last attempt. The same logDir is reused, so both runs append to the
                // same client logs.
                process = StartClient(consoleJava, jarPath, logDir);
                if (ClientExitedDuringStartup(process))
                {
                    Log("Client exited early after cache repair with code " + process.ExitCode);
                    string message =
                        "GhostPk closed during startup after an automatic cache repair." +
                        "\n\nI saved logs here:\n" + logDir +
                        "\n\nSend launcher.log, client.err.log, and the newest hs_err file if one exists.";

                    MessageBox.Show(
                        message,
                        "GhostPk",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                else
                {
                    Log("Client is still running after cache repair startup check.");
                }
            }
            else
            {
                Log("Client is still running after startup check.");
            }

            // Keeps the launcher alive while the client runs, so the asynchronous readers keep
            // writing its output to the log files.
            process.WaitForExit();
        }
        catch (Exception ex)
        {
            Log("Launcher failed: " + ex);
            MessageBox.Show(
                ex.Message,
                "GhostPk Launcher",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Starts the jar with fixed JVM options, a hidden window and both output streams redirected,
    /// then returns the running process. Client stdout and stderr are appended line by line to
    /// client.out.log and client.err.log in logDir.
    /// </summary>
    private static Process StartClient(string java, string jarPath, string logDir)
    {
        string clientOutLog = Path.Combine(logDir, "client.out.log");
        string clientErrLog = Path.Combine(logDir, "client.err.log");
        // The JVM replaces %p with the process id, so crash reports from the first run and the
        // retry don't overwrite each other.
        string hotSpotErrorPattern = Path.Combine(logDir, "hs_err_pid%p.log");

        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = java,
            Arguments =
                "-XX:ErrorFile=" + Quote(hotSpotErrorPattern) +
                " -Xms256m -Xmx1024m" +
                " -ea" +
                " --add-opens=java.base/java.lang=ALL-UNNAMED" +
                " -Dghostpk.window.maximized=false" +
                " -Dghostpk.cache.manifest=" + CacheManifestUrl +
                " -Djava.net.preferIPv4Stack=true" +
                " -Dsun.java2d.d3d=false" +
                " -Dsun.java2d.opengl=false" +
                " -Dsun.java2d.noddraw=true" +
                " -Dsun.awt.noerasebackground=true" +
                " -Dghostpk.cache.failOnError=false" +
                " -jar " + Quote(jarPath),
            WorkingDirectory = Path.GetDirectoryName(jarPath),
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        Process process = Process.Start(startInfo);
        // With UseShellExecute false a missing process is reported as an error rather than
        // returning null to Main.
        if (process == null)
        {
            throw new InvalidOperationException("Java process did not start.");
        }

        // Handlers are attached before BeginOutputReadLine and BeginErrorReadLine so no early line
        // is missed. Both streams must keep being read, or the client can block once a pipe buffer
        // fills. Data is null when a stream closes, and AppendLine skips that case.
        process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs eventArgs)
        {
            AppendLine(clientOutLog, eventArgs.Data);
        };

        process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs eventArgs)
        {
            AppendLine(clientErrLog, eventArgs.Data);
        };

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        Log("Client process started.");
        return process;
    }

    /// <summary>
    /// WaitForExit(60000) returns false when the client is still running after 60 seconds, so false
    /// is the success case for callers.
    /// </summary>
    private static bool ClientExitedDuringStartup(Process process)
    {
        return process.WaitForExit(60000);
    }

    /// <summary>
    /// Each deletion is best-effort and only logged on failure, so a locked or missing file never
    /// stops the retry in Main.
    /// </summary>
    private static void RepairClientCache()
    {
        string userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string runeliteRoot = Path.Combine(userHome, ".ghostpk", ".runelite");
        string localCacheDir = Path.Combine(runeliteRoot, "cache");
        string jagexCacheDir = Path.Combine(runeliteRoot, "jagexcache", "oldschool", "LIVE");

        DeleteFileIfExists(Path.Combine(localCacheDir, "ghostpk-cache.version"));
        DeleteFileIfExists(Path.Combine(localCacheDir, "ghostpk-cache.zip"));
        DeleteFileIfExists(Path.Combine(localCacheDir, "patched.cache"));
        DeleteFileIfExists(Path.Combine(localCacheDir, "vanilla.cache"));
        DeleteFileIfExists(Path.Combine(localCacheDir, "cache.lock"));
        // Only main_file_cache.* files are removed from this folder; other files there are kept.
        DeleteCacheFiles(jagexCacheDir);
    }

    /// <summary>
    /// A missing directory is treated as nothing to clean. Errors while listing files are logged
    /// and swallowed.
    /// </summary>
    private static void DeleteCacheFiles(string directory)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            string[] files = Directory.GetFiles(directory, "main_file_cache.*");
            foreach (string file in files)
            {
                DeleteFileIfExists(file);
            }
        }
        catch (Exception ex)
        {
            Log("Unable to clean cache directory " + directory + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes one file when it exists and logs the result. Any IO or permission error is logged
    /// instead of thrown.
    /// </summary>
    private static void DeleteFileIfExists(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                File.Delete(file);
                Log("Deleted cache repair file: " + file);
            }
        }
        catch (Exception ex)
        {
            Log("Unable to delete cache repair file " + file + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Resolves the client jar. A jar beside the executable is used first, then the cached copy
    /// under LocalApplicationData\GhostPk, and a fresh download into that cache comes last. Each
    /// candidate is checked against the server's checksum line, and a hash file beside the jar
    /// records a successful check.
    /// </summary>
    private static string EnsureJar()
    {
        string cacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GhostPk");
        Directory.CreateDirectory(cacheDir);

        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string localJar = Path.Combine(baseDir, JarName);
        string localSha = Path.Combine(baseDir, JarShaName);
        string cachedJar = Path.Combine(cacheDir, JarName);
        string cachedSha = Path.Combine(cacheDir, JarShaName);

        // Network failure yields an empty string; ExpectedSha turns that into null and IsVerified
        // then accepts any existing jar. That lets the launcher start offline as long as a jar is
        // already present.
        string remoteSha = TryDownloadString(DownloadBaseUrl + JarShaName);
        // The marker for this jar is written next to the executable; if that folder is read-only
        // the write fails silently and the jar is rehashed on each launch.
        if (File.Exists(localJar) && IsVerified(localJar, remoteSha, localSha))
        {
            Log("Local folder jar is current.");
            return localJar;
        }

        if (IsVerified(cachedJar, remoteSha, cachedSha))
        {
            Log("Cached jar is current.");
            return cachedJar;
        }

        // Reached only when neither jar passed the check. Without a checksum the download could
        // not be verified, so the launcher stops here.
        if (ExpectedSha(remoteSha) == null)
        {
            throw new InvalidOperationException("Could not get the checksum for GhostPk.jar. Check your connection and try again.");
        }

        Log("Downloading current client jar from " + DownloadBaseUrl + JarName);
        using (WebClient client = new WebClient())
        {
            // Writes straight over the cached jar; the old copy is gone even if the new one then
            // fails verification.
            client.DownloadFile(DownloadBaseUrl + JarName, cachedJar);
        }

        // A mismatching download is removed so the next launch does not find a bad cached jar,
        // then the launch fails.
        if (NeedsUpdate(cachedJar, remoteSha))
        {
            try
            {
                File.Delete(cachedJar);
            }
            catch
            {
            }

            throw new InvalidOperationException("Downloaded GhostPk.jar failed the checksum check.");
        }

        MarkVerified(cachedSha, remoteSha);
        Log("Client jar downloaded and verified.");
        return cachedJar;
    }

    /// <summary>
    /// Returns a Java 17+ javaw path, or null after showing an error dialog. Order: the private
    /// runtime if its marker matches the server checksum, then any installed Java 17 outside that
    /// folder, then download, verify and extract the runtime zip. If installing fails, any Java
    /// found by FindJavaw is used instead.
    /// </summary>
    private static string EnsureJavaRuntime()
    {
        string cacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GhostPk");
        string runtimeRoot = Path.Combine(cacheDir, "runtime");

        string runtimeShaLine = TryDownloadString(RuntimeBaseUrl + RuntimeShaName);
        string runtimeSha = ExpectedSha(runtimeShaLine);
        // The folder name carries the first 12 hex digits of the runtime hash, so a new runtime on
        // the server installs into a fresh folder beside the old one. Example: hash
        // 0123456789abcdef… gives runtime\java17-0123456789ab. With no checksum available the
        // folder is plain runtime\java17.
        string runtimeDir = runtimeSha == null
            ? Path.Combine(runtimeRoot, "java17")
            : Path.Combine(runtimeRoot, "java17-" + runtimeSha.Substring(0, 12));
        string javaw = Path.Combine(runtimeDir, "bin", "javaw.exe");
        string runtimeMarker = Path.Combine(runtimeDir, "runtime.sha256");

        // Spawns javaw -version to confirm the version, then trusts the marker file instead of
        // rehashing, since the installed files are no longer a single zip.
        if (File.Exists(javaw) && IsJava17OrNewer(javaw) && IsRuntimeCurrent(runtimeMarker, runtimeShaLine))
        {
            Log("Private Java runtime is current.");
            return javaw;
        }

        // Candidates inside runtimeDir are excluded so a private runtime that failed the marker
        // check cannot be picked up here.
        string installedJava = FindNonPrivateJavaw(runtimeDir);
        if (installedJava != null)
        {
            Log("Using installed Java 17 instead of replacing the private runtime: " + installedJava);
            return installedJava;
        }

        Directory.CreateDirectory(runtimeRoot);
        string downloadedZip = Path.Combine(cacheDir, RuntimeZipName);

        string installTempDir = null;
        try
        {
            Log("Downloading Java runtime from " + RuntimeBaseUrl + RuntimeZipName);
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(RuntimeBaseUrl + RuntimeZipName, downloadedZip);
            }

            // NeedsUpdate returns true when there is no checksum, so with the server checksum
            // unreachable every downloaded runtime is rejected and the catch falls back to
            // FindJavaw.
            if (NeedsUpdate(downloadedZip, runtimeShaLine))
            {
                throw new InvalidOperationException("Downloaded Java runtime failed the checksum check.");
            }

            // A unique temp folder inside runtimeRoot keeps the later Directory.Move on the same
            // volume and keeps concurrent launches from sharing an extraction folder.
            installTempDir = Path.Combine(runtimeRoot, "install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(installTempDir);
            ZipFile.ExtractToDirectory(downloadedZip, installTempDir);

            string extractedJava = FindJavawUnder(installTempDir);
            if (extractedJava == null || !IsJava17OrNewer(extractedJava))
            {
                throw new InvalidOperationException("Downloaded Java runtime did not contain a valid Java 17 javaw.exe.");
            }

            // Two levels up from bin\javaw.exe gives the runtime home. Example:
            // install-…\jdk-17\bin\javaw.exe becomes install-…\jdk-17, which is the folder moved
            // into place.
            string extractedRuntimeDir = Path.GetDirectoryName(Path.GetDirectoryName(extractedJava));
            // The target folder may already exist, for example from another launch. A working
            // javaw there is reused; otherwise the folder is removed and this launch fails so the
            // next one can install cleanly.
            if (Directory.Exists(runtimeDir))
            {
                if (File.Exists(javaw) && IsJava17OrNewer(javaw))
                {
                    return javaw;
                }

                Directory.Delete(runtimeDir, true);
                throw new InvalidOperationException("A previous Java runtime install is incomplete. Restart GhostPk and try again.");
            }

            Directory.Move(extractedRuntimeDir, runtimeDir);
            // The marker is written only after the move succeeds, so an interrupted install leaves
            // no marker and is not seen as current.
            MarkVerified(runtimeMarker, runtimeShaLine);
            Log("Private Java runtime installed and verified.");
            return javaw;
        }
        catch (Exception ex)
        {
            // Any failure in download, verification, extraction or move ends up here. The error
            // dialog appears only when no other Java 17 can be found.
            Log("Java runtime install failed: " + ex);

            string fallbackJava = FindJavaw();
            if (fallbackJava != null)
            {
                Log("Continuing with available Java after runtime update failure: " + fallbackJava);
                return fallbackJava;
            }

            MessageBox.Show(
                "GhostPk could not install Java 17 automatically.\n\nInstall Java 17 from adoptium.net/temurin/releases/?version=17, then open GhostPk.exe again.\n\nDetails: " + ex.Message,
                "GhostPk",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return null;
        }
        finally
        {
            // Runs on every exit path, including the early return and the catch, so the temp
            // extraction folder and the downloaded zip are always cleaned up; cleanup errors are
            // ignored.
            try
            {
                if (installTempDir != null && Directory.Exists(installTempDir))
                {
                    Directory.Delete(installTempDir, true);
                }
            }
            catch
            {
            }

            try
            {
                if (File.Exists(downloadedZip))
                {
                    File.Delete(downloadedZip);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Appends a line with a round-trip ("o") timestamp to launcher.log. Every error is swallowed,
    /// so logging can never break a launch.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            string logDir = LogDir();
            Directory.CreateDirectory(logDir);
            File.AppendAllText(
                Path.Combine(logDir, "launcher.log"),
                DateTime.Now.ToString("o") + " " + message + Environment.NewLine);
        }
        catch
        {
        }
    }

    private static string LogDir()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GhostPk",
            "logs");
    }

    /// <summary>
    /// Called from the process event threads; each stream writes only to its own file. A null line
    /// means end of stream and writes nothing.
    /// </summary>
    private static void AppendLine(string file, string line)
    {
        if (line == null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.AppendAllText(file, line + Environment.NewLine);
        }
        catch
        {
        }
    }

    private static string ToConsoleJava(string javaw)
    {
        try
        {
            string java = Path.Combine(Path.GetDirectoryName(javaw), "java.exe");
            return File.Exists(java) ? java : javaw;
        }
        catch
        {
            return javaw;
        }
    }

    /// <summary>
    /// Wraps a value in double quotes for the command line and backslash-escapes inner quotes.
    /// Example: C:\My Games\GhostPk.jar becomes "C:\My Games\GhostPk.jar".
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Searches all subfolders and returns the first javaw.exe that sits in a bin folder. It
    /// returns null when none is found or the search throws.
    /// </summary>
    private static string FindJavawUnder(string root)
    {
        try
        {
            string[] matches = Directory.GetFiles(root, "javaw.exe", SearchOption.AllDirectories);
            foreach (string match in matches)
            {
                if (match.EndsWith(Path.Combine("bin", "javaw.exe"), StringComparison.OrdinalIgnoreCase))
                {
                    return match;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Returns true when the file's hash differs from the expected one. A missing or unusable
    /// checksum also counts as needing an update, the opposite default to IsVerified.
    /// </summary>
    private static bool NeedsUpdate(string filePath, string shaLine)
    {
        string expected = ExpectedSha(shaLine);
        if (expected == null)
        {
            return true;
        }

        string actual = Sha256(filePath);
        return !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing file never passes. A missing checksum passes any existing file. A marker holding
    /// the expected hash skips hashing; otherwise the file is hashed and, on a match, the marker is
    /// written for next time.
    /// </summary>
    private static bool IsVerified(string filePath, string shaLine, string markerPath)
    {
        if (!File.Exists(filePath))
        {
            return false;
        }

        string expected = ExpectedSha(shaLine);
        if (expected == null)
        {
            return true;
        }

        try
        {
            if (File.Exists(markerPath) &&
                string.Equals(File.ReadAllText(markerPath).Trim(), expected, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
        }

        bool matches = string.Equals(Sha256(filePath), expected, StringComparison.OrdinalIgnoreCase);
        if (matches)
        {
            MarkVerified(markerPath, shaLine);
        }

        return matches;
    }

    /// <summary>
    /// Takes the first space- or tab-separated token, which fits the "hash  filename" line layout,
    /// and accepts it only if it has at least 64 characters. Example: "&lt;64 hex digits&gt;
    /// GhostPk.jar" gives the digits, while an empty string or "abc" gives null.
    /// </summary>
    private static string ExpectedSha(string shaLine)
    {
        if (string.IsNullOrWhiteSpace(shaLine))
        {
            return null;
        }

        string[] parts = shaLine.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        string expected = parts[0];
        return expected.Length >= 64 ? expected : null;
    }

    /// <summary>
    /// Stores only the bare expected hash, which is the format IsVerified and IsRuntimeCurrent
    /// compare against after Trim. Write failures are ignored.
    /// </summary>
    private static void MarkVerified(string markerPath, string shaLine)
    {
        string expected = ExpectedSha(shaLine);
        if (expected == null)
        {
            return;
        }

        try
        {
            File.WriteAllText(markerPath, expected);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Compares only the marker, never the files: the runtime zip is deleted after install, so
    /// there is nothing left to hash. With no checksum available the existing runtime is accepted.
    /// </summary>
    private static bool IsRuntimeCurrent(string markerPath, string shaLine)
    {
        string expected = ExpectedSha(shaLine);
        if (expected == null)
        {
            return true;
        }

        try
        {
            return File.Exists(markerPath) &&
                string.Equals(File.ReadAllText(markerPath).Trim(), expected, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any failure, such as a timeout, DNS or HTTP error, returns an empty string, which callers
    /// treat as "no checksum" through ExpectedSha.
    /// </summary>
    private static string TryDownloadString(string url)
    {
        try
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(url);
            }
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters.
    /// </summary>
    private static string Sha256(string file)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(file))
        {
            byte[] hash = sha.ComputeHash(stream);
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Returns the first candidate, in JavaCandidates order, that exists and reports version 17 or
    /// newer. Each check starts a java process, so a long candidate list can slow startup.
    /// </summary>
    private static string FindJavaw()
    {
        string[] candidates = JavaCandidates();
        foreach (string candidate in candidates)
        {
            if (File.Exists(candidate) && IsJava17OrNewer(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Same search as FindJavaw but skips anything inside the given private runtime folder.
    /// </summary>
    private static string FindNonPrivateJavaw(string privateRuntimeDir)
    {
        // A trailing separator is added so only true subpaths are excluded. Example: prefix
        // …\runtime\java17\ does not match …\runtime\java17-0123456789ab\bin\javaw.exe.
        string privatePrefix = Path.GetFullPath(privateRuntimeDir).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        string[] candidates = JavaCandidates();
        foreach (string candidate in candidates)
        {
            try
            {
                string fullCandidate = Path.GetFullPath(candidate);
                if (fullCandidate.StartsWith(privatePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (File.Exists(fullCandidate) && IsJava17OrNewer(fullCandidate))
                {
                    return fullCandidate;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the ordered, de-duplicated list of javaw.exe paths to try: JAVA_HOME and JRE_HOME
    /// first, then a runtime beside the executable, the unversioned private runtime, fixed install
    /// paths, every subfolder of common vendor folders, registry JavaHome values, and finally each
    /// PATH entry.
    /// </summary>
    private static string[] JavaCandidates()
    {
        List<string> candidates = new List<string>();
        // ProgramW6432 points to the 64-bit Program Files even when this process runs as 32-bit.
        string programFiles = Environment.GetEnvironmentVariable("ProgramW6432") ??
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        AddJavaHomeCandidate(candidates, Environment.GetEnvironmentVariable("JAVA_HOME"));
        AddJavaHomeCandidate(candidates, Environment.GetEnvironmentVariable("JRE_HOME"));
        AddKnownCandidate(candidates, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "bin", "javaw.exe"));

        AddKnownCandidate(candidates, Path.Combine(localAppData, "GhostPk", "runtime", "java17", "bin", "javaw.exe"));
        AddKnownCandidate(candidates, Path.Combine(programFiles, "Eclipse Adoptium", "jdk-17.0.19.10-hotspot", "bin", "javaw.exe"));
        AddKnownCandidate(candidates, Path.Combine(programFiles, "Java", "jdk-17", "bin", "javaw.exe"));

        AddJavaHomes(candidates, Path.Combine(programFiles, "Eclipse Adoptium"));
        AddJavaHomes(candidates, Path.Combine(programFiles, "Java"));
        AddJavaHomes(candidates, Path.Combine(programFiles, "Microsoft"));
        AddJavaHomes(candidates, Path.Combine(programFiles, "Amazon Corretto"));
        AddJavaHomes(candidates, Path.Combine(programFilesX86, "Eclipse Adoptium"));
        AddJavaHomes(candidates, Path.Combine(programFilesX86, "Java"));
        AddJavaHomes(candidates, Path.Combine(localAppData, "Programs", "Eclipse Adoptium"));
        AddJavaHomes(candidates, Path.Combine(localAppData, "Programs", "Java"));

        AddRegistryJavaHomes(candidates, RegistryHive.LocalMachine, RegistryView.Registry64);
        AddRegistryJavaHomes(candidates, RegistryHive.LocalMachine, RegistryView.Registry32);
        AddRegistryJavaHomes(candidates, RegistryHive.CurrentUser, RegistryView.Registry64);
        AddRegistryJavaHomes(candidates, RegistryHive.CurrentUser, RegistryView.Registry32);

        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        string[] parts = path.Split(Path.PathSeparator);
        foreach (string part in parts)
        {
            try
            {
                // A PATH entry with characters Path.Combine rejects throws; it is skipped without
                // stopping the scan of the remaining entries.
                AddKnownCandidate(candidates, Path.Combine(part.Trim(), "javaw.exe"));
            }
            catch
            {
            }
        }

        return candidates.ToArray();
    }

    /// <summary>
    /// Ignores empty values and trims whitespace from the home path before adding its
    /// bin\javaw.exe.
    /// </summary>
    private static void AddJavaHomeCandidate(List<string> candidates, string javaHome)
    {
        if (!string.IsNullOrWhiteSpace(javaHome))
        {
            AddKnownCandidate(candidates, Path.Combine(javaHome.Trim(), "bin", "javaw.exe"));
        }
    }

    /// <summary>
    /// Treats each immediate subfolder of root as a possible Java home. A missing root or an access
    /// error adds nothing.
    /// </summary>
    private static void AddJavaHomes(List<string> candidates, string root)
    {
        try
        {
            if (!Directory.Exists(root))
            {
                return;
            }

            string[] dirs = Directory.GetDirectories(root);
            foreach (string dir in dirs)
            {
                AddKnownCandidate(candidates, Path.Combine(dir, "bin", "javaw.exe"));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Contains compares strings exactly and case-sensitively, so two paths that differ only in
    /// letter case are both kept and checked.
    /// </summary>
    private static void AddKnownCandidate(List<string> candidates, string candidate)
    {
        if (!string.IsNullOrWhiteSpace(candidate) && !candidates.Contains(candidate))
        {
            candidates.Add(candidate);
        }
    }

    /// <summary>
    /// Opens the hive in the given 32- or 64-bit view and reads the same four vendor key paths.
    /// Errors opening the hive are ignored.
    /// </summary>
    private static void AddRegistryJavaHomes(List<string> candidates, RegistryHive hive, RegistryView view)
    {
        try
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            {
                AddRegistryJavaHome(candidates, baseKey, "SOFTWARE\\JavaSoft\\JDK");
                AddRegistryJavaHome(candidates, baseKey, "SOFTWARE\\JavaSoft\\Java Development Kit");
                AddRegistryJavaHome(candidates, baseKey, "SOFTWARE\\Eclipse Adoptium\\JDK");
                AddRegistryJavaHome(candidates, baseKey, "SOFTWARE\\Microsoft\\JDK");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads the JavaHome value on the key itself and on each direct subkey, whose names are
    /// version strings. A missing key or an unreadable value adds nothing.
    /// </summary>
    private static void AddRegistryJavaHome(List<string> candidates, RegistryKey baseKey, string keyPath)
    {
        try
        {
            using (RegistryKey key = baseKey.OpenSubKey(keyPath))
            {
                if (key == null)
                {
                    return;
                }

                AddJavaHomeCandidate(candidates, key.GetValue("JavaHome") as string);
                string[] versions = key.GetSubKeyNames();
                foreach (string version in versions)
                {
                    using (RegistryKey versionKey = key.OpenSubKey(version))
                    {
                        if (versionKey != null)
                        {
                            AddJavaHomeCandidate(candidates, versionKey.GetValue("JavaHome") as string);
                        }
                    }
                }
            }
        }
        catch
        {
        }
    }

    private static bool IsJava17OrNewer(string javaw)
    {
        try
        {
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = javaw,
                Arguments = "-version",
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using (Process process = Process.Start(info))
            {
                if (process == null)
                {
                    return false;
                }

                // stderr is read to the end before stdout, then the process gets up to 5 seconds
                // to exit. Joining both outputs lets the version match wherever it was printed.
                string output = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
                process.WaitForExit(5000);
                Match match = Regex.Match(output, "version\\s+\"(?<version>\\d+)(?:\\.(?<minor>\\d+))?");
                if (!match.Success)
                {
                    return false;
                }

                // Examples: version "17.0.2" gives 17 and passes; version "1.8.0_301" has major 1,
                // so the minor 8 is used and the check fails. Output that does not match, or any
                // exception, also returns false.
                int version = int.Parse(match.Groups["version"].Value);
                if (version == 1 && match.Groups["minor"].Success)
                {
                    version = int.Parse(match.Groups["minor"].Value);
                }

                return version >= 17;
            }
        }
        catch
        {
            return false;
        }
    }
}
