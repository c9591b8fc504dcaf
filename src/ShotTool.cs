/*
 * Lists tool choices as enum members numbered implicitly from zero, so Hand is 0 and Brush 20.
 */
namespace EVRARO.Shot;

public enum ShotTool
{
    Hand,
    Select,
    Rectangle,
    Diamond,
    Ellipse,
    Arrow,
    Line,
    Freedraw,
    Text,
    Eraser,
    Mosaic,
    Highlighter,
    Step,
    Crop,
    Marquee,
    Lasso,
    Pen,
    Bucket,
    Eyedropper,
    StraightLine,
    Brush,
}
