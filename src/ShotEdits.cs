using System.Collections.Immutable;

namespace EVRARO.Shot;

/// <summary>
/// Pure functions from scene to scene — every change to a board goes through
/// here.  Nothing touches a UI or a window.
/// </summary>
public static class ShotEdits
{
    /// <summary>Take the mask off <paramref name="ids"/>.</summary>
    public static ShotScene ClearMask(ShotScene scene, IEnumerable<string> ids)
    {
        var chosen = ids.ToHashSet();
        return Replace(scene, scene.Elements
            .Where(e => chosen.Contains(e.Id) && e.Mask != null)
            .Select(e => (e with { Mask = null }).Touched()));
    }

    /// <summary>
    /// Keep a plain frame's picture and mask as an image shape of its own at
    /// the bottom, and clear the frame's own base to a blank picture.
    /// Returns the scene unchanged when there is nothing to make a layer of.
    /// </summary>
    public static (ShotScene scene, string? id) BaseToLayer(ShotScene scene, byte[] basePng, byte[] blankPng)
    {
        // A board has no base picture, and a base already cleared has nothing left to lift, so
        // both return no id.
        if (scene.IsBoard || scene.BaseCleared) return (scene, null);
        var width = scene.BaseWidth;
        var height = scene.BaseHeight;
        var kept = scene.BaseOverride ?? ShotImageFile.Create(basePng,
            "image/png", width, height);
        (scene, var id) = AddImage(scene, kept,
            new Box(0, 0, width, height));
        var shape = scene.Find(id)!;
        // The base mask is in base pixels; the new shape's mask is stored as fractions of its box.
        // A point at (400, 150) on an 800 by 600 base becomes (0.5, 0.25).
        var mask = scene.BaseMask?.Select(ring => ring.Select(p =>
            new Vec2(p.X / width, p.Y / height)).ToArray()).ToArray();
        // The source file id is carried over only with an adjustment stack, since it names the
        // file the adjusted picture was baked from.
        scene = Replace(scene, [shape with { Mask = mask,
            Adjust = scene.BaseAdjust,
            SourceFileId = scene.BaseAdjust == null ? null
                : scene.BaseSourceFileId }]);
        // AddImage put the new shape on top, so the first other element is the bottom one; with no
        // other element, MoveBefore gets null and the shape stays where it is.
        var lower = scene.Elements.FirstOrDefault(e => e.Id != id);
        scene = MoveBefore(scene, [id], lower?.Id);
        // The frame keeps a blank picture of the same size rather than none, so its width and
        // height still hold.
        var blank = ShotImageFile.Create(blankPng, "image/png", width, height);
        return (scene with
        {
            BaseMask = null,
            BaseAdjust = null,
            BaseSourceFileId = null,
            BaseOverride = blank,
            BaseCleared = true,
        }, id);
    }

    /// <summary>
    /// Add these on top, each under an id of its own.  Ids are unique across
    /// a scene, so an id taken already is given a new one.
    /// </summary>
    public static (ShotScene scene, IReadOnlyList<string> ids)
        Add(ShotScene scene, IEnumerable<ShotElement> elements)
    {
        var taken = scene.Elements.Select(e => e.Id).ToHashSet();
        var added = new List<ShotElement>();
        var ids = new List<string>();
        foreach (var element in elements)
        {
            var next = element;
            // An empty id counts as taken, so it always gets a fresh one.
            if (string.IsNullOrEmpty(next.Id) || taken.Contains(next.Id))
            {
                (var id, scene) = scene.TakeId();
                next = next with { Id = id! };
            }
            // Ids given out inside this loop are added too, so two incoming elements sharing an id
            // do not both keep it.
            taken.Add(next.Id);
            added.Add(next);
            ids.Add(next.Id);
        }
        return (scene with { Elements = scene.Elements.AddRange(added) }, ids);
    }

