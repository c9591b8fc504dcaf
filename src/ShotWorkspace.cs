using System.IO;

namespace EVRARO.Shot;

/// <summary>
/// The workspace: the folder in the user's profile where boards are made when none is open, and
/// the board sessions open in the program, one per file.
/// </summary>
public static class ShotWorkspace
{
    private static readonly List<ShotSession> Open = [];

    /// <summary>Made on first use, so a board can always be written there.</summary>
    public static string Folder => Directory.CreateDirectory(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Shot")).FullName;

    /// <summary>The open session of this file; paths compare in full and ignoring case.</summary>
    public static ShotSession? Find(string path) =>
        Open.FirstOrDefault(s => s.Path is { } p && Same(p, path));

    public static void Keep(ShotSession session)
    {
        if (!Open.Contains(session)) Open.Add(session);
    }

    /// <summary>The file of an open session now lies at <paramref name="to"/>.</summary>
    public static void Moved(string from, string to)
    {
        foreach (var session in Open.Where(s => s.Path is { } p && Same(p, from))) session.Path = to;
    }

    private static bool Same(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
