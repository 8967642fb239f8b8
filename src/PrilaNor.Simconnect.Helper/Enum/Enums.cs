namespace PrilaNor.Simconnect.Helper.Enum
{
    /// <summary>A simulation variable's data type.</summary>
    public enum SimDataType
    {
        /// <summary>
        /// Each member needs a case in both wrappers' MapSimDataType, which throws
        /// ArgumentOutOfRangeException for any value it does not list.
        /// </summary>
        Int32,
        Int64,
        Float32,
        Float64,
        String8,
        String32,
        String64,
        String128,
        String256,
        String260,
    }

    /// <summary>How often requested data is sent.</summary>
    public enum SimFrameType
    {
        Never,
        Once,
        SimFrame,
        Second,
    }

    /// <summary>Whether requested data is sent every period or only when it changed.</summary>
    public enum SimRequestType
    {
        Default,
        Changed,
    }

    /// <summary>
    /// Every TransmitEvent passes GROUP0 as the group, and GROUPID_IS_PRIORITY makes it read as a
    /// priority.
    /// </summary>
    public enum NotificationGroupsEnum
    {
        GROUP0,
    }

    /// <summary>The client events the program transmits.</summary>
    public enum EventsEnum
    {
        PAUSE,
        JETWAY,
        BAGGAGE_LOADERS,
        REFUELING,
    }

    /// <summary>Data definition ids.</summary>
    public enum DefinitionsEnum
    {
    }

    /// <summary>Data request ids.</summary>
    public enum RequestsEnum
    {
    }

    /// <summary>Request ids handed out at run time.</summary>
    public enum DynamicSimRequestId : uint
    {
    }

    public enum SimConnectRequest
    {
        DATA,
    }
}
