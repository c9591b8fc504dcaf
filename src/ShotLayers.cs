using System.Text.Json;

namespace EVRARO.Shot;

/// <summary>
/// Layers are a presentation concept: the scene stays flat. A layer is a set of top-level elements tagged with
/// the same <see cref="TagKey"/> member of <see cref="ShotElement.Extra"/>; an untagged top-level stands in a
/// layer of its own, keyed by its id. Child elements belong to their container's layer.
/// </summary>
public static class ShotLayers {
  /// <summary>The <see cref="ShotElement.Extra"/> member a layer is tagged with.</summary>
  public const string TagKey = "layer";

  /// <summary>The layer tag <paramref name="e"/> carries, or null when it carries none.</summary>
  public static string Tag(ShotElement e) =>
    e.Extra is { } extra && extra.TryGetValue(TagKey, out var v) && v.ValueKind == JsonValueKind.String
      ? v.GetString() is { Length: > 0 } t ? t : null
      : null;

  /// <summary>
  /// <paramref name="e"/> tagged into the layer keyed <paramref name="tag"/> - untagged when that is its own
  /// id (the same layer) or null, and the same element when that changes nothing.
  /// </summary>
  public static ShotElement WithTag(ShotElement e, string tag) {
    // A tag equal to the element's own id names the layer it already stands in alone, so it is
    // stored as no tag at all.
    if (tag == e.Id) tag = null;
    if (tag == Tag(e)) return e;
    // The element's dictionary is copied, never written to, so the original element keeps its
    // tags.
    var extra = e.Extra is null ? new Dictionary<string, JsonElement>() : new(e.Extra);
    if (tag is null) extra.Remove(TagKey);
    else extra[TagKey] = JsonSerializer.SerializeToElement(tag);
    // An emptied Extra goes back to null, so removing the only tag leaves no empty dictionary
    // behind.
    return e with { Extra = extra.Count == 0 ? null : extra };
  }

  /// <summary>The key an element is registered under: its own unless it carries a tag.</summary>
  private static string Own(ShotElement e) => Tag(e) ?? e.Id;

  /// <summary>
  /// Element id to its layer's key: top-levels first, so a child resolves to the parent it names - or its
  /// own key when that parent does not exist, which releases it into its own layer.
  /// </summary>
  public static Dictionary<string, string> Keys(ShotScene scene) {
    // Top-levels must all be keyed before any child, since a child may come before its container
    // in the array.
    var keys = new Dictionary<string, string>(scene.Elements.Length);
    foreach (var e in scene.Elements)
      if (e.ContainerId is null) keys[e.Id] = Own(e);
    foreach (var e in scene.Elements)
      if (e.ContainerId is { } parent) keys[e.Id] = keys.TryGetValue(parent, out var key) ? key : Own(e);
    return keys;
  }

  /// <summary>The key of <paramref name="e"/>'s layer, which is its container's first so toggling one member covers the lot.</summary>
  public static string KeyOf(ShotScene scene, ShotElement e) =>
    e.ContainerId is { } parent && scene.Find(parent) is { } p ? Own(p) : Own(e);

  /// <summary>The layers in drawing order (last on top), each with its top-levels - the first, whose style and geometry stand for it - in theirs.</summary>
  public static List<(string Key, List<ShotElement> Members)> List(ShotScene scene) {
    // Keys first appear in index order, so each list keeps drawing order among its members.
    var members = new Dictionary<string, List<ShotElement>>();
    var top = new Dictionary<string, int>();
    for (var i = 0; i < scene.Elements.Length; i++) {
      var e = scene.Elements[i];
      if (e.ContainerId is not null) continue;
      var key = Own(e);
      if (!members.TryGetValue(key, out var list)) members[key] = list = [];
      list.Add(e);
      // Overwritten on each member, so this ends as the index of the layer's top-most member;
      // sorting on it puts the layer drawn last first.
      top[key] = i;
    }
    return members.OrderByDescending(p => top[p.Key]).Select(p => (p.Key, p.Value)).ToList();
  }

  /// <summary>Everything on a listed layer, top-levels and their children - selection works on elements.</summary>
  public static HashSet<string> Members(ShotScene scene, IEnumerable<string> keys) {
    var wanted = keys.ToHashSet();
    var ids = new HashSet<string>();
    foreach (var id in Keys(scene).Where(p => wanted.Contains(p.Value)).Select(p => p.Key)) ids.Add(id);
    return ids;
  }

  /// <summary>What one click plus expand picks: every element on the clicked one's layer.</summary>
  public static HashSet<string> Expand(ShotScene scene, IEnumerable<string> ids) {
    var keys = Keys(scene);
    // Unknown ids are skipped instead of throwing.
    var wanted = ids.Where(keys.ContainsKey).Select(id => keys[id]).ToHashSet();
    var outSet = new HashSet<string>();
    foreach (var id in keys.Where(p => wanted.Contains(p.Value)).Select(p => p.Key)) outSet.Add(id);
    return outSet;
  }

