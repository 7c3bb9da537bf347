using System.Runtime.InteropServices;

// Replication identifies each registered assembly by this Guid.
[assembly: Guid("4565593E-A8FD-4A31-8133-F0A7EAA42674")]
