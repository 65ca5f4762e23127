/*
 * Tests call the launcher's private static methods through reflection, against files served over
 * loopback HTTP by a shared fixture. StandInServer builds a Java home from the java.exe in the
 * test output folder, then builds a jar, a zipped runtime and a .sha256 line for each. It serves
 * them with python3 and puts the URL in an environment variable that the launcher reads. One
 * fixture instance is shared by every test in LauncherTests, so each test that alters a served
 * file or JAVA_HOME puts it back in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

// Lays out the stand-in download server's files in a temp folder, serves them with python3's
// http.server on a free loopback port and points GHOSTPK_SERVER at it, before the launcher's type is touched.
public sealed class StandInServer : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so both folders exist before anything is
    /// copied or zipped into them.
    /// </summary>
    public readonly string Root = NewTempDir();
    /// <summary>
    /// The parent is a fresh temp folder holding only jdk-17, so zipping that parent later gives
    /// entries that start with jdk-17/bin/.
    /// </summary>
    public readonly string JavaHome = Path.Combine(NewTempDir(), "jdk-17");
    public readonly string Url;
    private readonly Process python;

    public StandInServer()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The launcher writes under the user profile, and the repair test creates and deletes
        // files there, so a profile outside the temp path is refused.
        if (!home.StartsWith(Path.GetTempPath(), StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Run the tests with HOME set to a new temp folder, as README.md says.");
        }

        string bin = Directory.CreateDirectory(Path.Combine(JavaHome, "bin")).FullName;
        string java = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "java.exe");
        // Copied under both names: the launcher may choose javaw.exe, and ToConsoleJava maps it
        // back to java.exe in the same folder.
        File.Copy(java, Path.Combine(bin, "java.exe"));
        File.Copy(java, Path.Combine(bin, "javaw.exe"));

        Directory.CreateDirectory(Path.Combine(Root, "downloads"));
        using (ZipArchive jar = ZipFile.Open(JarPath, ZipArchiveMode.Create))
        using (StreamWriter manifest = new StreamWriter(jar.CreateEntry("META-INF/MANIFEST.MF").Open()))
        {
            // The java.exe copied here prints this Main-Class value, which the client test looks
            // for in the output log.
            manifest.Write("Manifest-Version: 1.0\r\nMain-Class: ghostpk.StandInClient\r\n");
        }

        Directory.CreateDirectory(Path.Combine(Root, "runtime"));
        // Leaves out the base folder, so the zip holds jdk-17/bin/java.exe and
        // jdk-17/bin/javaw.exe.
        ZipFile.CreateFromDirectory(Path.GetDirectoryName(JavaHome), ZipPath);
        // Each hash is taken only after its file is complete, so the .sha256 line matches the
        // bytes that are served.
        WriteSha(JarPath, Sha(JarPath));
        WriteSha(ZipPath, Sha(ZipPath));

        // Binding port 0 makes the OS choose a free port; the listener is stopped straight away so
        // python can bind that port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        python = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + Root)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        // Both redirected streams are read asynchronously, so python does not block when its
        // output pipes fill.
        python.BeginOutputReadLine();
        python.BeginErrorReadLine();
        // Polls for up to 100 tries at 100 ms each, about 10 seconds, until the port accepts a TCP
        // connection; the constructor goes on either way.
        for (int i = 0; i < 100 && !Answers(port); i++)
        {
            Thread.Sleep(100);
        }

        Url = "http://127.0.0.1:" + port + "/";
        Environment.SetEnvironmentVariable("GHOSTPK_SERVER", Url);
    }

    public string JarPath { get { return Path.Combine(Root, "downloads", "GhostPk.jar"); } }

    public string ZipPath { get { return Path.Combine(Root, "runtime", "windows-x64-java17.zip"); } }

    public static string NewTempDir()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ghostpk-test-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    public static string Sha(string file)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // BitConverter gives "AB-CD-…"; removing the dashes and lowercasing gives the
            // 64-character lowercase hex form that sha256sum prints.
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
        }
    }

    public static void WriteSha(string file, string sha)
    {
        // Writes sha256sum's format, for example "<hash>  GhostPk.jar\n" into GhostPk.jar.sha256,
        // next to the file it describes.
        File.WriteAllText(file + ".sha256", sha + "  " + Path.GetFileName(file) + "\n");
    }

    private static bool Answers(int port)
    {
        try
        {
            // A connection that succeeds proves the server is listening; the client is closed at
            // once.
            using (new TcpClient("127.0.0.1", port))
            {
                return true;
            }
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Ends python's server once all tests in the class are done; the temp folders are left on
        // disk.
        python.Kill();
        python.WaitForExit();
    }
}

public class LauncherTests : IClassFixture<StandInServer>
{
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GhostPk");
    private readonly StandInServer server;

    public LauncherTests(StandInServer server)
    {
        this.server = server;
    }

    public static object Call(string name, params object[] args)
    {
        // Looks up the method by name on the GhostPkLauncher type in the GhostPk assembly and
        // throws if that type cannot be found.
        MethodInfo method = Type.GetType("GhostPkLauncher, GhostPk", true)
            .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        try
        {
            return method.Invoke(null, args);
        }
        catch (TargetInvocationException ex)
        {
            // Rethrows the inner exception with its original stack, so Assert.Throws sees the
            // launcher's own exception type; the next throw only satisfies the compiler and never
            // runs.
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    private static string WaitForText(string file, string text)
    {
        string content = "";
        // Polls up to 150 times at 100 ms, about 15 seconds, and returns the last content read
        // even if the text never appeared, so a failed assertion shows what was logged.
        for (int i = 0; i < 150 && !content.Contains(text); i++)
        {
            Thread.Sleep(100);
            content = File.Exists(file) ? File.ReadAllText(file) : "";
        }

        return content;
    }

    [Fact]
    public void EnsureJarDownloadsVerifiesCachesAndRefusesABadDownload()
    {
        string cachedJar = Path.Combine(CacheDir, "GhostPk.jar");
        string servedSha = StandInServer.Sha(server.JarPath);
        string hiddenJar = server.JarPath + ".hidden";
        // Starts with no cached copy, so the first call must download.
        File.Delete(cachedJar);

        Assert.Equal(cachedJar, Call("EnsureJar"));
        Assert.Equal(servedSha, StandInServer.Sha(cachedJar));
        Assert.Contains("Client jar downloaded and verified.", File.ReadAllText(Path.Combine(CacheDir, "logs", "launcher.log")));

        // With the jar gone from the server, the call can only succeed by returning the verified
        // cached copy.
        File.Move(server.JarPath, hiddenJar);
        try
        {
            Assert.Equal(cachedJar, Call("EnsureJar"));
        }
        finally
        {
            File.Move(hiddenJar, server.JarPath);
        }

        // A hash that does not match the jar must make the launcher throw and delete the cached
        // jar.
        StandInServer.WriteSha(server.JarPath, new string('0', 64));
        try
        {
            InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => Call("EnsureJar"));
            Assert.Contains("failed the checksum check", ex.Message);
            Assert.False(File.Exists(cachedJar));
        }
        finally
        {
            StandInServer.WriteSha(server.JarPath, servedSha);
        }
    }

    [Fact]
    public void EnsureJavaRuntimeInstallsTheServedZipElseUsesAnInstalledJava17()
    {
        string runtimeRoot = Path.Combine(CacheDir, "runtime");
        string zipSha = StandInServer.Sha(server.ZipPath);
        // The install folder name is java17- plus the zip hash's first 12 hex characters.
        string runtimeDir = Path.Combine(runtimeRoot, "java17-" + zipSha.Substring(0, 12));
        if (Directory.Exists(runtimeRoot))
        {
            Directory.Delete(runtimeRoot, true);
        }

        // Clearing JAVA_HOME makes the launcher install the served zip.
        Environment.SetEnvironmentVariable("JAVA_HOME", null);
        Assert.Equal(Path.Combine(runtimeDir, "bin", "javaw.exe"), Call("EnsureJavaRuntime"));
        Assert.Equal(zipSha, File.ReadAllText(Path.Combine(runtimeDir, "runtime.sha256")));

        Directory.Delete(runtimeRoot, true);
        // This JAVA_HOME's java answers -version with 17, so the launcher uses it and never
        // creates the runtime folder.
        Environment.SetEnvironmentVariable("JAVA_HOME", server.JavaHome);
        try
        {
            Assert.Equal(Path.Combine(server.JavaHome, "bin", "javaw.exe"), Call("EnsureJavaRuntime"));
            Assert.False(Directory.Exists(runtimeRoot));
        }
        finally
        {
            Environment.SetEnvironmentVariable("JAVA_HOME", null);
        }
    }

    [Fact]
    public void StartClientRunsTheJarWithTheCacheManifestAndLogsItsOutput()
    {
        string java = (string)Call("ToConsoleJava", Path.Combine(server.JavaHome, "bin", "javaw.exe"));
        Assert.Equal(Path.Combine(server.JavaHome, "bin", "java.exe"), java);
        string logDir = StandInServer.NewTempDir();

        Process client = (Process)Call("StartClient", java, server.JarPath, logDir);
        try
        {
            // The launched java prints each -D value it gets, so this line proves the launcher
            // passes a cache manifest URL built from the server URL.
            string manifest = "ghostpk.cache.manifest=" + server.Url + "cache/cache-manifest.json";
            string output = WaitForText(Path.Combine(logDir, "client.out.log"), manifest);
            Assert.Contains("ghostpk.StandInClient", output);
            Assert.Contains(manifest, output);
        }
        finally
        {
            // The launched java sleeps forever after printing, so it has to be killed.
            client.Kill();
        }
    }

    [Fact]
    public void AnEarlyExitIsSeenAndTheRepairDeletesOnlyTheCacheFiles()
    {
        string logDir = StandInServer.NewTempDir();
        string notAJar = Path.Combine(logDir, "not-a.jar");
        // Plain text is not a zip, so the java reports a corrupt jarfile and exits with code 1.
        File.WriteAllText(notAJar, "not a jar");
        Process client = (Process)Call("StartClient", Path.Combine(server.JavaHome, "bin", "java.exe"), notAJar, logDir);
        Assert.True((bool)Call("ClientExitedDuringStartup", client));
        Assert.Equal(1, client.ExitCode);
        Assert.Contains("Error: Invalid or corrupt jarfile", WaitForText(Path.Combine(logDir, "client.err.log"), "jarfile"));

        string runelite = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ghostpk", ".runelite");
        string cache = Directory.CreateDirectory(Path.Combine(runelite, "cache")).FullName;
        string live = Directory.CreateDirectory(Path.Combine(runelite, "jagexcache", "oldschool", "LIVE")).FullName;
        string[] repaired =
        {
            Path.Combine(cache, "ghostpk-cache.version"), Path.Combine(cache, "ghostpk-cache.zip"),
            Path.Combine(cache, "patched.cache"), Path.Combine(cache, "vanilla.cache"), Path.Combine(cache, "cache.lock"),
            Path.Combine(live, "main_file_cache.dat2"), Path.Combine(live, "main_file_cache.idx255")
        };
        // These share folders with the repaired files but must survive the repair.
        string[] kept = { Path.Combine(cache, "settings.properties"), Path.Combine(live, "random.dat") };
        foreach (string file in repaired)
        {
            File.WriteAllText(file, "x");
        }

        foreach (string file in kept)
        {
            File.WriteAllText(file, "x");
        }

        Call("RepairClientCache");
        Assert.All(repaired, file => Assert.False(File.Exists(file), file));
        Assert.All(kept, file => Assert.True(File.Exists(file), file));
    }

    [Fact]
    public void ExpectedShaTakesTheFirstWordOfASha256sumLineOnlyWhenItIsAFullHash()
    {
        string hash = new string('a', 64);
        // The first word is a 64-character hash, so it is returned without the file name.
        Assert.Equal(hash, Call("ExpectedSha", hash + "  GhostPk.jar\n"));
        Assert.Null(Call("ExpectedSha", " \n"));
        // A six-character word is rejected, not returned as a short hash.
        Assert.Null(Call("ExpectedSha", "abc123  GhostPk.jar"));
    }

    [Fact]
    public void IsVerifiedTrustsAMatchingMarkerAndRefusesAFileThatDoesNotMatch()
    {
        string dir = StandInServer.NewTempDir();
        string file = Path.Combine(dir, "GhostPk.jar");
        string marker = Path.Combine(dir, "GhostPk.jar.sha256");
        File.WriteAllText(file, "jar");
        string otherHash = new string('b', 64);

        // With no marker file, the file's real hash is checked and does not match.
        Assert.False((bool)Call("IsVerified", file, otherHash + "  GhostPk.jar", marker));
        File.WriteAllText(marker, otherHash);
        // A marker holding the expected hash is enough; the file is not hashed again, because its
        // real hash still differs.
        Assert.True((bool)Call("IsVerified", file, otherHash + "  GhostPk.jar", marker));
    }

    [Fact]
    public void IsJava17OrNewerRefusesJava8()
    {
        string java8 = Path.Combine(StandInServer.NewTempDir(), "java");
        // A shell script that prints a Java 8 version line to stderr, the stream where java
        // -version writes.
        File.WriteAllText(java8, "#!/bin/sh\necho 'java version \"1.8.0_401\"' >&2\n");
        Process.Start("chmod", "+x " + java8).WaitForExit();
        Assert.False((bool)Call("IsJava17OrNewer", java8));
    }
}
