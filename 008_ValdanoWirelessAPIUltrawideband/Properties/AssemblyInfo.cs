using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Replication identifies each registered assembly by this Guid.
[assembly: Guid("FA38820B-435F-4384-BF54-91233084A4CD")]

// The service plug-in builds its server classes on the internal members of these types.
[assembly: InternalsVisibleTo("Valdano.Wireless.SDK.Ultrawideband")]
