namespace PrilaNor.Enums
{
    /// <summary>
    /// P3d5 is 0, so an unset SimType reads as P3d5, not None.
    /// </summary>
    public enum SimType
    {
        P3d5,           // Prepar3D v5.x
        P3d6,           // Prepar3D v6.x
        MSFS2020,       // Microsoft Flight Simulator 2020
        MSFS2024,       // Microsoft Flight Simulator 2024
        SimConnect,     // Generic SimConnect
        None            // No simulator
    }
}
