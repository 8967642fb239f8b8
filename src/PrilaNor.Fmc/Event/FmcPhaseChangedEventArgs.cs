/*
 * Carries one FMC phase transition: the phase before and after, the leg treated as current, and
 * the leg list at the moment of change.
 */
using PrilaNor.Enums;
using System;
using System.Collections.Generic;

namespace PrilaNor.Fmc.Event
{
    public class FmcPhaseChangedEventArgs : EventArgs
    {
        public FlightFmcPhase PreviousPhase { get; }
        public FlightFmcPhase CurrentPhase { get; }
        public FlightPlanLeg CurrentLeg { get; }
        /// <summary>
        /// Stored exactly as passed in, with no copy, so it reflects any later changes made to that
        /// same list.
        /// </summary>
        public List<FlightPlanLeg> Legs { get; }

        public FmcPhaseChangedEventArgs(FlightFmcPhase previousPhase, FlightFmcPhase currentPhase, FlightPlanLeg currentLeg, List<FlightPlanLeg> legs)
        {
            PreviousPhase = previousPhase;
            CurrentPhase = currentPhase;
            CurrentLeg = currentLeg;
            Legs = legs;
        }
    }
}
