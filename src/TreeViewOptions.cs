using System.Text.Json.Serialization;

namespace EVRARO.Shot;

/// <summary>
///     How the tree view sorts its nodes.
/// </summary>
public sealed record TreeViewOptions
{
    /// <summary>The key the nodes are sorted by.</summary>
    public TreeSort Sort
    {
        // With no initializer, this starts at the enum's default member.
        get;
        init;
    }

    /// <summary>Reverses the sort.</summary>
    public bool Descending
    {
        // This defaults to false. KeepsHandOrder is true only for HandOrder when not reversed, so
        // a reversed hand order is treated as a real sort.
        get;
        init;
    }

    /// <summary>Whether the nodes keep their own order – the hand order, not reversed.</summary>
    [JsonIgnore]
    public bool KeepsHandOrder => Sort is TreeSort.HandOrder && !Descending;
}
