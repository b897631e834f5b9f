using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Core.SystemInteraction.Network;

// ReSharper disable InconsistentNaming

namespace Agent
{
    /// <summary>
    /// COM interop contract of the network list manager; GetNetworks is its first slot.
    /// </summary>
    [ComImport]
    [Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    internal interface INetworkListManager
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEnumerable GetNetworks([In] NetworkConnectivityLevels flags);
    }
}
