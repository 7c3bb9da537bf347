using System.Runtime.InteropServices;

// Replication identifies each registered assembly by this Guid.
[assembly: Guid("0DD5C7BD-E01C-43B0-B9B0-5C4CBF454329")]
