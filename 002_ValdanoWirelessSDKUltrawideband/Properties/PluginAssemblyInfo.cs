using System.Runtime.CompilerServices;
using Valdano.Replication;
using Valdano.Wireless.API.Ultrawideband;

// The service loads this assembly as a plug-in; replication parses the client assembly (008),
// named here by one of its types, before this one.
[assembly: ReplicationServerAssembly(typeof(UltrawidebandAdapterManager))]

// The tests drive the device classes, which are internal.
[assembly: InternalsVisibleTo("Valdano.Tests")]
