// Compile-only stand-in for the Windows RDP ActiveX interop (mstscax.dll, typelib MSTSCLib). On Windows the real
// interop comes from a COMReference with its aximp wrapper; neither can be made off Windows and no package serves
// it, so this file holds exactly the interfaces RdpSession uses, so the app compiles. It drives no RDP session.
namespace MSTSCLib;

public interface IMsRdpClientAdvancedSettings8
{
    int RDPPort { get; set; }
    bool EnableCredSspSupport { get; set; }
    uint AuthenticationLevel { get; set; }
    bool RedirectClipboard { get; set; }
    bool RedirectDrives { get; set; }
    bool RedirectPrinters { get; set; }
    bool RedirectSmartCards { get; set; }
    bool RedirectPorts { get; set; }
    bool RedirectPOSDevices { get; set; }
    bool RedirectDevices { get; set; }
    bool SmartSizing { get; set; }
    bool EnableAutoReconnect { get; set; }
    bool ConnectToAdministerServer { get; set; }
    int ContainerHandledFullScreen { get; set; }
    int BitmapPersistence { get; set; }
    string ClearTextPassword { set; }
}

public interface IMsRdpClientSecuredSettings2
{
    int AudioRedirectionMode { get; set; }
    int KeyboardHookMode { get; set; }
}

public interface IMsRdpClientTransportSettings2
{
    string GatewayHostname { get; set; }
    uint GatewayUsageMethod { get; set; }
    uint GatewayProfileUsageMethod { get; set; }
    uint GatewayCredsSource { get; set; }
    string GatewayUsername { get; set; }
    string GatewayDomain { get; set; }
    string GatewayPassword { get; set; }
}

public interface IMsRdpClientNonScriptable5
{
    bool UseMultimon { get; set; }
    bool AllowPromptingForCredentials { get; set; }
    bool PromptForCredsOnClient { get; set; }
    IMsRdpDriveCollection DriveCollection { get; }
}

public interface IMsRdpDriveCollection
{
    void RescanDrives(bool vbInvalidateOnly);
    uint DriveCount { get; }
    IMsRdpDrive get_DriveByIndex(uint index);
}

public interface IMsRdpDrive
{
    string Name { get; }
    bool RedirectionState { get; set; }
}

public enum ExtendedDisconnectReasonCode
{
    exDiscReasonNoInfo = 0,
}
