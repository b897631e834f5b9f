using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Core.SystemInteraction.Network;

// ReSharper disable InconsistentNaming

namespace Agent
{
    /// <summary>
    /// COM interop contract of one network of the network list. Like INetworkConnectivity, the
    /// member order, the signatures and the Guid bind it to the native interface's slots.
    /// </summary>
    [ComImport]
    [Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    internal interface INetworkAdapter
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetName();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetName([In, MarshalAs(UnmanagedType.BStr)] string networkName);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetDescription();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetDescription([In, MarshalAs(UnmanagedType.BStr)] string description);

        [MethodImpl(MethodImplOptions.InternalCall)]
        Guid GetNetworkId();

        [MethodImpl(MethodImplOptions.InternalCall)]
        DomainType GetDomainType();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEnumerable GetNetworkConnections();
    }
}
