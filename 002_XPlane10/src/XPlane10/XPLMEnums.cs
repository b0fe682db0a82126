/*
 * Mirrors values from X-Plane's plugin SDK: dataref type flags, message IDs and command phases,
 * along with a plugin status enum.
 */
using System;

namespace XPlane10
{
    /// <summary>
    /// The types are bit flags because a dataref can offer several at once; for example, Float |
    /// Double is 6.
    /// </summary>
    [Flags]
    public enum XPLMDataTypeID
    {
        Unknown = 0,
        Int = 1,
        Float = 2,
        Double = 4,
        FloatArray = 8,
        IntArray = 16,
        Data = 32
    }

    public enum XPLMMessageID
    {
        XPLM_MSG_PLANE_CRASHED = 101,
        XPLM_MSG_PLANE_LOADED = 102,
        XPLM_MSG_AIRPORT_LOADED = 103,
        XPLM_MSG_SCENERY_LOADED = 104,
        XPLM_MSG_AIRPLANE_COUNT_CHANGED = 105,
        XPLM_MSG_PLANE_UNLOADED = 106,
        XPLM_MSG_WILL_WRITE_PREFS = 107,
        XPLM_MSG_LIVERY_LOADED = 108,
        /// <summary>
        /// Sent between plugins: a plugin announces a dataref of its own, the parameter is its name.
        /// </summary>
        XPLM_MSG_ADD_DATAREF = 0x01000000,
        XPLM_MSG_ADD_COMMANDREF = 0x01000099
    }

    /// <summary>
    /// One command runs from begin, through repeated continue phases, to end.
    /// </summary>
    public enum XPLMCommandPhase
    {
        CommandBegin = 0,
        CommandContinue = 1,
        CommandEnd = 2
    }

    public enum PluginFlightStatus
    {
        NotLoaded,
        WaitingForInit,
        Running
    }
}
