/*
 * Ids for data definitions that are built and registered as structs.
 */
namespace PrilaNor.Chatter.Simconnect.Enums;

internal enum DataDefinitions
    {
        LocationData,
        RadioData,
    }
