using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EVRARO.Shot;

/// <summary>
/// The ratings, column order and expanded folders of one library, stored
/// in a hidden <c>.axe-library.json</c> at the library root. It travels with the
/// library because it lives inside it. It is editorial rather than precious,
/// so a file that will not parse is rebuilt, never reported.
/// </summary>
/// <remarks>
/// Keys are forward-slash paths relative to the library root, ignoring case,
/// the empty string for the root itself. Ratings and order live on the node they
/// describe - <c>Growth/Q2/Summary.pptx</c> for a file or the container's own
/// relative path.
/// </remarks>
public sealed class LibraryState
{
    public const string FileName = ".axe-library.json";

    /// <summary>
    /// How many deleted paths keep their state for a later restore; the oldest
    /// is dropped first.
    /// </summary>
    private const int ForgottenLimit = 500;

    /// <summary>
    /// Every collection uses this comparer, so paths differing only in case name the same state.
    /// </summary>
    private static readonly StringComparer Keys = StringComparer.OrdinalIgnoreCase;

    private readonly Dictionary<string, int> _ratings = new(Keys);
    private readonly HashSet<string> _open = new(Keys);
    private readonly Dictionary<string, List<string>> _order = new(Keys);
    /// <summary>
    /// The state as last loaded or saved, used as the common ancestor in Merge.
    /// </summary>
    private Data _base = Data.Empty();

    /// <summary>
    /// What this library remembered about entries the user has deleted, keyed by
    /// the same paths the live state uses, for <c>Restored</c> to bring back.
    /// Kept in memory only and never written to the file.
    /// </summary>
    private readonly Dictionary<string, Data> _forgotten = new(Keys);
    /// <summary>
    /// Recording order of _forgotten's keys, oldest first, used only for eviction.
    /// </summary>
    private readonly LinkedList<string> _forgottenOrder = new();

    public LibraryState(string root)
    {
        // Resolved once, so every relative key is measured from the same absolute root.
        Root = Path.GetFullPath(root);
        FilePath = Path.Combine(Root, FileName);
    }

    public string Root { get; }

    /// <summary>Where this library's state is kept - FileName inside Root.</summary>
    public string FilePath { get; }

    /// <summary>
    /// True once anything has changed that Save would write. Exposed so a test -
    /// or a caller deciding whether to touch the disk at all - can ask the question
    /// Save otherwise answers silently.
    /// </summary>
    public bool Dirty { get; private set; }

    /// <summary>
    /// The key for <paramref name="path"/>, or null when it lies outside the library
    /// and so cannot have state here. Two relative paths that spell the same place
    /// differently - one with <c>./</c>, one without - name the same state.
    /// </summary>
    public string RelativeOf(string path)
    {
        var rel = Path.GetRelativePath(Root, Path.GetFullPath(path));
        // GetRelativePath returns "." for the root itself, which becomes the empty key.
        if (rel == ".") return "";
        if (rel.StartsWith("..", StringComparison.Ordinal)
            || Path.IsPathRooted(rel)) return null;
        // Keys always use '/', whatever the platform separator is.
        return rel.Replace('\\', '/');
    }

