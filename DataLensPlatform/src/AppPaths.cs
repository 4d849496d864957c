/*
 * Resolves the app's data folder from DATALENS_DATA, else a DataLens folder under local
 * application data, and puts usage.sqlite inside it.
 */
using System;
using System.IO;

namespace DataLens.Platform;

/// <summary>Where install-time state lives across restarts.</summary>
public static class AppPaths
{
    public static string DataDir
    {
        get
        {
            var d = Environment.GetEnvironmentVariable("DATALENS_DATA")
                    ?? Path.Combine(Environment.GetFolderPath(
                           Environment.SpecialFolder.LocalApplicationData), "DataLens");
            // Runs on every read, so a returned path already exists.
            Directory.CreateDirectory(d);
            return d;
        }
    }

    public static string UsageDb => Path.Combine(DataDir, "usage.sqlite");
}
