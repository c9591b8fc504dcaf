/*
 * Three view modes numbered implicitly from zero: Tiles 0, List 1, Columns 2.
 */
namespace EVRARO.Shot;

public enum ShotViewMode
{
    Tiles,
    List,
    Columns,
}
