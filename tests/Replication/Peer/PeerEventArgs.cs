/*
 * The Fired event's payload; its one Text property is kept in and read from the replication base's
 * property store under Properties.Text.
 */
using Valdano.Replication;

namespace Valdano.Tests.ReplicationPeer
{
    [ReplicationItem("f624f34c-f2ef-4739-b1d9-a99bc1861cbd")]
    [ReplicationServerItem]
    [ReplicationClientItem]
    public class PeerEventArgs : ReplicationEventArgs
    {
        [ReplicationIdentifier("6bcae889-1229-4902-b630-5b2a9f716e38")]
        public enum Properties { Text }

        [ReplicationProperty(Properties.Text)]
        public string Text
        {
            get { return GetProperty<string>(Properties.Text); }
            set { SetProperty(Properties.Text, value); }
        }
    }
}
