using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;

namespace EVRARO.Shot;

/// <summary>
/// A folder in a library. Relative paths join with '/' so the same sidecar reads
/// on every OS; the absolute path is only for I/O.
/// </summary>
public sealed class FolderNode(string name, string relative, string fullPath, FolderNode parent)
{
    /// <summary>Final path segment; the library root keeps its own name.</summary>
    public string Name { get; } = name;
    public string Relative { get; } = relative;
    public string FullPath { get; } = fullPath;
    /// <summary>Null on the root.</summary>
    public FolderNode Parent { get; } = parent;
    public List<FolderNode> Children { get; } = new();
    /// <summary>Files here, not under.</summary>
    public int Count { get; set; }
    /// <summary>This folder and everything below; filled by the scan.</summary>
    public int DeepCount { get; set; }
    /// <summary>
    /// Walks up to the root on each call: a folder five deep costs five steps.
    /// </summary>
    public int Depth => Parent is null ? 0 : Parent.Depth + 1;
    public bool IsRoot => Parent is null;
}

/// <summary>
/// The stop stops the walk, never silently truncates it: the caller sets Truncated
/// and the panel says so, because pretending the list is complete is the one thing
/// a manager must not do.
/// </summary>
public sealed class LibraryScan
{
    /// <summary>Entries to visit; past it the walk stops and the panel says the list is partial.</summary>
    public const int Limit = 200_000;
    public required string Root { get; init; }
    /// <summary>Every shown image - what the counts above are made of.</summary>
    public required List<FileInfo> Files { get; init; }
    public required FolderNode Tree { get; init; }
    /// <summary>False when a folder could not be read, the walk was cut or cancelled: the list is partial.</summary>
    public required bool Complete { get; init; }
    public bool Truncated { get; init; }

    Dictionary<string, FolderNode> _byRelative;

    /// <summary>The node for a library relative path; null when it has gone.</summary>
    public FolderNode Find(string relative)
    {
        if (_byRelative is null)
        {
            // Built on first use and never rebuilt: the tree is not changed after Read, so the
            // index stays valid. Keys ignore case, so "Trips" and "trips" name one folder and the
            // later one in the walk wins.
            _byRelative = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase);
            // Root is stored under "" because its Relative is empty.
            foreach (var node in All(Tree)) _byRelative[node.Relative] = node;
        }
        return _byRelative.GetValueOrDefault(relative);
    }

    /// <summary>Depth-first, the node before its subtree: the folder panel lists folders only.</summary>
    public static IEnumerable<FolderNode> All(FolderNode node)
    {
        yield return node;
        foreach (var child in node.Children)
            foreach (var below in All(child))
                yield return below;
    }

    /// <summary>
    /// Walks the library below `root`: folders go into the tree, and the images
    /// `listed` accepts go into Files and their folder's count.
    ///
    /// A tree that does not fit is cut: past `limit` entries the walk stops and
    /// Truncated says so.
    /// </summary>
    public static LibraryScan Read(string root, Func<string, bool> listed, int limit = Limit,
        CancellationToken token = default)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // A drive root such as "C:\" has no name of its own; the path itself stands in as the
        // root's name.
        var tree = new FolderNode(new DirectoryInfo(root).Name is { Length: > 0 } name ? name : root, "", root, null);
        var files = new List<FileInfo>();
        // A missing root still yields an empty tree, marked incomplete, rather than throwing.
        if (!Directory.Exists(root))
            return new LibraryScan { Root = root, Files = files, Tree = tree, Complete = false };

        // Undescended: the walk keeps its own stack, and the FileInfo the listing
        // hands back brings length and time with it.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            ReturnSpecialDirectories = false,
        };

        var complete = true;
        var truncated = false;
        var seen = 0;
        // Own stack, not recursion: a drive a hundred folders deep is not a malformed tree.
        var stack = new Stack<FolderNode>();
        stack.Push(tree);
        // A cancelled or truncated walk leaves folders on the stack unvisited; their counts stay
        // zero.
        while (stack.Count > 0 && !truncated && !token.IsCancellationRequested)
        {
            var node = stack.Pop();
            try
            {
                // A fresh listing per popped folder; with recursion off, subfolders come back only
                // through the stack.
                foreach (var item in new DirectoryInfo(node.FullPath).EnumerateFileSystemInfos("*", options))
                {
                    if (token.IsCancellationRequested) break;
                    // The dot test, not the attribute: these libraries are POSIX and a
                    // dot-file has no hidden flag for the predicate to ask about.
                    if (item.Name.StartsWith('.')) continue;
                    // The limit counts every non-dot entry seen, files and folders alike, before
                    // the folder test; the entry that crosses it is not added.
                    if (++seen > limit) { truncated = true; complete = false; break; }

                    if (item is DirectoryInfo dir)
                    {
                        // Links and junctions are skipped so a loop cannot turn the walk around.
                        if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        var child = new FolderNode(
                            dir.Name,
                            node.Relative.Length == 0 ? dir.Name : node.Relative + "/" + dir.Name,
                            dir.FullName, node);
                        node.Children.Add(child);
                        stack.Push(child);
                        continue;
                    }
                    if (item is FileInfo file && listed(file.FullName))
                    {
                        files.Add(file);
                        node.Count++;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                // Partial, and the caller says so: one unreadable folder does not lose
                // the rest, and the walk does not pretend the list is complete either.
                complete = false;
            }
        }

        // DeepCount is filled once, after the walk, so it is only right for a finished tree.
        Total(tree);
        return new LibraryScan
        {
            Root = root, Files = files, Tree = tree,
            Complete = complete && !token.IsCancellationRequested, Truncated = truncated,
        };
    }

    /// <summary>Fills <see cref="FolderNode.DeepCount"/> bottom-up and returns the node's total.</summary>
    public static int Total(FolderNode node)
    {
        var total = node.Count;
        foreach (var child in node.Children) total += Total(child);
        return node.DeepCount = total;
    }
}

