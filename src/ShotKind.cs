namespace EVRARO.Shot;

/// <summary>What an element is. Stored in the scene JSON by name.</summary>
public enum ShotKind
{
    Rectangle,
    Diamond,
    Ellipse,
    Arrow,
    Line,
    Freedraw,
    Highlighter,
    Text,
    Image,
    Mosaic,
    Step,
}

/// <summary>How an edit reaches the undo history (<see cref="ShotSession.Do"/>).</summary>
public enum ShotCapture
{
    /// <summary>One undo step now, closing any pending gesture into it.</summary>
    Immediately,
    /// <summary>Part of a drawn-out gesture that Commit or Cancel ends.</summary>
    Eventually,
    /// <summary>Folds into the step before it, as a held key repeats.</summary>
    Committable,
    /// <summary>Applied without history or Dirty.</summary>
    Never,
}

/// <summary>The eight grips round a box.</summary>
public enum ShotHandle { TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left }

/// <summary>Where <see cref="ShotEdits.Reorder"/> moves elements in the stack.</summary>
public enum ShotOrder { ToFront, Forward, Backward, ToBack }

public enum ShotAdjustKind { Levels, Curves, BrightnessContrast, Exposure, HueSaturation, ColorBalance, Invert, Desaturate }

/// <summary>What the grip under the pointer does to the selection.</summary>
public enum HandleKind { Corner, Edge, Rotate, Endpoint }

/// <summary>How a new area joins the one already chosen; the first means no modifier key.</summary>
public enum AreaMode { Replace, Add, Subtract, Intersect }
