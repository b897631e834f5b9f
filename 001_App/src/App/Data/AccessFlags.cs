/*
 * Lists access rights as powers of two, with the composite values as their sums. For example,
 * UpdateRead 7 is Read, Write and Create, and All is 63.
 */
using System.Net.Http;
using System.Net.Sockets;

using Core.Utilities;

namespace App.Data
{
    internal enum AccessFlags
    {
        None = 0,
        Read = 1,
        Write = 2,
        ReadWrite = 3,
        Create = 4,
        CreateRead = 5,
        Update = 6,
        UpdateRead = 7,
        Delete = 8,
        Export = 16,
        Print = 32,
        All = Read | Write | Create | Delete | Export | Print
    }
}
