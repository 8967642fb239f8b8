/*
 * Names aircraft, cockpit and simulator values by enum member and maps each one to a dot-separated
 * data-ref string through a static dictionary, with a case-insensitive reverse index built from
 * that dictionary. GetDataRef turns a member into its string and FromDataRef turns a string back
 * into a member, and each returns null when there is no entry. Both tables are created once during
 * static initialization, and the reverse one is derived from the forward one, so adding an entry
 * to VariableNames is enough to make it work in both directions.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrilaNor.Enums
{
    /// <summary>
    /// Members take implicit values in declaration order, from COM1_FREQ_ACTIVE = 0 up to
    /// CDU2_DISPLAY = 77, so inserting a member mid-list renumbers every member after it; the
    /// data-ref lookups go by member, not by number.
    /// </summary>
    public enum VariableType
    {
        /// <summary>
        /// The four COM frequencies map to system.analog R_ entries, as the NAV1 and NAV2 members
        /// further down do.
        /// </summary>
        COM1_FREQ_ACTIVE,
        COM1_FREQ_STANDBY,
        COM2_FREQ_ACTIVE,
        COM2_FREQ_STANDBY,
        DEST_AIPORT,
        ORIGIN_AIRPORT,
        FLIGHT_NUMBER,
        ROUTE,
        CRUISE_ALT,
        FLIGHT_PLAN,
        /// <summary>
        /// FromDataRef("AIRCRAFT.GROUND") still yields ON_GROUND because the reverse index ignores
        /// case, while GetDataRef(ON_GROUND) returns the lowercase spelling stored in the table.
        /// </summary>
        ON_GROUND,
        LONGITUDE,
        LATITUDE,
        QNH,
        SCENARIO_RESET,
        SIMULATOR_READY,
        ALTITUDE,
        ALT_ABOVE_GROUND,
        /// <summary>
        /// Unlike the COM*_FREQ_ members, these map to numeric N_COM*_ACT_MODE entries rather than
        /// to frequencies.
        /// </summary>
        COM1_ACTIVE,
        COM2_ACTIVE,
        /// <summary>
        /// Both push-to-talk members map to hand-mic switch entries, one for each seat.
        /// </summary>
        PTT_CAPT,
        PTT_FO,
        /// <summary>
        /// LANDING_FLAPS and TAKE_OFF_FLAPS map to FMS performance entries, while FLAP_POSITION
        /// maps to the physical handle entry.
        /// </summary>
        LANDING_FLAPS,
        GEAR_DOWN,
        GEAR_IN_TRANSIT,
        SEATBELT,
        ENGINE1_RUNNING,
        ENGINE2_RUNNING,
        FLAP_POSITION,
        TAKE_OFF_FLAPS,
        SPEED_GROUND,
        SPEED_IAS,
        SPEED_MACH,
        SPEED_TAS,
        VOR_LOC,
        LIGHTS_TAXI,
        LIGHTS_RWY1,
        LIGHTS_RWY2,
        LIGHTS_STROBE,
        /// <summary>
        /// Maps to the S_OH_LIGHT_STROBE_STEADY switch entry.
        /// </summary>
        LIGHTS_STROBE_READY,
        CURRENT_AIRPORT,
        PARKING_BRAKE,
        MAGNETIC_HEADING,
        ILS_DISTANCE_LOCALIZER,
        ILS_DISTANCE_GLIDESLOPE,
        GATE,
        /// <summary>
        /// Maps to "doors.fwd_entry", the only data-ref not under the aircraft, system, environment
        /// or simulator prefixes.
        /// </summary>
        FORWARD_DOOR,
        MCP_APP,
        MCP_AT,
        MCP_CMD_A,
        MCP_CMD_B,
        OH_ENG_START_L,
        OH_ENG_START_R,
        THROTTLE_FUEL_CUTOFF1,
        THROTTLE_FUEL_CUTOFF2,
        OH_PACK_L,
        OH_PACK_R,
        LIGHT_MAIN_FIXED1,
        LIGHT_MAIN_FIXED2,
        THROTTLE_TOGA,
        VERTICAL_SPEED,
        NAV1_ACTIVE,
        NAV1_STANDBY,
        NAV2_ACTIVE,
        NAV2_STANDBY,
        ENG1_N2,
        ENG2_N2,
        GEN1_AMPS,
        GEN2_AMPS,
        /// <summary>
        /// The starter solenoids and FMA_TOGA map to system.gates B_ entries, not to switches.
        /// </summary>
        STARTER1_SOLENOID,
        STARTER2_SOLENOID,
        FMA_TOGA,
        RMP1_VHF1,
        RMP1_VHF2,
        RMP2_VHF1,
        RMP2_VHF2,
        /// <summary>
        /// The CDU displays map to aircraft.cdu1.display and aircraft.cdu2.display.
        /// </summary>
        CDU1_DISPLAY,
        CDU2_DISPLAY,
    }

    // Mapping between Variable Type and the corresponding Connector Data Ref
    public static class VariableTypeExtensions
    {
        /// <summary>
        /// Forward table with one data-ref per member; GetDataRef returns null for any member
        /// without an entry here. A repeated enum key makes the collection initializer throw during
        /// type initialization. ReverseMap is built from this field with ToDictionary and
        /// OrdinalIgnoreCase, so two strings differing only in case also fail initialization, and
        /// then every member of the class throws TypeInitializationException. ReverseMap must stay
        /// declared after this field because static initializers run in textual order. A null
        /// argument to FromDataRef makes TryGetValue throw ArgumentNullException instead of
        /// returning null.
        /// </summary>
        private static readonly Dictionary<VariableType, string> VariableNames = new Dictionary<VariableType, string>()
        {
            { VariableType.COM1_FREQ_ACTIVE, "system.analog.R_COM1_ACTIVE" },
            { VariableType.COM1_FREQ_STANDBY, "system.analog.R_COM1_STANDBY" },
            { VariableType.COM2_FREQ_ACTIVE, "system.analog.R_COM2_ACTIVE" },
            { VariableType.COM2_FREQ_STANDBY, "system.analog.R_COM2_STANDBY" },
            { VariableType.DEST_AIPORT, "aircraft.fms.destination" },
            { VariableType.ORIGIN_AIRPORT, "aircraft.fms.origin" },
            { VariableType.FLIGHT_NUMBER, "aircraft.fms.flightNumber" },
            { VariableType.ROUTE, "aircraft.fms.route" },
            { VariableType.CRUISE_ALT, "aircraft.fms.cruiseAlt" },
            { VariableType.FLIGHT_PLAN, "aircraft.fms.flightPlanXml" },
            { VariableType.ON_GROUND, "aircraft.ground" },
            { VariableType.LONGITUDE, "aircraft.longitude" },
            { VariableType.LATITUDE, "aircraft.latitude" },
            { VariableType.QNH, "environment.qnh" },
            { VariableType.SCENARIO_RESET, "simulator.scenario.reset" },
            { VariableType.SIMULATOR_READY, "simulator.ready" },
            { VariableType.ALTITUDE, "aircraft.altitude" },
            { VariableType.ALT_ABOVE_GROUND, "aircraft.altitude.aboveGround" },

            { VariableType.COM1_ACTIVE, "system.numerical.N_COM1_ACT_MODE" },
            { VariableType.COM2_ACTIVE, "system.numerical.N_COM2_ACT_MODE" },
            { VariableType.PTT_CAPT, "system.switches.S_HAND_MIC_PTT_CAPT" },
            { VariableType.PTT_FO, "system.switches.S_HAND_MIC_PTT_FO" },
            { VariableType.LANDING_FLAPS, "aircraft.fms.perf.landing.flaps" },
            { VariableType.GEAR_DOWN, "aircraft.gearDown"},
            { VariableType.GEAR_IN_TRANSIT, "aircraft.gearInTransit" },
            { VariableType.SEATBELT, "system.switches.S_OH_SEATBELT" },
            { VariableType.ENGINE1_RUNNING, "aircraft.engine1.running" },
            { VariableType.ENGINE2_RUNNING, "aircraft.engine2.running" },
            { VariableType.FLAP_POSITION, "aircraft.flap.positionHandle" },
            { VariableType.TAKE_OFF_FLAPS, "aircraft.fms.perf.takeOff.flaps" },
            { VariableType.SPEED_GROUND, "aircraft.speed.ground" },
            { VariableType.SPEED_IAS, "aircraft.speed.ias" },
            { VariableType.SPEED_MACH, "aircraft.speed.mach" },
            { VariableType.SPEED_TAS, "aircraft.speed.tas" },
            { VariableType.VOR_LOC, "system.indicators.I_MCP_VORLOC" },
            { VariableType.LIGHTS_TAXI, "system.switches.S_OH_LIGHT_TAXI" },
            { VariableType.LIGHTS_RWY1, "system.switches.S_OH_LIGHT_RWY1" },
            { VariableType.LIGHTS_RWY2, "system.switches.S_OH_LIGHT_RWY2" },
            { VariableType.LIGHTS_STROBE, "system.switches.S_OH_LIGHT_STROBE" },
            { VariableType.LIGHTS_STROBE_READY, "system.switches.S_OH_LIGHT_STROBE_STEADY" },
            { VariableType.CURRENT_AIRPORT, "aircraft.airport.current" },
            { VariableType.PARKING_BRAKE, "system.switches.S_MIP_PARKING_BRAKE" },
            { VariableType.MAGNETIC_HEADING, "aircraft.heading.magnetic" },
            { VariableType.ILS_DISTANCE_LOCALIZER, "aircraft.radio.ILS1.distance.localiser" },
            { VariableType.ILS_DISTANCE_GLIDESLOPE, "aircraft.radio.ILS1.distance.glideslope" },
            { VariableType.GATE, "aircraft.gate" },
            { VariableType.FORWARD_DOOR, "doors.fwd_entry" },

            { VariableType.MCP_APP, "system.switches.S_MCP_APP" },
            { VariableType.MCP_AT, "system.switches.S_MCP_AT" },
            { VariableType.MCP_CMD_A, "system.switches.S_MCP_CMD_A" },
            { VariableType.MCP_CMD_B, "system.switches.S_MCP_CMD_B" },

            { VariableType.OH_ENG_START_L, "system.switches.S_OH_ENG_START_L" },
            { VariableType.OH_ENG_START_R, "system.switches.S_OH_ENG_START_R" },

            { VariableType.THROTTLE_FUEL_CUTOFF1, "system.switches.S_THROTTLE_FUEL_CUTOFF1" },
            { VariableType.THROTTLE_FUEL_CUTOFF2, "system.switches.S_THROTTLE_FUEL_CUTOFF2" },

            { VariableType.OH_PACK_L, "system.switches.S_OH_PACK_L" },
            { VariableType.OH_PACK_R, "system.switches.S_OH_PACK_R" },

            { VariableType.LIGHT_MAIN_FIXED1, "system.switches.S_OH_LIGHT_MAIN_FIXED1" },
            { VariableType.LIGHT_MAIN_FIXED2, "system.switches.S_OH_LIGHT_MAIN_FIXED2" },

            { VariableType.THROTTLE_TOGA, "system.switches.S_THROTTLE_TOGA" },

            { VariableType.VERTICAL_SPEED, "aircraft.verticalspeed" },

            { VariableType.NAV1_ACTIVE, "system.analog.R_NAV1_ACTIVE" },
            { VariableType.NAV1_STANDBY, "system.analog.R_NAV1_STANDBY" },
            { VariableType.NAV2_ACTIVE, "system.analog.R_NAV2_ACTIVE" },
            { VariableType.NAV2_STANDBY, "system.analog.R_NAV2_STANDBY" },

            { VariableType.ENG1_N2, "aircraft.engine1.N2" },
            { VariableType.ENG2_N2, "aircraft.engine2.N2" },

            { VariableType.GEN1_AMPS, "aircraft.electrical.generator.1.ampere" },
            { VariableType.GEN2_AMPS, "aircraft.electrical.generator.2.ampere" },

            { VariableType.STARTER1_SOLENOID, "system.gates.B_STARTER_SOLENOID_1" },
            { VariableType.STARTER2_SOLENOID, "system.gates.B_STARTER_SOLENOID_2" },

            { VariableType.FMA_TOGA, "system.gates.B_FMA_PITCH_TOGA" },

            { VariableType.CDU1_DISPLAY, "aircraft.cdu1.display" },
            { VariableType.CDU2_DISPLAY, "aircraft.cdu2.display" },
        };

        // Fast reverse lookups (case-insensitive)
        private static readonly Dictionary<string, VariableType> ReverseMap =
            VariableNames.ToDictionary(kv => kv.Value, kv => kv.Key, System.StringComparer.OrdinalIgnoreCase);

        // Extension: VariableType -> DataRef
        public static string GetDataRef(this VariableType type)
            => VariableNames.TryGetValue(type, out var s) ? s : null;

        // DataRef -> VariableType (null if unknown)
        public static VariableType? FromDataRef(string dataRef)
            => ReverseMap.TryGetValue(dataRef, out var t) ? t : (VariableType?)null;
    }
}
