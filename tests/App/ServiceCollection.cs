using System;
using System.IO;
using Agent;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// The tests that start the service share its ports and run one at a time in this collection.
    /// Before any of them, the win32 stand-in goes beside the Agent assembly the runner loaded (a
    /// shadow copy, maybe, where Agent.exe.config's dllmap looks for it), because a Windows call
    /// that once fails to bind stays failed for the rest of the process.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceCollection.Win32StandIn>
    {
        public class Win32StandIn
        {
            public Win32StandIn()
            {
                string loaded = Path.Combine(Path.GetDirectoryName(typeof(ListenerConfig).Assembly.Location), "libwin32.so");
                if (!File.Exists(loaded))
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libwin32.so"), loaded);
            }
        }
    }
}
