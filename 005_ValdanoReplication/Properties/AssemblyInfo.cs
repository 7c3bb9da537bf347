using System.Runtime.CompilerServices;

// The shared wireless types set their replicated properties through internal members of ReplicationBase.
[assembly: InternalsVisibleTo("Valdano.Wireless.Core")]
[assembly: InternalsVisibleTo("Valdano.Wireless.API.Ultrawideband")]
