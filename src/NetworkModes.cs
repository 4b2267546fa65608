/*
 * Declares COM interop contracts for the Windows Internet Connection Sharing manager and its
 * per-connection sharing configuration, plus the enums those interfaces pass and return, and a
 * separate dialog-choice enum. Interfaces marked ComImport with InterfaceIsDual are bound by
 * vtable slot in declaration order, so their members must stay in the native order and must not be
 * rearranged.
 */
using System;
using System.Runtime.InteropServices;

namespace TelraNor {
    /// <summary>
    /// No explicit values, so PUBLIC is 0 and PRIVATE is 1; the methods below pass it as a 32-bit
    /// integer through MarshalAs I4.
    /// </summary>
    public enum tagSHARINGCONNECTIONTYPE {
        ICSSHARINGTYPE_PUBLIC,
        ICSSHARINGTYPE_PRIVATE,
    }

    [ComImport]
    [Guid("FAEDCF52-1FC3-11D1-84E2-00C04FB99A55")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface INetConnectionProps {
        String Guid { get; }
        String Name { get; }
        String DeviceName { get; }
        NETCON_STATUS Status { get; }
        NETCON_MEDIATYPE MediaType { get; }
        System.Guid ClassId { get; }
    }
    public enum NETCON_STATUS
    {

        NCS_DISCONNECTED = 0,
        NCS_CONNECTING = 1,
        NCS_CONNECTED = 2,
        NCS_DISCONNECTING = 3,
        NCS_HARDWARE_NOT_PRESENT = 4,
        NCS_HARDWARE_DISABLED = 5,
        NCS_HARDWARE_MALFUNCTION = 6,
        NCS_MEDIA_DISCONNECTED = 7,
        NCS_AUTHENTICATING = 8,
        NCS_AUTHENTICATION_SUCCEEDED = 9,
        NCS_AUTHENTICATION_FAILED = 10,
        NCS_INVALID_ADDRESS = 11,
        NCS_CREDENTIALS_REQUIRED = 12
    }

    /// <summary>
    /// Each member is its predecessor plus one, so values run from NCM_NONE = 0 through NCM_LAN = 3
    /// up to NCM_SHAREDACCESSHOST_RAS = 9.
    /// </summary>
    public enum NETCON_MEDIATYPE
    {

        NCM_NONE = 0,
        NCM_DIRECT = (NCM_NONE + 1),
        NCM_ISDN = (NCM_DIRECT + 1),
        NCM_LAN = (NCM_ISDN + 1),
        NCM_PHONE = (NCM_LAN + 1),
        NCM_TUNNEL = (NCM_PHONE + 1),
        NCM_PPPOE = (NCM_TUNNEL + 1),
        NCM_BRIDGE = (NCM_PPPOE + 1),

        NCM_SHAREDACCESSHOST_LAN = (NCM_BRIDGE + 1),
        NCM_SHAREDACCESSHOST_RAS = (NCM_SHAREDACCESSHOST_LAN + 1)
    }

    /// <summary>
    /// Plain empty interfaces without ComImport; they serve only as parameter and return types of
    /// INetSharingManager.
    /// </summary>
    public interface INetConnection { }

    public interface INetSharingEveryConnectionCollection { }

    [ComImport]
    [Guid("C08956B7-1CD3-11D1-B1C5-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface INetSharingManager {
        bool SharingInstalled { get; }
        INetSharingEveryConnectionCollection EnumPublicConnections([MarshalAs(UnmanagedType.I4), In]tagSHARINGCONNECTIONTYPE Flags);
        INetSharingEveryConnectionCollection EnumPrivateConnections([MarshalAs(UnmanagedType.I4), In]tagSHARINGCONNECTIONTYPE Flags);
        INetSharingEveryConnectionCollection EnumEveryConnection { get; }
        /// <summary>
        /// Given a connection object, these return its properties or its sharing configuration.
        /// </summary>
        INetConnectionProps NetConnectionProps([MarshalAs(UnmanagedType.Interface), In]INetConnection pNetConnection);
        INetSharingConfiguration INetSharingConfigurationForINetConnection([MarshalAs(UnmanagedType.Interface), In]INetConnection pNetConnection);
    }

    [ComImport]
    [Guid("C08956BB-1CD3-11D1-B1C5-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface INetSharingConfiguration {
        bool SharingEnabled { get; }
        tagSHARINGCONNECTIONTYPE SharingConnectionType { get; }
        void DisableSharing();
        /// <summary>
        /// The type goes across as a 32-bit integer, so tagSHARINGCONNECTIONTYPE values map
        /// directly onto 0 and 1.
        /// </summary>
        void EnableSharing([In, MarshalAs(UnmanagedType.I4)]tagSHARINGCONNECTIONTYPE Type);
    }
    /// <summary>
    /// No explicit values, so None is 0 and is what an unassigned field holds, rising to Closed at
    /// 5.
    /// </summary>
    public enum QuotaDialogChoice
    {

        None,

        Continue,

        Cancel,

        Ok,

        BuyInfinity,

        Closed,
    }
}