    /// <summary>
    /// Put these shapes' own copies back over the scene's.  The shapes are
    /// copies of elements, and ids are how the copy finds its own in the
    /// scene.  One that differs only in its version is left as it is.
    /// </summary>
    public static ShotScene Replace(ShotScene scene, IEnumerable<ShotElement> changed)
    {
        // ToDictionary throws on a duplicate id, so each changed element must appear once.
        var byId = changed.ToDictionary(e => e.Id);
        if (byId.Count == 0) return scene;
        var builder = scene.Elements.ToBuilder();
        var any = false;
        for (var i = 0; i < builder.Count; i++)
            if (byId.TryGetValue(builder[i].Id, out var next) && !next.SameExceptVersion(builder[i]))
            {
                builder[i] = next;
                any = true;
            }
        // When nothing really changed, the same scene instance comes back, so callers can compare
        // by reference.
        return any ? scene with { Elements = builder.ToImmutable() } : scene;
    }

    /// <summary>
    /// Give a step its own starting number, or take it back off.  An element
    /// that is not a step (or is not in the scene at all) is left as it is.
    /// </summary>
    public static ShotScene SetStepStart(ShotScene scene, string id, int? start)
    {
        var found = scene.Find(id);
        if (found == null || found.Kind != ShotKind.Step) return scene;
        if (found.StepStart == start) return scene;
        return Replace(scene, [(found with { StepStart = start }).Touched()]);
    }

    public static ShotScene Remove(ShotScene scene, IEnumerable<string> ids)
    {
        var gone = ids.ToHashSet();
        // Only one level is removed with a container: the filter checks the direct ContainerId
        // alone.
        if (gone.Count == 0) return scene;
        // A container's insides go with it, whether or not they were picked.
        return scene with
        {
            Elements = [.. scene.Elements
                .Where(e => !gone.Contains(e.Id) && (e.ContainerId is not { } parent || !gone.Contains(parent)))]
        };
    }

    public static ShotScene Reorder(ShotScene scene, IEnumerable<string> ids, ShotOrder order)
    {
        var chosen = ids.ToHashSet();
        var list = scene.Elements.ToList();
        // Nothing picked is in the scene, so the same scene comes back instead of a rebuilt one.
        if (!list.Any(e => chosen.Contains(e.Id))) return scene;
        switch (order)
        {
            case ShotOrder.ToBack:
                List<ShotElement> back = [.. list.Where(e => chosen.Contains(e.Id))];
                back.AddRange(list.Where(e => !chosen.Contains(e.Id)));
                list = back;
                break;
            case ShotOrder.ToFront:
                List<ShotElement> front = [.. list.Where(e => !chosen.Contains(e.Id))];
                front.AddRange(list.Where(e => chosen.Contains(e.Id)));
                list = front;
                break;
            case ShotOrder.Forward:
                // Walks from the top down so a run of picked elements moves up together by one
                // place; going upward would carry one element all the way to the top.
                for (var i = list.Count - 2; i >= 0; i--)
                    if (chosen.Contains(list[i].Id) && !chosen.Contains(list[i + 1].Id))
                        (list[i], list[i + 1]) = (list[i + 1], list[i]);
                break;
            case ShotOrder.Backward:
                // Walks from the bottom up for the same reason, moving each picked run down by one
                // place.
                for (var i = 1; i < list.Count; i++)
                    if (chosen.Contains(list[i].Id) && !chosen.Contains(list[i - 1].Id))
                        (list[i], list[i - 1]) = (list[i - 1], list[i]);
                break;
        }

        return scene with { Elements = [.. list] };
    }

