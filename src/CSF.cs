using System;
using System.IO;

namespace CS.Base.Doc
{
    public enum CSFolder
    {
        /// <summary>The program's own folder.</summary>
        RescueAppDirectory,
        /// <summary>A writable work folder.</summary>
        RescueTemp,
        /// <summary>Where the engine's files are, for design meshes.</summary>
        GalnolinSim
    }

    /// <summary>
    /// The program's folders. Each path ends with a backslash, as callers append paths written
    /// with backslashes (Mono maps them with MONO_IOMAP=all). The folders the program writes into
    /// are made on first use.
    /// </summary>
    public static class CSF
    {
        private static readonly string AppDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');

        static CSF()
        {
            Directory.CreateDirectory(Path.Combine(AppDirectory, "Bot", "vrcc", "Build"));
            Directory.CreateDirectory(Path.Combine(AppDirectory, "Temp", "CS.R"));
        }

        public static string Get(CSFolder folder)
        {
            if (folder == CSFolder.RescueTemp) return AppDirectory + "\\Temp\\";
            return AppDirectory + "\\";
        }
    }
}