    /// <summary>The inverse of RelativeOf, for paths that already passed it.</summary>
    public string FullOf(string relative) => relative.Length == 0
        ? Root
        : Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));

    public int Rating(string path)
    {
        var key = RelativeOf(path);
        return key != null && _ratings.TryGetValue(key, out var stars)
            ? stars
            : 0;
    }

    /// <summary>
    /// Zero clears. A path outside the library, or the root itself, is ignored
    /// entirely, and setting the value already held does not raise Dirty.
    /// </summary>
    public void SetRating(string path, int stars)
    {
        var key = RelativeOf(path);
        // The root has no rating, and a path outside the library has no key.
        if (key == null || key.Length == 0) return;
        stars = Math.Clamp(stars, 0, 5);
        // Returns when nothing would change: removing a rating that is not held, or setting the
        // value already held.
        if (stars == 0
            ? !_ratings.Remove(key)
            : _ratings.TryGetValue(key, out var had) && had == stars) return;
        if (stars > 0) _ratings[key] = stars;
        Dirty = true;
    }

    public bool IsOpen(string relative) => _open.Contains(relative);

    public IReadOnlyCollection<string> OpenFolders => _open;

    public void SetOpen(string relative, bool open)
    {
        // The root is always shown, so it has no expanded state to remember.
        if (relative.Length == 0) return;
        if (open ? _open.Add(relative) : _open.Remove(relative)) Dirty = true;
    }

    /// <summary>Whether any folder is remembered as expanded.</summary>
    public bool AnyOpen => _open.Count > 0;

    /// <summary>Forgets every remembered expansion.</summary>
    public void CollapseAll()
    {
        if (_open.Count == 0) return;
        _open.Clear();
        Dirty = true;
    }

    /// <summary>
    /// The names of <paramref name="relative"/>'s children in the user's chosen
    /// order, or an empty list when none was chosen.
    /// </summary>
    public IReadOnlyList<string> Order(string relative) =>
        _order.TryGetValue(relative, out var names) ? names : [];

    public void SetOrder(string relative, IEnumerable<string> names)
    {
        // The names are copied, so a caller changing its own collection later does not alter the
        // stored order.
        _order[relative] = names.ToList();
        Dirty = true;
    }

    /// <summary>
    /// Follows <c>from</c> and everything inside it to <c>to</c>, in keys and in
    /// the order listing of <c>to</c>'s parent.
    /// </summary>
    public void Moved(string from, string to) => Moved(new[] { (from, to) });

    /// <summary>
    /// Moves several paths at once, each with its subtree.
    /// </summary>
    /// <remarks>
    /// Every key is rewritten by the longest moved ancestor it has, so moves
    /// given together do not interfere with one another. A moved entry replaces
    /// whatever state the destination key already held.
    /// </remarks>
    public void Moved(IReadOnlyCollection<(string from, string to)> moves)
    {
        Dictionary<string, string> wanted = new(Keys);
        foreach (var (start, end) in moves)
        {
            var from = RelativeOf(start);
            if (from == null || from.Length == 0) continue;
            if (RelativeOf(end) is not { Length: > 0 } to) continue;
            // If the same source appears twice, the later destination wins.
            wanted[from] = to;
        }
        if (wanted.Count == 0) return;

        // Every moved key is taken out before any is written, so a destination that is itself a
        // moved source (a swap or a chain) keeps what was moved into it.
        var ratings = _ratings.Where(p => Into(p.Key, wanted) != null).ToList();
        foreach (var (key, _) in ratings) _ratings.Remove(key);
        foreach (var (key, stars) in ratings)
        {
            var moved = Into(key, wanted);
            _ratings[moved] = stars;
            Dirty = true;
        }
        var open = _open.Where(k => Into(k, wanted) != null).ToList();
        _open.ExceptWith(open);
        foreach (var key in open)
        {
            var moved = Into(key, wanted);
            _open.Add(moved);
            Dirty = true;
        }
        var orders = _order.Where(p => Into(p.Key, wanted) != null).ToList();
        foreach (var (key, _) in orders) _order.Remove(key);
        foreach (var (key, names) in orders)
        {
            var moved = Into(key, wanted);
            // The same list object moves to the new key, so the parent-listing rename below does
            // not depend on which key it is stored under.
            _order[moved] = names;
            Dirty = true;
        }

        // A rename within the same folder keeps its place in that folder's
        // chosen order: the old name in the parent's listing becomes the new one. Names are matched
        // in the listings as they were, so a swap does not rename one entry twice.
        var listed = _order.ToDictionary(p => p.Key, p => p.Value.ToList(), Keys);
        foreach (var (from, to) in wanted)
        {
            // A top-level entry has "" as its parent, so renames at the top level also update the
            // root's order.
            if (ParentOf(from) is var before
                && ParentOf(to) is var after
                && Keys.Equals(before, after)
                && _order.TryGetValue(before, out var names))
            {
                var oldName = NameOf(from);
                var newName = NameOf(to);
                for (var i = 0; i < names.Count; i++)
                    if (Keys.Equals(listed[before][i], oldName))
                    {
                        names[i] = newName;
                        Dirty = true;
                    }
            }
        }
    }

    /// <summary>
    /// Takes a deleted path's state, with everything inside it, out of the live
    /// state and into the forgotten record, for <c>Restored</c> to bring back.
    /// </summary>
    public void Removed(string path)
    {
        if (RelativeOf(path) is not { Length: > 0 } gone) return;
        Data taken = Data.Empty();
        bool InSubtree(string key) => Keys.Equals(key, gone)
            || key.StartsWith(gone + "/", StringComparison.OrdinalIgnoreCase);
        foreach (var key in _ratings.Keys.Where(InSubtree).ToList())
        {
            taken.Ratings[key] = _ratings[key];
            _ratings.Remove(key);
            Dirty = true;
        }
        foreach (var key in _open.Where(InSubtree).ToList())
        {
            taken.Open.Add(key);
            _open.Remove(key);
            Dirty = true;
        }
        foreach (var key in _order.Keys.Where(InSubtree).ToList())
        {
            taken.Order[key] = _order[key];
            _order.Remove(key);
            Dirty = true;
        }
        // A deletion that held no state leaves any earlier forgotten record for this path
        // untouched.
        if (taken.Ratings.Count + taken.Open.Count + taken.Order.Count == 0) return;
        // The path is taken out of the order list before being appended again. A repeat deletion
        // then counts as the newest rather than appearing twice.
        if (_forgotten.Remove(gone)) _forgottenOrder.Remove(gone);
        _forgotten[gone] = taken;
        _forgottenOrder.AddLast(gone);
        // Oldest entries are dropped first until at most ForgottenLimit remain. _forgottenOrder
        // holds exactly the keys of _forgotten, in the order they were recorded.
        while (_forgottenOrder.First is { } oldest && _forgotten.Count > ForgottenLimit)
        {
            _forgotten.Remove(oldest.Value);
            _forgottenOrder.RemoveFirst();
        }
    }

    /// <summary>
    /// Takes a restored path's remembered state back out of the forgotten
    /// record, it winning over anything the live state still holds at those keys.
    /// </summary>
    public void Restored(string path)
    {
        var key = RelativeOf(path);
        if (key == null || key.Length <= 0
            || !_forgotten.Remove(key, out var taken)) return;
        _forgottenOrder.Remove(key);
        // Remembered values overwrite live ones key by key. Open folders are added to the live
        // set, not swapped for it.
        foreach (var (k, stars) in taken.Ratings) _ratings[k] = stars;
        _open.UnionWith(taken.Open);
        foreach (var (k, names) in taken.Order) _order[k] = names;
        Dirty = true;
    }

    /// <summary>
    /// Discards every rating whose file, and every expansion or order whose
    /// folder, is not in the given listing. The root's order is always kept.
    /// </summary>
    public void Prune(
        IReadOnlySet<string> files,
        IReadOnlySet<string> folders)
    {
        foreach (var key in _ratings.Keys.Where(k => !files.Contains(k)).ToList())
        {
            _ratings.Remove(key);
            Dirty = true;
        }
        foreach (var key in _open.Where(k => !folders.Contains(k)).ToList())
        {
            _open.Remove(key);
            Dirty = true;
        }
        // The root's key is the empty string, and it is never in the folder listing, so it is
        // exempt here.
        foreach (var key in _order.Keys.Where(k => k.Length > 0 && !folders.Contains(k)).ToList())
        {
            _order.Remove(key);
            Dirty = true;
        }
    }

    private static string Into(string key, Dictionary<string, string> map)
    {
        // The longest ancestor that is being moved decides where this key goes.
        // Walking up is both the check for "inside the subtree" and the length
        // of the rewrite, in one pass.
        for (var at = key; at.Length > 0; at = ParentOf(at))
        {
            if (!map.TryGetValue(at, out var to)) continue;
            // The unmoved tail is kept as written. With key "A/B/c.txt" and "A/B" moved to "X",
            // the result is "X/c.txt".
            return to + key[at.Length..];
        }
        return null;
    }

    public static string ParentOf(string relative)
    {
        var slash = relative.LastIndexOf('/');
        return slash < 0 ? "" : relative[..slash];
    }

    public static string NameOf(string relative) =>
        relative[(relative.LastIndexOf('/') + 1)..];

    public void Load()
    {
        Take(Read(FilePath) ?? Data.Empty());
        // Freshly loaded state matches the file, so there is nothing to write yet.
        Dirty = false;
    }

    private void Take(Data data)
    {
        _ratings.Clear();
        foreach (var (k, v) in data.Ratings) _ratings[k] = v;
        _open.Clear();
        _open.UnionWith(data.Open);
        _order.Clear();
        // The lists are copied here and copied again for _base, so live and base never share a
        // list. Moved renames entries inside a live list, and Merge must still see that list
        // differ from the base.
        foreach (var (k, v) in data.Order) _order[k] = v.ToList();
        _base = data.Copy();
    }

    // --- the file ---------------------------------------------------------

    private static Data Read(string file)
    {
        Data data = Data.Empty();
        try
        {
            // A missing file is an empty library, not a read failure, so Save will still create
            // it.
            if (!File.Exists(file)) return data;
            if (JsonNode.Parse(File.ReadAllText(file, Encoding.UTF8))
                    is not JsonObject root) return data;

            if (root["ratings"] is JsonObject ratings)
                foreach (var (key, value) in ratings)
                    if (value is JsonValue v
                        && v.TryGetValue(out int stars)
                        && stars is >= 1 and <= 5)
                        if (Clean(key) is { } k) data.Ratings[k] = stars;

            if (root["open"] is JsonArray open)
                foreach (var value in open)
                    if (value is JsonValue v && v.TryGetValue(out string key))
                        if (Clean(key) is { } k) data.Open.Add(k);

            if (root["order"] is JsonObject order)
                foreach (var (key, value) in order)
                    if (value is JsonArray names
                        && (key.Length == 0 || Clean(key) != null))
                        data.Order[key] = names
                            .OfType<JsonValue>()
                            .Select(n => n.TryGetValue(out string s) ? s : null)
                            .OfType<string>()
                            .Where(n => n.Length > 0 && !n.Contains('/'))
                            .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Possibly transient - another machine may be writing it. Nothing
            // here is known to be damaged, so null tells Save not to overwrite
            // the user's ratings over a hiccup.
            return null;
        }
        catch (Exception e) when (
            e is JsonException or InvalidOperationException or FormatException) { }
        return data;
    }

    /// <summary>
    /// Applies this session's changes onto what is on disk, so a second machine
    /// changing the same library is kept rather than clobbered.
    /// </summary>
    /// <remarks>
    /// It is a three-way merge against the state as last read or written, which is
    /// the whole reason for keeping that state. This session's change to each key
    /// is found by comparing against the base, and only what actually changed is
    /// applied onto what is on disk - so a key this session never touched is the
    /// other machine's now, whatever it was when this session opened, and a key
    /// this session removed is removed on disk as well.
    /// </remarks>
    private Data Merge(Data disk)
    {
        // Each key is compared across base and live. For example, base {a:3}, live {a:3, b:2},
        // disk {a:5, c:1} gives {a:5, b:2, c:1}. Here a is left to the other machine because this
        // session never changed it.
        foreach (var key in _base.Ratings.Keys.Union(_ratings.Keys, Keys).ToList())
        {
            var before = _base.Ratings.TryGetValue(key, out var was);
            var after = _ratings.TryGetValue(key, out var now);
            // A key present on one side only has value 0 on that side, so the presence check is
            // needed as well as the value check.
            if (before != after || was != now)
            {
                if (after) disk.Ratings[key] = now;
                else disk.Ratings.Remove(key);
            }
        }
        // Only expansions added or removed this session reach the disk. A folder that is open only
        // on the disk is left alone.
        foreach (var key in _open.Except(_base.Open, Keys)) disk.Open.Add(key);
        foreach (var key in _base.Open.Except(_open, Keys)) disk.Open.Remove(key);
        foreach (var key in _base.Order.Keys.Union(_order.Keys, Keys).ToList())
        {
            var before = _base.Order.TryGetValue(key, out var was);
            var after = _order.TryGetValue(key, out var now);
            // When the key exists on only one side, the presence check already decides the result.
            // SequenceEqual runs only when both lists exist, so it never sees a missing list.
            if (before != after || (before
                && !was.SequenceEqual(now, Keys)))
            {
                if (after) disk.Order[key] = now.ToList();
                else disk.Order.Remove(key);
            }
        }
        return disk;
    }

    /// <summary>
    /// A stored key becomes state only if it cannot escape the root. The file
    /// lives where anyone can write it.
    /// </summary>
    private static string Clean(string key) =>
        string.IsNullOrWhiteSpace(key)
            || key.Contains('\\') || key.StartsWith('/') || key.Contains(':')
            || key.Split('/').Any(part => part is "" or "." or "..") ? null : key;

    /// <summary>
    /// Writes the state file the first time a library is viewed, so a fresh
    /// location is marked as a library. Does nothing when the file already
    /// exists or the root does not.
    /// </summary>
    public void EnsureMarker()
    {
        // Dirty is forced so that Save, which returns when nothing changed, writes the empty
        // state.
        if (!Directory.Exists(Root) || File.Exists(FilePath)) return;
        Dirty = true;
        Save();
    }

    public void Save()
    {
        // Merge read-back carries the other machine's entries forward; when this
        // machine made no change there is nothing to do and no disk read.
        if (!Dirty) return;
        // Re-read on every save to pick up what another machine wrote since the last load.
        Data disk = Read(FilePath);
        // A null read means the file exists but could not be read just now. Returning here leaves
        // Dirty set, so the next Save tries the merge again instead of overwriting what is on
        // disk.
        if (disk == null) return;
        // The merged result becomes both the live state and the new base only once it is written.
        // The next Save then compares only against what was last written, and changes already
        // applied are not applied twice; a failed write keeps the old base, so they stay pending.
        var merged = Merge(disk);

        var json = new JsonObject
        {
            ["ratings"] = new JsonObject(merged.Ratings
                .OrderBy(p => p.Key, Keys)
                .Select(p => KeyValuePair.Create(
                    p.Key, (JsonNode)p.Value))),
            ["open"] = new JsonArray(
                merged.Open.OrderBy(k => k, Keys)
                    .Select(k => (JsonNode)k)
                    .ToArray()),
            ["order"] = new JsonObject(
                merged.Order.Where(p => p.Value.Count > 0)
                    .OrderBy(p => p.Key, Keys)
                    .Select(p => KeyValuePair.Create(p.Key,
                        (JsonNode)new JsonArray(p.Value
                            .Select(n => (JsonNode)n)
                            .ToArray()))))
        };
        try
        {
            // A root deleted while viewing is not recreated by a save. Dirty stays set.
            if (!Directory.Exists(Root)) return;
            ShotFile.WriteAtomic(FilePath, Encoding.UTF8.GetBytes(json
                .ToJsonString(new JsonSerializerOptions { WriteIndented = true })),
                true);
            // Hidden on every write, not only on creation, so a file that was
            // un-hidden, restored from a backup or synced back visible is
            // corrected the next time the state is saved.
            File.SetAttributes(FilePath,
                File.GetAttributes(FilePath) | FileAttributes.Hidden);
            // Taken and cleared only after the write and the attribute change both succeed. A
            // failed write keeps the changes pending for the next Save.
            Take(merged);
            Dirty = false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private sealed record Data(
        Dictionary<string, int> Ratings,
        HashSet<string> Open,
        Dictionary<string, List<string>> Order)
    {
        public static Data Empty() => new(
            new Dictionary<string, int>(Keys),
            new HashSet<string>(Keys),
            new Dictionary<string, List<string>>(Keys));

        /// <summary>
        /// A deep copy, so later edits to the live collections never reach the base.
        /// </summary>
        public Data Copy() => new(
            new Dictionary<string, int>(Ratings, Keys),
            new HashSet<string>(Open, Keys),
            Order.ToDictionary(p => p.Key, p => p.Value.ToList(), Keys));
    }
}
