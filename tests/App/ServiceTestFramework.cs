using System;
using System.IO;
using Agent;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The terminal stand-in reads its card script from one process-wide variable, which the terminal
// library's tests and the service's tests set in turn: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestFramework("Tests.Service.ServiceTestFramework", "Tests")]

namespace Tests.Service
{
    /// <summary>
    /// xunit's own framework, which first puts the session library that Agent.exe.config maps the
    /// Windows session calls to beside the Agent assembly the runner loaded (it may be a shadow
    /// copy): Mono keeps a failed look-up of those calls for the rest of the run, so the library
    /// must be there before any service test starts the service.
    /// </summary>
    public class ServiceTestFramework : XunitTestFramework
    {
        public ServiceTestFramework(IMessageSink messageSink)
            : base(messageSink)
        {
            string library = Path.Combine(Path.GetDirectoryName(typeof(ListenerConfig).Assembly.Location), "libwin32.so");
            if (!File.Exists(library))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libwin32.so"), library);
        }
    }
}