    /// <summary>
    /// Put these elements together just under <paramref name="before"/>.  Null
    /// puts them on top.  Each one keeps the order it already had, so a group
    /// moves as a group.  When there is no element <paramref name="before"/>,
    /// nothing moves.
    /// </summary>
    public static ShotScene MoveBefore(ShotScene scene, IEnumerable<string> ids, string? before)
    {
        var chosen = ids.ToHashSet();
        // A container's insides are carried with it.
        var moving = scene.Elements
            .Where(e => chosen.Contains(e.Id) || e.ContainerId is { } parent && chosen.Contains(parent))
            .ToList();
        if (moving.Count == 0) return scene;
        // An element cannot be moved under itself or under one of its own insides.
        if (before != null && moving.Any(e => e.Id == before)) return scene;
        // Contains here compares records by value; ids are unique, so this removes exactly the
        // moving ones.
        var list = scene.Elements.Where(e => !moving.Contains(e)).ToList();
        // Finding the index after removing the moving elements keeps the insert point right when
        // they sat below the target.
        var at = before == null ? list.Count : list.FindIndex(e => e.Id == before);
        if (at < 0) return scene;
        list.InsertRange(at, moving);
        // SequenceEqual keeps the same scene instance when the order did not change.
        return Enumerable.SequenceEqual(list, scene.Elements)
            ? scene : scene with { Elements = [.. list] };
    }

    /// <summary>
    /// Hide the picked ones while any of them is showing, and show them all
    /// again once every one is hidden.  A picked container takes its insides
    /// along.
    /// </summary>
    public static ShotScene ToggleHidden(ShotScene scene, IEnumerable<string> ids)
    {
        var chosen = ids.ToHashSet();
        var affected = scene.Elements.Where(e =>
            chosen.Contains(e.Id) || e.ContainerId is { } parent && chosen.Contains(parent)).ToList();
        if (affected.Count == 0) return scene;
        // One hidden among shown ones makes the whole lot hide; only when every one is hidden does
        // it show them all.
        var hide = affected.Any(e => !e.Hidden);
        return Replace(scene,
            affected.Select(e => (e with { Hidden = hide }).Touched()));
    }

    /// <summary>
    /// Put these together under a new group id.  Needs at least two that are
    /// in the scene.
    /// </summary>
    public static ShotScene Group(ShotScene scene, IEnumerable<string> ids)
    {
        var chosen = ids.ToHashSet();
        var existing = scene.Elements.Select(e => e.Id).ToHashSet();
        // Ids not in the scene do not count toward the two a group needs.
        chosen.IntersectWith(existing);
        if (chosen.Count < 2) return scene;
        (var id, scene) = scene.TakeId();
        // The new group id takes the taken id's text after its first character, with "g" put in
        // front; TakeId's ids are assumed to be at least one character long.
        var group = "g" + id![1..];
        return Replace(scene,
            scene.Elements.Where(e => chosen.Contains(e.Id))
                .Select(e => (e with { GroupIds = e.GroupIds.Add(group) }).Touched()));
    }

    /// <summary>Open the outermost group the picked shapes are in.</summary>
    public static ShotScene Ungroup(ShotScene scene, IEnumerable<string> ids)
    {
        var chosen = ids.ToHashSet();
        var outer = scene.Elements.Where(e => chosen.Contains(e.Id) && e.GroupIds.Length > 0)
            .Select(e => e.GroupIds[^1]).ToHashSet();
        if (outer.Count == 0) return scene;
        // Every member of that outer group is opened, picked or not, so the group comes apart as a
        // whole.
        return Replace(scene, scene.Elements.Where(e => e.GroupIds.Length > 0 && outer.Contains(e.GroupIds[^1]))
            .Select(e =>
            {
                // A with-expression copy sets GroupIds on the new copy without changing the
                // original.
                var next = e with { GroupIds = e.GroupIds.RemoveAt(e.GroupIds.Length - 1) };
                return next.Touched();
            }));
    }

