/*
 * Each method tests OnClient. On a client it hands its Methods member and arguments to Invoke; on
 * the server it does the work itself. What clients observe is therefore the server's property
 * changes, list additions and raised events.
 */
using System.Diagnostics;
using Valdano.Replication;

namespace Valdano.Tests.ReplicationPeer
{
    /// <summary>
    /// The replicated item of the tests; one class serves both ends. Its methods run on the
    /// server: on a client they only invoke the server.
    /// </summary>
    [ReplicationItem("a8b14763-0cf6-4541-b463-28ff088cbcbe")]
    [ReplicationServerItem]
    [ReplicationClientItem]
    public class PeerItem : ReplicationBase
    {
        [ReplicationIdentifier("cb97e7c8-92e2-4474-a9e8-b00a55329802")]
        public enum Properties { Name, Items }

        [ReplicationIdentifier("99778843-0bc8-4d90-8c7d-e04e6b8c2bad")]
        public enum Methods { ServerProcessId, Spawn, Rename, Fire }

        [ReplicationIdentifier("3d06123c-e720-45fd-897a-757489d63110")]
        public enum Events { Fired }

        [ReplicationProperty(Properties.Name)]
        public string Name
        {
            get { return GetProperty<string>(Properties.Name); }
            set { SetProperty(Properties.Name, value); }
        }

        [ReplicationProperty(Properties.Items)]
        public ReplicatedList<PeerItem> Items
        {
            get { return GetProperty<ReplicatedList<PeerItem>>(Properties.Items); }
        }

        [ReplicationEvent(Events.Fired)]
        public event ReplicationEventHandler<PeerEventArgs> Fired;

        static bool OnClient
        {
            // Reads the endpoint this process registered with ReplicationManager, so the same
            // object forwards calls in a client process and acts in the server process.
            get { return ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Client; }
        }

        [ReplicationMethod(Methods.ServerProcessId)]
        public int ServerProcessId()
        {
            // On a client the int comes back from the server's run of this method, so tests get
            // the server's process id, not their own.
            return OnClient ? Invoke<int>(Methods.ServerProcessId) : Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// Makes a new item with the name and adds it to Items.
        /// </summary>
        [ReplicationMethod(Methods.Spawn)]
        public void Spawn(string name)
        {
            if (OnClient)
            {
                Invoke(Methods.Spawn, name);
                return;
            }
            // The new item is built on the server and added to the host's replicated Items list,
            // which is how clients come to see it.
            PeerItem item = new PeerItem();
            item.Name = name;
            Items.Add(item);
        }

        [ReplicationMethod(Methods.Rename)]
        public void Rename(string name)
        {
            // Only the server assigns Name; a client sees the new value once replication delivers
            // it.
            if (OnClient) Invoke(Methods.Rename, name);
            else Name = name;
        }

        [ReplicationMethod(Methods.Fire)]
        public void Fire(string text)
        {
            if (OnClient)
            {
                Invoke(Methods.Fire, text);
                return;
            }
            PeerEventArgs args = new PeerEventArgs();
            args.Text = text;
            // The event is raised through the base class by its Events id, with the text carried
            // in the args' replicated property.
            RaiseEvent(Events.Fired, args);
        }
    }
}
