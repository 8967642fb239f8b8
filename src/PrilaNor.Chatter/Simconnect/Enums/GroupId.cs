/*
 * Group ids with explicit numeric values, NONE being zero.
 */
namespace PrilaNor.Chatter.Simconnect.Enums;

internal enum GroupId
{
    NONE = 0,
    FLAG = 2_000_000_000,
    
}
