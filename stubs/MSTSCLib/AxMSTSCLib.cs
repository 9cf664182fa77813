// Compile-only stand-in for the Windows RDP ActiveX interop: the aximp wrapper of mstscax.dll's
// MsRdpClient9NotSafeForScripting, with exactly the members RdpSession uses, plus the event-argument classes the
// delegates in the app's AxMSTSCLib/MsTscAx.cs name. It raises no events and reaches no control: whatever needs the
// real control throws, so a build carrying it shows "Could not start the connection" rather than a silent session.
using System.Windows.Forms;
using MSTSCLib;

namespace AxMSTSCLib;

#pragma warning disable CS0067, WFO1000 // no control behind it: events never raised, nothing for the designer to serialize
public class AxMsRdpClient9NotSafeForScripting : AxHost
{
    public AxMsRdpClient9NotSafeForScripting() : base("8b918b82-7985-4c24-89df-c33ad2bbfbcd") { }

    public event EventHandler? OnConnected;
    public event EventHandler? OnLoginComplete;
    public event IMsTscAxEvents_OnDisconnectedEventHandler? OnDisconnected;
    public event IMsTscAxEvents_OnFatalErrorEventHandler? OnFatalError;
    public event IMsTscAxEvents_OnAutoReconnecting2EventHandler? OnAutoReconnecting2;

    public string Server { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Domain { get; set; } = "";
    public int ColorDepth { get; set; }
    public int DesktopWidth { get; set; }
    public int DesktopHeight { get; set; }
    public bool FullScreen { get; set; }
    public short Connected => 0;
    public ExtendedDisconnectReasonCode ExtendedDisconnectReason => ExtendedDisconnectReasonCode.exDiscReasonNoInfo;

    public IMsRdpClientAdvancedSettings8 AdvancedSettings9 => throw Absent();
    public IMsRdpClientSecuredSettings2 SecuredSettings3 => throw Absent();
    public IMsRdpClientTransportSettings2 TransportSettings2 => throw Absent();

    public void Connect() => throw Absent();
    public void Disconnect() { }
    public string GetErrorDescription(uint disconnectReason, uint extendedDisconnectReason) => throw Absent();
    public void UpdateSessionDisplaySettings(uint ulDesktopWidth, uint ulDesktopHeight, uint ulPhysicalWidth,
        uint ulPhysicalHeight, uint ulOrientation, uint ulDesktopScaleFactor, uint ulDeviceScaleFactor) => throw Absent();

    private static NotSupportedException Absent() =>
        new("This build carries only a stand-in for the RDP ActiveX interop (stubs/MSTSCLib); build on Windows with the mstscax COM reference.");
}
#pragma warning restore CS0067, WFO1000

public class IMsTscAxEvents_OnDisconnectedEvent { public int discReason; }
public class IMsTscAxEvents_OnFatalErrorEvent { public int errorCode; }
public class IMsTscAxEvents_OnAutoReconnecting2Event { public int attemptCount; }
// The rest exist only because the delegates in MsTscAx.cs name them; nothing reads their fields.
public class IMsTscAxEvents_OnAutoReconnectingEvent { }
public class IMsTscAxEvents_OnChannelReceivedDataEvent { }
public class IMsTscAxEvents_OnConfirmCloseEvent { }
public class IMsTscAxEvents_OnFocusReleasedEvent { }
public class IMsTscAxEvents_OnLogonErrorEvent { }
public class IMsTscAxEvents_OnMouseInputModeChangedEvent { }
public class IMsTscAxEvents_OnNetworkStatusChangedEvent { }
public class IMsTscAxEvents_OnReceivedTSPublicKeyEvent { }
public class IMsTscAxEvents_OnRemoteDesktopSizeChangeEvent { }
public class IMsTscAxEvents_OnRemoteProgramDisplayedEvent { }
public class IMsTscAxEvents_OnRemoteProgramResultEvent { }
public class IMsTscAxEvents_OnRemoteWindowDisplayedEvent { }
public class IMsTscAxEvents_OnServiceMessageReceivedEvent { }
public class IMsTscAxEvents_OnUserNameAcquiredEvent { }
public class IMsTscAxEvents_OnWarningEvent { }
