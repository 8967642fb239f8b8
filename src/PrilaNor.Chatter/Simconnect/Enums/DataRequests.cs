/*
 * Request ids that DataRxEvent casts incoming request numbers back to.
 */
namespace PrilaNor.Chatter.Simconnect.Enums;

internal enum DataRequests
{
    LocationData = 5000,
    RadioData = 50001,
    SystemState = 50002,
}