  /// <summary>
  /// Where a layer action lands: tags the chosen top-levels into <paramref name="key"/> when given, then moves
  /// them above the top-most element of that layer - or of <paramref name="above"/>'s when no key is given.
  /// </summary>
  public static ShotScene Place(ShotScene scene, IReadOnlyCollection<string> ids, string key, string above) {
    var chosen = ids.ToHashSet();
    // With nothing chosen the scene comes back as given, before any retagging.
    if (chosen.Count == 0) return scene;
    if (key is not null)
      scene = ShotEdits.Replace(scene, from e in scene.Elements
                                       where chosen.Contains(e.Id) && e.ContainerId is null
                                       select WithTag(e, key));
    // A given key wins over the anchor layer; with neither, the retagged scene is returned
    // unmoved.
    var target = key ?? above;
    if (target is null) return scene;
    var keys = Keys(scene);
    // A moved top takes its own children along, so those are not what it is placed above.
    var moved = scene.Elements.Where(e => chosen.Contains(e.Id) || e.ContainerId is { } p && chosen.Contains(p))
      .Select(e => e.Id).ToHashSet();
    // The last index on the target layer that is not itself being moved; -1 when none is left.
    var top = -1;
    var elements = scene.Elements;
    for (int i = 0; i < elements.Length; i++)
      if (!moved.Contains(elements[i].Id) && keys[elements[i].Id] == target) top = i;
    // Returning here keeps any retagging already done without reordering.
    if (top < 0) return scene;            // the layer emptied itself out when its members moved into it
    // A null anchor means nothing unmoved lies above the layer, so MoveBefore gets no element to
    // insert before.
    string anchor = null;
    for (int i = top + 1; i < elements.Length; i++)
      if (!moved.Contains(elements[i].Id)) { anchor = elements[i].Id; break; }
    return ShotEdits.MoveBefore(scene, chosen, anchor);
  }

  /// <summary>
  /// Merges whole layers into <paramref name="into"/>. When nothing visible and no step sits between them,
  /// their top-levels are placed onto <paramref name="into"/>'s layer; otherwise they are only retagged where
  /// they stand.
  /// </summary>
  public static ShotScene Merge(ShotScene scene, IEnumerable<string> from, string into) {
    // Merging a layer into itself is dropped, so a list naming only the target changes nothing.
    var sources = from.Where(k => k != into).ToHashSet();
    if (sources.Count == 0) return scene;
    var keys = Keys(scene);
    // Only top-levels are gathered: children follow their container's layer and carry no tag of
    // their own.
    var members = scene.Elements.Where(e => e.ContainerId is null && sources.Contains(keys[e.Id])).Select(e => e.Id).ToList();
    if (members.Count == 0) return scene;
    var merged = sources.Append(into).ToHashSet();
    // An unblocked run can be moved together, so the members are placed onto the target layer.
    if (!Blocked(scene, keys, merged, out _)) return Place(scene, members, into, null);
    var chosen = members.ToHashSet();
    // When blocked, moving would change what draws over what, so draw order is kept and only the
    // tags change.
    return ShotEdits.Replace(scene, from e in scene.Elements
                                    where chosen.Contains(e.Id)
                                    select WithTag(e, @into));
  }

  /// <summary>
  /// Tags <paramref name="from"/>'s top-levels into <paramref name="into"/> and, unless something blocks it,
  /// moves the whole merged block together just below the first element past its top-most member. Returns the
  /// scene unchanged when none of the layers is present.
  /// </summary>
  public static ShotScene MergeUp(ShotScene scene, IEnumerable<string> from, string into) {
    var keys = Keys(scene);
    // Unlike Merge, the target is not dropped from the sources, and its own members are excluded
    // from retagging below.
    var merged = from.Append(into).ToHashSet();
    var blocked = Blocked(scene, keys, merged, out var high);
    // high is -1 only when no element of any of the layers exists.
    if (high < 0) return scene;           // none of them is on the canvas
    var tagged = ShotEdits.Replace(scene, from e in scene.Elements
                                          where e.ContainerId is null && keys[e.Id] != @into && merged.Contains(keys[e.Id])
                                          select WithTag(e, @into));
    if (blocked) return tagged;
    // Ids are read from the scene before retagging; retagging is assumed to leave ids unchanged,
    // so they still match the tagged scene.
    var moved = scene.Elements.Where(e => e.ContainerId is null && merged.Contains(keys[e.Id])).Select(e => e.Id).ToList();
    // The anchor is the first element past the top-most member that is on none of the merged
    // layers, so the block lands just below it.
    var anchor = scene.Elements.Skip(high + 1).FirstOrDefault(e => !merged.Contains(keys[e.Id]))?.Id;
    return ShotEdits.MoveBefore(tagged, moved, anchor);
  }

  /// <summary>
  /// Whether something between the first and the last element of the <paramref name="merged"/> layers belongs
  /// to none of them and is either visible or a step. <paramref name="high"/> is the index of the last, or -1.
  /// </summary>
  private static bool Blocked(ShotScene scene, Dictionary<string, string> keys, HashSet<string> merged, out int high) {
    var elements = scene.Elements;
    var low = -1;
    high = -1;
    // low and high bound the span from the first to the last element of the merged layers,
    // children included.
    for (int i = 0; i < elements.Length; i++)
      if (merged.Contains(keys[elements[i].Id])) { if (low < 0) low = i; high = i; }
    // With no member low and high are both -1 and this loop does not run.
    for (int i = low + 1; i < high; i++)
      if (!merged.Contains(keys[elements[i].Id]) && (!elements[i].Hidden || elements[i].Kind == ShotKind.Step)) return true;
    return false;
  }
}
