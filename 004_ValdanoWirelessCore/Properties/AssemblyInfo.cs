using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Replication identifies each registered assembly by this Guid.
[assembly: Guid("2EE47E37-AC57-4934-85E4-9B6794C14374")]

// The service side sets internal state of the shared wireless types.
[assembly: InternalsVisibleTo("Valdano.Wireless.SDK")]
[assembly: InternalsVisibleTo("Valdano.Wireless.SDK.Ultrawideband")]
[assembly: InternalsVisibleTo("Valdano.Tests")]
