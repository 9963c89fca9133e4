/*
 * Declares the enums shared by the standard modules and the interface that each module exposes.
 * Through the interface a module syncs its settings to and from its device and checks its
 * connection. It also gives access to its device, identity, configuration header and connection
 * method, and lets the caller switch demo mode on or off.
 */
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.Terminal;

namespace Renmeza.Torridon.StandardModules
{
    public enum CommandResponse_Status
    {
        Success,
        Warning,
        Failed,
        Invalid
    }

    /// <summary>
    /// Warning codes a module reports as "WARNING: 0xNN - ..."
    /// </summary>
    public enum Error_Warning_Codes
    {
        Warning_ALTERED = 0x2D
    }

    public enum ConnectionState
    {
        Connected,
        Disconnected,
        Partial
    }

    public enum CommsLogLine_Type
    {
        BlockComment,
        LineComment,
        Command,
        SettingQuery,
        StatusQuery,
        StatusQueryComment,
        SystemError,
        ResponseError
    }

    public enum ModuleSource_Type
    {
        ALWAYS_OFF,
        ALWAYS_ON,
        IMMEDIATE_CHANGE,
        TIMED,
        UNCONNECTED
    }

    public enum Device_GlitchSequence
    {
        None,
        Cycle,
        PRBS
    }

    public enum Device_SourceBounceMode
    {
        Simple,
        User
    }

    public interface ITorridonBaseModule
    {
        CommandResponse SyncToDevice();

        CommandResponse SyncFromDevice();

        bool CheckConnection();

        AttachedDevice Device { get; }

        DeviceIdentity IdentityInfo { get; }

        bool DemoMode { get; set; }

        ConfigHeaderInfo ConfigHeader { get; }

        EnumeratedDeviceTarget ConnectionMethod { get; }

    }
}
