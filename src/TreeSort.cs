/*
 * Five members numbered implicitly from zero, so Name is 0 and HandOrder 4.
 */
namespace EVRARO.Shot;

public enum TreeSort
{
    Name,
    Date,
    Size,
    Kind,
    HandOrder,
}
