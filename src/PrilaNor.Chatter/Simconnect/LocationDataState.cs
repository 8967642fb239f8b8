/*
 * Latitude and longitude in degrees, in LocationData definition order.
 */
namespace PrilaNor.Chatter.Simconnect;

public struct LocationDataState
{
    public double Latitude;
    public double Longitude;
}
