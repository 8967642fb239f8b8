/*
 * Carries the flight phase from before and after a detected change, so subscribers to the flight
 * phase event can see both states.
 */
using System;
using PrilaNor.Enums;
using PrilaNor.Fmc.Event;

namespace PrilaNor.Flight.Event
{
    public class FlightStatusChangedEventArgs : EventArgs
    {
        public FlightPhase PreviousStatus { get; }
        public FlightPhase CurrentStatus { get; }

        public FlightStatusChangedEventArgs(FlightPhase previousStatus, FlightPhase currentStatus)
        {
            PreviousStatus = previousStatus;
            CurrentStatus = currentStatus;
        }
    }
}
