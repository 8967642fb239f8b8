/*
 * Flap handle detents; values count from Up = 0, so Flaps5 is 3 and Flaps40 is 8.
 */
namespace PrilaNor.Enums
{
    /// <summary>
    /// Flap handle position.
    /// </summary>
    public enum FlapPosition
    {
        Unknown = -1,
        Up = 0,
        Flaps1 = 1,
        Flaps2 = 2,
        Flaps5 = 3,
        Flaps10 = 4,
        Flaps15 = 5,
        Flaps25 = 6,
        Flaps30 = 7,
        Flaps40 = 8,
    }
}