/// <summary>
/// A row (of any kind): what it shows and how far in it stands. Folders and the
/// folder's own images share the tree, so a row is one or the other: a folder row
/// carries its Node, an image row carries its folder as Node and the image as File.
/// </summary>
public sealed record FolderRow(FolderNode Node, int Depth, bool Open, bool HasChildren, FileInfo File = null);

/// <summary>
/// Folders and images one level at a time - the folders, then the images sit
/// beside, names natural-ordered within each group (02 under 11). The panel
/// builds its widgets from this; keeping the shape here keeps it testable
/// without a window.
/// </summary>
public static class FolderRows
{
    /// <summary>
    /// The rows of the open tree, folders first: a folder's own images sit beside
    /// their sibling folders - the folders, then the images. Each group goes
    /// through the same order. `files` is the scan's images for a folder; the
    /// default is for callers that show folders alone.
    /// </summary>
    public static List<FolderRow> Flatten(FolderNode root, LibraryState state,
        Func<FolderNode, IReadOnlyList<FileInfo>> files = null, TreeViewOptions view = null,
        Comparison<FileInfo> fileOrder = null)
    {
        // No files function means every folder counts as having no images.
        files ??= _ => Array.Empty<FileInfo>();
        view ??= new TreeViewOptions();
        // The root row is always open; a folder's own images count as children.
        var rows = new List<FolderRow>
            { new(root, 0, true, root.Children.Count > 0 || files(root).Count > 0) };
        // Root's children are added even when the state says it is closed.
        Add(root, rows, state, files, view, fileOrder);
        return rows;
    }

    /// <summary>
    /// The chain of folders below root, each step the last child folder in the
    /// set order that has folders or images of its own. The chain ends where no
    /// child has anything below it.
    /// </summary>
    public static List<FolderNode> FoldChain(FolderNode root, LibraryState state,
        Func<FolderNode, IReadOnlyList<FileInfo>> files = null, TreeViewOptions view = null)
    {
        files ??= _ => Array.Empty<FileInfo>();
        view ??= new TreeViewOptions();
        var chain = new List<FolderNode>();
        var node = root;
        while (true)
        {
            // The node's child folders, in the set order.
            var ordered = Order(node.Children.Select(c => new Entry(c, null)), node, state, view, null);
            // The last qualifying child in the order, not the first; an empty folder is passed
            // over.
            var next = ordered.Select(e => e.Folder).LastOrDefault(c => c.Children.Count > 0 || files(c).Count > 0);
            if (next is null) return chain;
            chain.Add(next);
            node = next;
        }
    }

