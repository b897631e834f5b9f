using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Core.SystemInteraction.Network;

// ReSharper disable InconsistentNaming

namespace Agent
{
    /// <summary>
    /// The network list manager's COM class. Creating it needs the Windows COM server; elsewhere
    /// the constructor throws.
    /// </summary>
    [ComImport]
    [Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
    [ClassInterface(ClassInterfaceType.None)]
    internal class ar : INetworkListManager
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern IEnumerable GetNetworks([In] NetworkConnectivityLevels flags);
    }
}
