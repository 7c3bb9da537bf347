using System.Runtime.InteropServices;

// Replication identifies each registered assembly by this Guid.
[assembly: Guid("4C4BB858-90D3-4D4B-A677-4A64FFEF3AE9")]
