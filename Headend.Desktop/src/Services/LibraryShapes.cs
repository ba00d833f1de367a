using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Headend.Core.Plans;
using Headend.Data;

namespace Headend.Desktop.Services;

/// <summary>Turns a detail's saved shapes back into geometry. A template remembers which drawing it was
/// cut from; the shapes themselves are re-read out of that file when the detail is used. Nothing here
/// knows about a particular project.</summary>
public static class LibraryShapes
{
    private static readonly Dictionary<string, List<CadEntity>> Loaded = new();

    /// <summary>The template with its geometry attached. A template that already carries entities is
    /// returned as is, so a detail authored with its own shapes keeps them.</summary>
    public static async Task<DetailTemplate> WithShapesAsync(DetailTemplate t, IFilesBackend files)
    {
        // Without a source file, or with shapes already attached, there is nothing to load.
        if (t.ShapesFile.Length == 0 || t.Entities.Count > 0) return t;
        List<CadEntity>? shapes;
        // The cache is shared across callers, so every read and write is locked; the load itself
        // runs outside the lock, so two callers may both read the same file and the last one wins.
        lock (Loaded) Loaded.TryGetValue(t.ShapesFile, out shapes);
        if (shapes == null)
        {
            var path = await files.EnsureLocalAsync(t.ShapesFile);
            shapes = await Task.Run(() => DrawingPack.LoadFile(path));
            lock (Loaded) Loaded[t.ShapesFile] = shapes;
        }
        var copy = t.Clone();
        // Each caller gets its own copies, so editing a placed detail never changes the cached
        // shapes or another template.
        copy.Entities = shapes.Select(e => e.Clone()).ToList();
        return copy;
    }

    /// <summary>Offer freshly read shapes, e.g. from the drawing that is open right now.</summary>
    public static void Remember(string fileKey, List<CadEntity> shapes) { lock (Loaded) Loaded[fileKey] = shapes; }
}
