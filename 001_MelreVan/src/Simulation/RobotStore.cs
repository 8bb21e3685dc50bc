using System.IO;
using System.Linq;
using MelreVan.Core.Build;

namespace MelreVan.Simulation
{
    /// <summary>The one current Build-mode design, shared by the Build editor (which
    /// edits it) and the Simulation screen (which only reads it). Persists to app
    /// data so the build survives restarts.</summary>
    public static class RobotStore
    {
        public static event System.Action? Changed;

        private static RobotDesign? _design;
        private static readonly string FilePath = Path.Combine(FileSystem.AppDataDirectory, "robot.json");

        /// <summary>
        /// Loaded on first read only; Load never returns null, so Design is never null once read.
        /// </summary>
        public static RobotDesign Design => _design ??= Load();

        public static void Commit()
        {
            // Write failures are swallowed so Changed still fires; the in-memory design stays
            // current even when it couldn't be saved.
            try { File.WriteAllText(FilePath, Design.ToJson()); } catch { }
            Changed?.Invoke();
        }

        public static void Replace(RobotDesign design)
        {
            // Must be assigned before Commit, which serializes whatever Design returns.
            _design = design;
            Commit();                                // persist + notify
        }

        private static RobotDesign Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var d = RobotDesign.FromJson(File.ReadAllText(FilePath));
                    // Drop designs carrying a part this version's catalog doesn't know —
                    // code that looks parts up straight out of the catalog would fail on them.
                    if (d.Parts.All(p => PartCatalog.TryGet(p.Key, out _)))
                        return d;
                }
            }
            catch { }                                // corrupt/unreadable → factory design
            return RobotDesign.DrivingBase();
        }
    }
}
