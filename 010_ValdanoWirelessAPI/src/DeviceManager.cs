/*
 * A replicated client-side manager whose shown code only tracks disposal, setting a flag on the
 * first disposing call before handing disposal to its base.
 */
using Valdano.Wireless.Core;
using Valdano.Replication;

namespace Valdano.Wireless.API
{
  [ReplicationClientItem()]
  public sealed class DeviceManager : RemoteManager
  {
    private volatile bool _alreadyDisposed;
    protected override void Dispose(bool isDisposing)
    {
      if (!_alreadyDisposed)
      {
        if (isDisposing)
        {
          _alreadyDisposed = true;

        }
      }
      base.Dispose(isDisposing);
    }
  }
}
