// Stand-in for a Java 17 runtime and the game client it runs; neither is rebuilt here.
// Built as java.exe and also placed as javaw.exe. It answers -version as the JVM does, and for
// -jar FILE reads Main-Class from FILE's manifest, writes it and each -D property it was given
// to stdout, then keeps running as the game would until it is ended.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

internal static class StandInJava
{
    private static int Main(string[] args)
    {
        List<string> properties = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (arg == "-version")
            {
                Console.Error.WriteLine("openjdk version \"17.0.0\" (stand-in)");
                return 0;
            }

            if (arg.StartsWith("-D", StringComparison.Ordinal))
            {
                properties.Add(arg.Substring(2));
            }
            else if (arg == "-jar" && i + 1 < args.Length)
            {
                return RunJar(args[i + 1], properties);
            }
        }

        Console.Error.WriteLine("Usage: java [options] -jar <jarfile> | java -version");
        return 1;
    }

    private static int RunJar(string jar, List<string> properties)
    {
        string mainClass = null;
        try
        {
            using (ZipArchive archive = new ZipArchive(File.OpenRead(jar), ZipArchiveMode.Read))
            {
                ZipArchiveEntry manifest = archive.GetEntry("META-INF/MANIFEST.MF");
                using (StreamReader reader = new StreamReader(manifest.Open()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith("Main-Class:", StringComparison.Ordinal))
                        {
                            mainClass = line.Substring("Main-Class:".Length).Trim();
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        if (string.IsNullOrEmpty(mainClass))
        {
            Console.Error.WriteLine("Error: Invalid or corrupt jarfile " + jar);
            return 1;
        }

        Console.WriteLine(mainClass);
        foreach (string property in properties)
        {
            Console.WriteLine(property);
        }

        Console.Out.Flush();
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
