/*
 * Names two related-process kinds: DesktopInterface is 0 and Unknown is 1.
 */
using System.Reflection;

namespace Core.Utilities
{
   [Obfuscation(Exclude = true, ApplyToMembers = true)]
   internal enum RelatedProcessType
   {
      DesktopInterface,
      Unknown = 1
   }
}
