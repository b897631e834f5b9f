// ReSharper disable InconsistentNaming

using System;
using System.Net.NetworkInformation;

namespace Core.SystemInteraction.Network
{
   /// <summary>
   /// Each bit marks one IPv4 or IPv6 level; for example, 64 | 1024 = 1088 means internet reach on
   /// both.
   /// </summary>
   [Flags]
   public enum ConnectivityStates
   {
      None = 0,
      IPv4NoTraffic = 1,
      IPv6NoTraffic = 2,
      IPv4Subnet = 16,
      IPv4LocalNetwork = 32,
      IPv4Internet = 64,
      IPv6Subnet = 256,
      IPv6LocalNetwork = 512,
      IPv6Internet = 1024
   }

   public enum DomainType
   {
      NonDomainNetwork = 0,
      DomainNetwork = 1,
      DomainAuthenticated = 2
   }

   /// <summary>
   /// With no explicit values, Public is 0, Private 1 and Authenticated 2.
   /// </summary>
   public enum NetworkCategory
   {
      Public,
      Private,
      Authenticated
   }
}