    /// <summary>
    /// Copies of the picked ones, moved across by <paramref name="offset"/>,
    /// that sit just above the topmost of them.  A picked container brings its
    /// insides.  A layer copied whole gets a layer of its own; a copy of only
    /// part of a layer stays in the original's.
    /// </summary>
    public static (ShotScene scene, IReadOnlyList<string> ids)
        Duplicate(ShotScene scene, IEnumerable<string> ids, Vec2 offset)
    {
        var chosen = ids.ToHashSet();
        foreach (var e in scene.Elements)
            if (e.ContainerId is { } parent && chosen.Contains(parent)) chosen.Add(e.Id);
        var picked = scene.Elements.Where(e => chosen.Contains(e.Id)).ToList();
        // Paste puts the copies on top; they belong just above the originals.
        var above = AboveLayers(scene, chosen);
        var (next, copies) = Paste(scene, picked, offset);
        next = above == null ? next : MoveBefore(next, copies, above);
        // Layers whose members are all copied keep the new tag Paste gave them.
        var layerKeys = ShotLayers.Keys(scene);
        var carriedGroups = layerKeys.GroupBy(p => p.Value)
            .Where(g => g.All(p => chosen.Contains(p.Key)))
            .Select(g => g.Key).ToHashSet();
        var fixup = new List<ShotElement>();
        // The index pairing of picked and copies only holds when Paste kept every source, which it
        // may not for images without room; otherwise no tag is fixed.
        for (var i = 0; i < picked.Count && copies.Count == picked.Count; i++)
        {
            // Insides carry no layer tag of their own; Paste gave them null.
            if (picked[i].ContainerId != null) continue;
            var tag = layerKeys[picked[i].Id];
            // A layer copied whole keeps the fresh tag; a part copy is put back under the original
            // layer's tag.
            if (carriedGroups.Contains(tag)) continue;
            if (next.Find(copies[i]) is { } copy) fixup.Add(ShotLayers.WithTag(copy, tag));
        }
        return (Replace(next, fixup), copies);
    }

    /// <summary>The id that sits just above the topmost of these layers —
    /// what a copy of them must land under.  Null when nothing is above
    /// them.</summary>
    public static string? AboveLayers(ShotScene scene, IReadOnlySet<string> layers)
    {
        var lastIndex = scene.Elements.Select(e => e.Id).ToList().FindLastIndex(layers.Contains);
        // Null when none is found or the topmost one is already last, so MoveBefore puts the
        // copies on top.
        return lastIndex < 0 || lastIndex + 1 >= scene.Elements.Length
            ? null : scene.Elements[lastIndex + 1].Id;
    }

    /// <summary>
    /// Put copies of these elements down on top, each under an id of its own,
    /// moved across by <paramref name="offset"/> — the body of a paste, for
    /// texts and images alike.  Groups get new group ids of their own.  An
    /// image travels with its file: files the scene already has stay, and
    /// ones it lacks come from <paramref name="files"/>, with the board's room
    /// made around them.
    /// </summary>
    public static (ShotScene scene, IReadOnlyList<string> ids) Paste(ShotScene scene,
        IReadOnlyList<ShotElement> sources, Vec2 offset,
        IReadOnlyDictionary<string, ShotImageFile>? files = null)
    {
        // A file the scene lacks is brought in from files, after making room
        // for it.  An image without a file, or whose file is missing, broken
        // or has no room, does not go in.
        if (sources.Any(e => e.IsImage))
        {
            var kept = new List<ShotElement>();
            foreach (var e in sources)
            {
                if (!e.IsImage) { kept.Add(e); continue; }
                if (e.FileId is not { } id) continue;
                if (!scene.Files.ContainsKey(id))
                {
                    var file = files?.GetValueOrDefault(id);
                    if (file == null || ShotFiles.Problem(file) != null) continue;
                    // Files the pasted sources point at are kept while room is made, even those
                    // not yet on the board.
                    scene = MakeRoom(scene, file, sources.Where(s => s.FileId != null).Select(s => s.FileId!));
                    // MakeRoom may still fall short; the image is then skipped and no exception is
                    // thrown.
                    if (!CanAdd(scene, file)) continue;
                    scene = scene with { Files = scene.Files.SetItem(id, file) };
                }
                kept.Add(e);
            }
            sources = kept;
        }
        var idMap = new Dictionary<string, string>();
        var groupMap = new Dictionary<string, string>();
        foreach (var e in sources)
        {
            (var newId, scene) = scene.TakeId();
            // Ids are given before any copy is built, so a container copied after its insides
            // still maps.
            idMap[e.Id] = newId!;
            foreach (var g in e.GroupIds)
                if (!groupMap.ContainsKey(g))
                {
                    (var newGid, scene) = scene.TakeId();
                    // Every group shared among the sources maps to one new group, so copies stay
                    // grouped with each other and not with the originals.
                    groupMap[g] = "g" + newGid![1..];
                }
        }
        // One layer per source layer, not one per element: each source layer
        // (keyed by its tag, or the element's own id when it has none) maps to
        // the id of its first copy, which all its copies share as their tag.
        var layerMap = new Dictionary<string, string>();
        foreach (var e in sources)
            if (e.ContainerId == null && !layerMap.ContainsKey(ShotLayers.Tag(e) ?? e.Id))
                layerMap[ShotLayers.Tag(e) ?? e.Id] = idMap[e.Id];
        var added = sources.Select(e =>
        {
            var next = e with { Id = idMap[e.Id], X = e.X + offset.X, Y = e.Y + offset.Y };
            next = next with { GroupIds = [.. e.GroupIds.Select(g => groupMap[g])] };
            // A copy whose container was not copied loses its container instead of pointing into
            // the original.
            next = next with { ContainerId = e.ContainerId != null && idMap.TryGetValue(e.ContainerId, out var newContainer) ? newContainer : null };
            // A seed of its own, and a fresh version.
            next = next with { Seed = e.Seed + 7919, Version = 1 };
            return ShotLayers.WithTag(next,
                e.ContainerId == null ? layerMap[ShotLayers.Tag(e) ?? e.Id] : null);
        }).ToList();
        return (scene with { Elements = scene.Elements.AddRange(added) },
            added.Select(c => c.Id).ToList());
    }

