// ReSharper disable InconsistentNaming
// ReSharper disable UnusedMember.Global

using System;
using System.Net.NetworkInformation;

using Core.Utilities;

namespace Core.SystemInteraction.Network
{
   [Flags]
   public enum NetworkConnectivityLevels
   {
      Connected = 1,
      Disconnected = 2,
      /// <summary>
      /// All is 3, with both bits set, so a flag test for either level succeeds on All.
      /// </summary>
      All = Connected | Disconnected
   }
}
