using System.Reflection;

namespace RedLineOps.Launcher;

/// <summary>Ce que net48 n'a pas : Environment.ProcessPath et ApplicationConfiguration.</summary>
internal static class Environnement
{
    extension(Environment)
    {
        /// <summary>
        /// L'exe du lanceur lui-même. Le module principal du processus ne convient pas : sous Mono,
        /// c'est le runtime.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