    /// <summary>Would this picture fit within the room a board has?  A picture
    /// the scene already has takes nothing new, and always fits.</summary>
    public static bool CanAdd(ShotScene scene, ShotImageFile file) =>
        scene.Files.ContainsKey(file.Id)
        || ShotFiles.TotalBytes(scene.Files.Values) + file.Bytes.Length
            <= ShotFiles.MaxTotalBytes;

    /// <summary>
    /// Room for <paramref name="file"/>: when putting it in would take the
    /// board past its room, the files nothing on the board points at any
    /// longer are let go.  <paramref name="keep"/> is files to keep beyond
    /// what the scene references (the ones a paste is about to add).  When it
    /// still does not fit, the caller's own check refuses it.
    /// </summary>
    static ShotScene MakeRoom(ShotScene scene, ShotImageFile file,
        IEnumerable<string>? keep = null)
    {
        // Nothing is let go while the file already fits.
        if (CanAdd(scene, file)) return scene;
        return scene.WithoutUnusedFiles(keep);
    }

    /// <summary>
    /// A picture changed outside the program and read back in.  It has to be
    /// for an image shape, and the same size — an image shape is put where it
    /// was, and a different size would stretch it.
    /// </summary>
    public static ShotScene ReplaceImagePixels(ShotScene scene, string id, ShotImageFile file)
    {
        if (ShotFiles.Problem(file) is { } broken) throw new ArgumentException(broken);
        // An image shape whose file is missing from the scene is refused too.
        if (scene.Find(id) is not { IsImage: true } found || scene.FileOf(found) is not { } before)
            throw new ArgumentException("이미지 도형이 아니다");
        if (before.Width != file.Width || before.Height != file.Height)
            throw new ArgumentException("그림 크기가 다르다");
        // A file with the same id already in the scene is left as it is, not overwritten.
        if (!scene.Files.ContainsKey(file.Id))
            scene = scene with { Files = scene.Files.SetItem(file.Id, file) };
        return Replace(scene, [(found with { FileId = file.Id }).Touched()]);
    }

