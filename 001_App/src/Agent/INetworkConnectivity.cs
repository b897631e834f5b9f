/*
 * Declares a COM interface, bound by its GUID, for reading network state: the adapter, connected
 * and internet flags, connectivity level, connection and adapter ids, and domain type. For an
 * imported interface the order of declaration sets the vtable slots, so members must not be
 * reordered or inserted between.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Core.SystemInteraction.Network;

// ReSharper disable InconsistentNaming

namespace Agent
{
    [ComImport]
    [Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    internal interface INetworkConnectivity
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        INetworkAdapter GetNetwork();

        bool IsConnectedToInternet
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        bool IsConnected
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// The result is a flags value, so IPv4 and IPv6 bits can be set together.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        ConnectivityStates GetConnectivity();

        [MethodImpl(MethodImplOptions.InternalCall)]
        Guid GetConnectionId();

        [MethodImpl(MethodImplOptions.InternalCall)]
        Guid GetAdapterId();

        [MethodImpl(MethodImplOptions.InternalCall)]
        DomainType GetDomainType();
    }
}
