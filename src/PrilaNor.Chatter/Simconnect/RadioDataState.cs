namespace PrilaNor.Chatter.Simconnect;

/// <summary>
/// Declaration order fixes the field layout. Because bool, int and uint differ in size, reordering
/// or retyping a field shifts every field after it.
/// </summary>
public struct RadioDataState
{
    public bool MasterSwitchOn;
    public bool AvionicsPowerOn;
    public int Com1Status;        // 0 = ok
    public bool Com1TransmitEnabled;
    public uint Com1Frequency;
    public int Com2Status;        // 0 = ok
    public bool Com2TransmitEnabled;
    public uint Com2Frequency;

    /// <summary>
    /// COM1 has power if master switch and avionics power are both on and COM1 status is ok.
    /// </summary>
    public bool Com1HasPower => MasterSwitchOn && AvionicsPowerOn && Com1Status == 0;
    /// <summary>
    /// COM2 has power if master switch and avionics power are both on and COM2 status is ok.
    /// </summary>
    public bool Com2HasPower => MasterSwitchOn && AvionicsPowerOn && Com2Status == 0;
}