    /// <summary>
    /// Set a picture's own adjustments.  An adjusted copy is a different
    /// file, kept under its own id, and the shape remembers the file the copy
    /// was made from.  An empty stack puts that file back.  The baked file is
    /// required whenever there is a stack: nothing here bakes pixels.
    /// </summary>
    public static ShotScene SetImageAdjust(ShotScene scene, string id,
        ShotAdjustLayer[]? stack, ShotImageFile? baked)
    {
        if (scene.Find(id) is not { IsImage: true } found || found.FileId == null)
            throw new ArgumentException("이미지 도형이 아니다");
        // The file it was made from while the scene still keeps it, otherwise
        // the one it shows.
        var source = found.SourceFileId is { } previous && scene.Files.ContainsKey(previous)
            ? previous : found.FileId;
        // A null stack and an empty one both undo the adjustment.
        if (stack is not { Length: > 0 })
            return Replace(scene, [(found with
            {
                FileId = source,
                SourceFileId = null,
                Adjust = null,
            }).Touched()]);
        if (baked == null) throw new ArgumentException("구운 그림이 없다");
        if (ShotFiles.Problem(baked) is { } broken) throw new ArgumentException(broken);
        // The size is checked only while the source file is still in the scene.
        if (scene.Files.TryGetValue(source, out var before)
            && (before.Width != baked.Width || before.Height != baked.Height))
            throw new ArgumentException("그림 크기가 다르다");
        if (!scene.Files.ContainsKey(baked.Id))
            scene = scene with { Files = scene.Files.SetItem(baked.Id, baked) };
        return Replace(scene, [(found with
        {
            FileId = baked.Id,
            SourceFileId = source,
            Adjust = stack,
        }).Touched()]);
    }

    /// <summary>
    /// Drop a picture on the board as a shape of its own — top of the list,
    /// filling <paramref name="box"/>.  The file is kept in the scene too, so
    /// the shape never points at nothing.
    /// </summary>
    public static (ShotScene Scene, string Id) AddImage(ShotScene scene, ShotImageFile file, Box box)
    {
        if (ShotFiles.Problem(file) is { } broken) throw new ArgumentException(broken);
        // AddImage alone lets go of every unused file, keeping none beyond what the scene points
        // at.
        scene = MakeRoom(scene, file);
        if (!CanAdd(scene, file)) throw new ArgumentException(
            $"보드의 그림이 모두 {ShotFiles.MaxTotalBytes / (1L << 30)}GB 를 넘는다");
        if (!scene.Files.ContainsKey(file.Id)) scene = scene with { Files = scene.Files.Add(file.Id, file) };
        var shape = new ShotElement
        {
            Kind = ShotKind.Image,
            FileId = file.Id,
            X = box.X,
            Y = box.Y,
            Width = box.Width,
            Height = box.Height,
            Version = 1,
            // No outline around a picture.
            Style = new ShotStyle { StrokeWidth = 0, Stroke = ShotColor.Transparent },
        };
        var (next, ids) = Add(scene, [shape]);
        return (next, ids[0]);
    }

    /// <summary>
    /// Change how these are drawn, and the elements themselves when
    /// <paramref name="element"/> is given.  Only the ones that actually
    /// change are touched.
    /// </summary>
    public static ShotScene Restyle(ShotScene scene, IEnumerable<string> ids,
        Func<ShotStyle, ShotStyle> style, Func<ShotElement, ShotElement>? element = null)
    {
        var chosen = ids.ToHashSet();
        var changed = new List<ShotElement>();
        foreach (var e in scene.Elements)
        {
            if (!chosen.Contains(e.Id)) continue;
            var next = e with { Style = style(e.Style) };
            if (element != null) next = element(next);
            // Record equality compares by value, so a style function that changes nothing leaves
            // the element untouched.
            if (next != e) changed.Add(next.Touched());
        }
        return Replace(scene, changed);
    }

    public static ShotScene ToggleLock(ShotScene scene, IEnumerable<string> ids)
    {
        var chosen = ids.ToHashSet();
        var targets = scene.Elements.Where(e => chosen.Contains(e.Id)).ToList();
        // As with hiding, any unlocked one means all get locked; ids not in the scene are ignored.
        var lockAll = targets.Any(e => !e.Locked);
        return Replace(scene, targets.Select(e => (e with { Locked = lockAll }).Touched()));
    }
}