    // A folder's own open row's sub-rows: its child folders (they carry the
    // chevron, expanded or not) followed by its images, each group in the
    // tree's own order.
    static void Add(FolderNode node, List<FolderRow> rows, LibraryState state,
        Func<FolderNode, IReadOnlyList<FileInfo>> files, TreeViewOptions view,
        Comparison<FileInfo> fileOrder)
    {
        var folders = Order(node.Children.Select(c => new Entry(c, null)), node, state, view, null);
        var images = Order(files(node).Select(f => new Entry(null, f)), node, state, view, fileOrder);
        List<Entry> entries = [.. folders, .. images];
        foreach (var entry in entries)
        {
            if (entry.Folder is { } folder)
            {
                var children = folder.Children.Count > 0 || files(folder).Count > 0;
                // Non-short-circuit AND: both sides are cheap bools, and a folder with nothing
                // below is never shown open even if the state says it is.
                var open = state.IsOpen(folder.Relative) & children;
                rows.Add(new FolderRow(folder, folder.Depth, open, children));
                if (open) Add(folder, rows, state, files, view, fileOrder);
            }
            else
            {
                // An image row stands one level below its folder and carries the folder as Node;
                // it never opens and has no children.
                rows.Add(new FolderRow(node, node.Depth + 1, false, false, entry.File));
            }
        }
    }

    // One of a folder's open sub-rows, folder or image: whichever the panel
    // sorts and drags the same way.
    readonly record struct Entry(FolderNode Folder, FileInfo File)
    {
        public string Name => Folder?.Name ?? File.Name;
    }

    // Entries in the tree's order: hand order when the view keeps it, the
    // caller's file order when given, the view's sort otherwise.
    static List<Entry> Order(IEnumerable<Entry> entries, FolderNode node, LibraryState state,
        TreeViewOptions view, Comparison<FileInfo> fileOrder)
    {
        if (view.KeepsHandOrder)
        {
            var positions = OrderIndex(node, state);
            return entries
                .OrderBy(e => positions.TryGetValue(e.Name, out var at) ? at : int.MaxValue)
                .ThenBy(e => e.Name, NaturalComparer.Instance)
                .ToList();
        }
        // A viewer's order for images, as the caller gives it.
        if (fileOrder is not null)
        {
            var sorted = entries.ToList();
            // A given file order only ever sees File; folder entries reach this branch only when
            // fileOrder is null.
            sorted.Sort((x, y) => fileOrder(x.File, y.File));
            return sorted;
        }
        // A reversed hand order is a real sort: the hand order's comparison, flipped below. A folder
        // entry goes to it as a FileInfo of its path, which only carries the name.
        var hand = view.Sort == TreeSort.HandOrder ? HandOrder(node, state) : null;
        // The keys are read once per entry, not on every comparison.
        var keyed = entries.Select(e => (e, Time: ItemTime(e), Size: e.File?.Length ?? e.Folder.DeepCount,
            Kind: e.File?.Extension.ToLowerInvariant() ?? "")).ToList();
        keyed.Sort((a, b) =>
        {
            var sign = view.Sort switch
            {
                TreeSort.Date => a.Time.CompareTo(b.Time),
                TreeSort.Size => a.Size.CompareTo(b.Size),
                TreeSort.Kind => string.CompareOrdinal(a.Kind, b.Kind),
                TreeSort.HandOrder => hand!(a.e.File ?? new FileInfo(a.e.Folder.FullPath), b.e.File ?? new FileInfo(b.e.Folder.FullPath)),
                _ => NaturalComparer.Instance.Compare(a.e.Name, b.e.Name),
            };
            // Descending flips the chosen key only; ties fall back to the name in ascending order.
            if (view.Descending) sign = -sign;
            return sign != 0 ? sign : NaturalComparer.Instance.Compare(a.e.Name, b.e.Name);
        });
        return keyed.Select(k => k.e).ToList();
    }

