/*
 * Carries what one paint pass needs: the base bitmap, the scene, zoom, an optional preview and a
 * decode callback, plus per-id caches of effects and held images. Step numbers come from
 * ShotGeometry and are rebuilt only when Scene becomes a different object.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVRARO.Shot;

public sealed class PaintContext
{
    // Step numbers are built once per scene, not per mark per frame.
    ShotScene _numbered;
    Dictionary<string, int> _numbers = [];

    internal (string Id, int Level, BitmapSource Image)? Fresh;
    internal readonly Dictionary<string, (string Id, BitmapSource Image)> Held = [];
    internal readonly Dictionary<string, (ShotEffect Effect, double Strength, Box Area, long Stamp,
                                          ImageSource Source)>
        Effects = [];

    public PaintContext(BitmapSource baseImage, ShotScene scene)
    {
        Base = baseImage;
        Scene = scene;
    }

    // Drops what is kept for one id.
    public void Forget(string id)
    {
        Effects.Remove(id);
        Held.Remove(id);
    }

    internal int StepNumber(string id)
    {
        // Compared by reference, so editing the current scene in place keeps the old numbers; only
        // assigning another scene rebuilds them.
        if (!ReferenceEquals(_numbered, Scene))
        {
            _numbers = ShotGeometry.StepNumbers(Scene);
            _numbered = Scene;
        }
        // An id with no step number gives 0.
        return _numbers.GetValueOrDefault(id);
    }

    public BitmapSource Base { get; set; }
    public (string Id, BitmapSource Image)? Preview { get; set; }

    public void ForgetEffects()
    {
        Effects.Clear();
        Held.Clear();
    }

    public ShotScene Scene { get; set; }
    public double Zoom { get; set; }
    public Action<string, int, BitmapSource> Decoded { get; set; }
}
