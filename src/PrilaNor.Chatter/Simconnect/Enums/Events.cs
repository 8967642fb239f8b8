/*
 * Client event ids; MapClientEvents maps the COM ones to same-named simulator events.
 */
namespace PrilaNor.Chatter.Simconnect.Enums;

internal enum Events
{
    PAUSE,
    COM_RADIO_SET,
    COM2_RADIO_SET,
    COM1_RADIO_HZ_SET,
    COM2_RADIO_HZ_SET,
    COM_RADIO_SET_HZ,
    COM2_RADIO_SET_HZ,
}