    static DateTime ItemTime(Entry entry)
    {
        if (entry.File is { } file) return file.LastWriteTimeUtc;
        try { return Directory.GetLastWriteTimeUtc(entry.Folder.FullPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return DateTime.MinValue; }
    }

    static Dictionary<string, int> OrderIndex(FolderNode node, LibraryState state)
    {
        var positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var order = state.Order(node.Relative);
        // A name listed twice keeps its first position.
        for (var i = 0; i < order.Count; i++) positions.TryAdd(order[i], i);   // first wins
        return positions;
    }

    /// <summary>
    /// The order a folder's files are shown in: in hand order when the user
    /// has rearranged them, by name otherwise. Natural, not ordinal: 02 before
    /// 11.
    /// </summary>
    public static Comparison<FileInfo> HandOrder(FolderNode node, LibraryState state)
    {
        var positions = OrderIndex(node, state);
        int Rank(FileInfo f) => positions.TryGetValue(f.Name, out var at) ? at : int.MaxValue;
        return (a, b) =>
        {
            var byRank = Rank(a).CompareTo(Rank(b));
            return byRank != 0 ? byRank : NaturalComparer.Instance.Compare(a.Name, b.Name);
        };
    }

    public static List<FolderNode> Sorted(FolderNode node, LibraryState state)
    {
        var positions = OrderIndex(node, state);
        return node.Children
            .OrderBy(c => positions.TryGetValue(c.Name, out var at) ? at : int.MaxValue)
            .ThenBy(c => c.Name, NaturalComparer.Instance)
            .ToList();
    }

    public static List<FileInfo> SortedFiles(FolderNode node, LibraryState state, IEnumerable<FileInfo> files)
    {
        var positions = OrderIndex(node, state);
        return files
            .OrderBy(f => positions.TryGetValue(f.Name, out var at) ? at : int.MaxValue)
            .ThenBy(f => f.Name, NaturalComparer.Instance)
            .ToList();
    }

    /// <summary>
    /// A drag: the dragged names just land before or after the anchor, from
    /// wherever they came - within a folder, or from another folder in the
    /// library. `dropping onto` is not a case: that is a folder move.
    /// </summary>
    public static void Place(FolderNode parent, LibraryState state,
        IReadOnlyList<string> names, string anchor, bool after, IEnumerable<FileInfo> files = null)
    {
        var dragged = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        // Dropping a set onto one of its own members leaves the order untouched.
        if (dragged.Contains(anchor)) return;   // dropped on itself
        // The rebuilt list holds folders then files, each in hand order, minus the dragged names,
        // so SetOrder stores both groups in one list.
        var list = Sorted(parent, state).Select(c => c.Name)
            .Concat(SortedFiles(parent, state, files ?? Array.Empty<FileInfo>()).Select(f => f.Name))
            .Where(n => !dragged.Contains(n)).ToList();
        var at = list.FindIndex(n => string.Equals(n, anchor, StringComparison.OrdinalIgnoreCase));
        // After the anchor means one past its index; a missing anchor puts the names at the end.
        at = at < 0 ? list.Count : at + (after ? 1 : 0);   // gone meanwhile: append rather than fail
        // The names go in as given, in drag order and original case, not looked up again.
        list.InsertRange(at, names);
        state.SetOrder(parent.Relative, list);
    }
}
/// <summary>
/// Orders like a desktop: "page2" before "page10", numbers as numbers,
/// letters without regard to case. The comparison owns no state; ties fall
/// back to ordinal order, so "A" sorts before "a".
/// </summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string a, string b)
    {
        if (ReferenceEquals(a, b)) return 0;
        // Null sorts before any string.
        if (a is null) return -1;
        if (b is null) return 1;

        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            // Digit runs are only compared against digit runs; a digit against a letter falls to
            // the single-character compare below.
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                // Compare the runs of digits as numbers, not as text.
                var aStart = i;
                var bStart = j;
                while (aStart < a.Length && a[aStart] == '0') aStart++;
                while (bStart < b.Length && b[bStart] == '0') bStart++;
                var aEnd = aStart;
                var bEnd = bStart;
                while (aEnd < a.Length && char.IsAsciiDigit(a[aEnd])) aEnd++;
                while (bEnd < b.Length && char.IsAsciiDigit(b[bEnd])) bEnd++;
                // A longer run of significant digits is the larger number: "page10" has two digits
                // after zeros, "page2" one, so page2 comes first with no parse and no overflow on
                // long runs.
                var byLength = (aEnd - aStart).CompareTo(bEnd - bStart);
                if (byLength != 0) return byLength;
                // Only the digits after leading zeros are compared, so "007" and "7" tie here and
                // fall through to the rest of the name; the final ordinal tie-break still keeps
                // them apart.
                var byDigits = string.CompareOrdinal(a, aStart, b, bStart, aEnd - aStart);
                if (byDigits != 0) return byDigits;
                i = aEnd;
                j = bEnd;
                continue;
            }

            // Ordinal would file "Banana.png" before "apple.png": the library is
            // not case-sensitive, and neither is its order.
            var byChar = string.Compare(a, i, b, j, 1, StringComparison.CurrentCultureIgnoreCase);
            if (byChar != 0) return byChar;
            i++;
            j++;
        }
        // When one name runs out first the shorter remainder sorts first: "img" before "img1".
        var byRemaining = (a.Length - i).CompareTo(b.Length - j);
        // Equal under the natural rules (case, leading zeros) still needs a fixed order, so the
        // whole strings are compared ordinally; "A" (65) sorts before "a" (97).
        return byRemaining != 0 ? byRemaining : string.Compare(a, b, StringComparison.Ordinal);
    }
}
