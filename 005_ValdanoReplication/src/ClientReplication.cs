/*
 * Runs the client side of replication. Start checks that a name, a guid and an IPC method are set.
 * It then hooks the manager's item-list event and outgoing callbacks, opens a channel of the
 * chosen kind, announces the local replication guids and asks the server for all objects. Incoming
 * payloads are turned back into messages: unsolicited events create, destroy or update local items
 * or report registration, and event-raise messages fire an event on a local item. Method
 * invocations raised by hooked items become request messages, sent either blocking or
 * fire-and-forget. The static Started, ClientGuid and ClientName fields are shared by every
 * caller, and Stop removes the same hooks that Start added.
 */
using System;
using System.Runtime.Remoting;

using Valdano.IPC;

using Valdano.Utility.Log;
using System.Runtime.Remoting.Lifetime;

namespace Valdano.Replication
{
    public static class ClientReplication
    {
        /// <summary>
        /// Set only after the channel opens and both startup messages have been sent, and cleared
        /// only when the channel's Stop succeeds. It keeps a second Start from subscribing every
        /// handler twice.
        /// </summary>
        private static bool Started = false;

        /// <summary>
        /// Set by RegisterClient and handed to the channel's Start; while it is Guid.Empty, Start
        /// throws.
        /// </summary>
        private static Guid ClientGuid = Guid.Empty;       

        /// <summary>
        /// Set by RegisterClient together with ClientGuid; while it is null or empty, Start throws.
        /// </summary>
        private static string ClientName = String.Empty;
        
        /// <summary>
        /// This event is fired when the client registers
        /// </summary>
        public static event EventHandler ClientRegistered;
        
        /// <summary>
        /// This event is fired when there is a connection error with the server
        /// </summary>
        public static event EventHandler ClientConnectionError;

        /// <summary>
        /// Opens the client channel and starts the client replication.
        /// </summary>
        /// <returns></returns>
        public static bool Start()
        {
            // RegisterClient must run first; for example RegisterClient("", someGuid) followed by
            // Start throws here.
            if (String.IsNullOrEmpty(ClientName) || ClientGuid == Guid.Empty)
            {
                throw new Exception("Client Guid and Name must first be set.");
            }

            // This check comes before the Started test, so it throws even on a repeated call if
            // the method has since been set to Invalid.
            if (ReplicationManager.IpcMethod == ReplicationIpc.Invalid)
            {
                throw new Exception("A Valid Ipc Method mustve been set");
            }

            Logging.Add("ClientReplication.Start: Starting...", MessageLevel.Informational);

            if (!Started)
            {
                // Subscribed before the channel opens, so that Added notifications raised once
                // traffic starts attach baseItem_OnInvoke to the new items.
                ReplicationManager.InternalReplicatedItemsUpdate += new EventHandler<ReplicationReplicatedItemsUpdated>(ReplicationManager_ReplicatedItemsUpdate);

                // Routes the manager's outgoing callbacks: cached property sets go to
                // SendCachedPropertyUpdate and list changes go to
                // SendReplicatedListItemUpdatedEvent. The middle slot is left null, and both Stop
                // and the failure path below reset all three slots to null.
                ReplicationManager.InitializeDelegates(
                                                        new PropertySetDelegate(SendCachedPropertyUpdate),
                                                        null,
                                                        new ReplicatedListItemUpdatedDelegate(SendReplicatedListItemUpdatedEvent)
                                                        );

                // NamedPipes creates a ClientChannel, TcpSocket creates a ClientTcpChannel and
                // IpcChannel throws NotSupportedException.
                if (ReplicationManager.IpcMethod == ReplicationIpc.NamedPipes)
                {
                    WiCenterRemoting.CreateClientChannel(typeof(ClientChannel));
                }
                else if (ReplicationManager.IpcMethod == ReplicationIpc.TcpSocket)
                {
                    WiCenterRemoting.CreateClientChannel(typeof(ClientTcpChannel));
                }
                else if (ReplicationManager.IpcMethod == ReplicationIpc.IpcChannel)
                {
                    throw new NotSupportedException();
                }

                // Attached before the channel's Start so that messages and errors arriving right
                // after it opens reach these handlers.
                WiCenterRemoting.ClientChannel.WiCenterMessageRecieved += new EventHandler<IpcMessageRecievedEventArgs>(ActiveChannel_WiCenterMessageRecieved);
                WiCenterRemoting.ClientChannel.ConnectionError += new EventHandler(ActiveChannel_ClientPipeConnectionError);

                // The registered guid and name identify this client on the channel.
                if (WiCenterRemoting.ClientChannel.Start(ClientGuid, ClientName))
                {
                    Logging.Add("ClientReplication.Start: Started - IPC Channel is open.", MessageLevel.Informational);

                    // The local guid list goes out before the request for all objects, and Started
                    // becomes true only after both sends.
                    SendClientReplicationGuidList();

                    SendRequestForAllReplicatedItems();

                    Started = true;

                    return true;
                }
                else
                {
                    Logging.Add("ClientReplication.Start: FAILED to start - channel was unable to be opened", MessageLevel.Error);

                    // Undoes every hook added above and destroys the channel, leaving Started
                    // false so that Start can be retried. A freshly created delegate removes the
                    // earlier one because delegates compare equal when their target and method
                    // match.
                    ReplicationManager.InternalReplicatedItemsUpdate -= new EventHandler<ReplicationReplicatedItemsUpdated>(ReplicationManager_ReplicatedItemsUpdate);
                    WiCenterRemoting.ClientChannel.WiCenterMessageRecieved -= new EventHandler<IpcMessageRecievedEventArgs>(ActiveChannel_WiCenterMessageRecieved);
                    WiCenterRemoting.ClientChannel.ConnectionError -= new EventHandler(ActiveChannel_ClientPipeConnectionError);
                    ReplicationManager.InitializeDelegates(null, null, null);
                    WiCenterRemoting.DestroyClientChannel();
                }
            }
            else
            {
                Logging.Add("ClientReplication.Start: could not be started - because it's already open", MessageLevel.Warning);
            }

            // Reached both when replication was already started and when the channel failed to
            // open.
            return false;
        }

        /// <summary>
        /// Stops the client replication and closes the client channel.
        /// </summary>
        public static bool Stop()
        {
            Logging.Add("ClientReplication.Stop: Starting...", MessageLevel.Informational);

            if (Started)
            {
                // Hooks are removed before the channel is stopped so that no further messages or
                // callbacks are routed here during teardown.
                ReplicationManager.InternalReplicatedItemsUpdate -= new EventHandler<ReplicationReplicatedItemsUpdated>(ReplicationManager_ReplicatedItemsUpdate);

                WiCenterRemoting.ClientChannel.WiCenterMessageRecieved -= new EventHandler<IpcMessageRecievedEventArgs>(ActiveChannel_WiCenterMessageRecieved);
                WiCenterRemoting.ClientChannel.ConnectionError -= new EventHandler(ActiveChannel_ClientPipeConnectionError);
                ReplicationManager.InitializeDelegates(null, null, null);

                // If the channel refuses to stop, it is not destroyed and Started stays true. A
                // later Stop can then try again, while Start keeps reporting that replication is
                // already open.
                if (WiCenterRemoting.ClientChannel.Stop())
                {
                    WiCenterRemoting.DestroyClientChannel();
                    Started = false;
                }
                else
                {
                    Logging.Add("ClientReplication.Stop: Failed to stop ClientChannel.", Valdano.Utility.Log.MessageLevel.Error);
                }

                // Returns true whenever replication was started, whatever the channel's Stop
                // returned; that failure appears only in the log.
                return true;
            }
            else
            {

                Logging.Add("ClientReplication.Stop: Failed to stop ClientReplication - it was not started", MessageLevel.Warning);
            }

            return false;
        }

        /// <summary>
        /// This registers the identifier that identifies this instance of the client
        /// on a particular IPC channel.
        /// </summary>
        /// <param name="clientName"></param>
        /// <param name="clientGuid"></param>
        public static void RegisterClient(string clientName, Guid clientGuid)
        {         
            // Only stores the values without validating them. They are read by the next Start, so
            // calling this while started does not change the open channel.
            ClientGuid = clientGuid;
            ClientName = clientName;            
        }

        #region Event Handling

        /// <summary>
        /// This event handler processes replication item updates.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void ReplicationManager_ReplicatedItemsUpdate(object sender, ReplicationReplicatedItemsUpdated e)
        {
            // Added attaches the invoke handler to the item and Removed detaches it; any other
            // update value is only logged.
            switch (e.ListUpdate)
            {
                case ReplicationListUpdate.Added:
                    HandleReplicationItemCreation(e.BaseItem);
                    break;
                case ReplicationListUpdate.Removed:
                    HandleReplicationItemDestroy(e.BaseItem);
                    break;
                default:
                    Logging.Add(String.Format("ClientReplication.ReplicationManager_ReplicatedItemsUpdate: Unhandled Message: {0}", e.ListUpdate), MessageLevel.Warning);
                    break;
            }
        }

        /// <summary>
        /// Handles the events when messages are recieved from 
        /// the wicenter server
        /// </summary>
        /// <param name="e"></param>
        private static void ActiveChannel_WiCenterMessageRecieved(object sender, IpcMessageRecievedEventArgs e)
        {
            byte[] buffer = null;
            
            // Any exception thrown while deserializing or dispatching is logged here rather than
            // raised back into the channel's event.
            try
            {
                // get the message as an array
                buffer = e.Message.Payload;

                // The message is disposed when dispatch returns, so handlers must not keep
                // references to it.
                using (IReplicationMessage message = ReplicationMessageHelper.BytesToMessage(ref buffer))
                {
                    if (message is ReplicationUnsolicitedEventClass)
                    {
                        ProcessWiCenterMessage(message as ReplicationUnsolicitedEventClass);
                    }
                    else if (message is ReplicationEventRaiseClass)
                    {
                        HandleEventRaise(message as ReplicationEventRaiseClass);
                    }
                    else
                    {
                        Logging.Add(String.Format("ClientReplication.ActiveChannel_WiCenterMessageRecieved: Unhandled Message Type: {0}", message), MessageLevel.Warning);
                    }
                }
            }
            catch (Exception exception)
            {
                Logging.Add(exception);
            }
        }

        /// <summary>
        /// This event handler processes requests from replication items
        /// into method calls and such.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void baseItem_OnInvoke(object sender, ReplicationInvokeRequest e)
        {
            // The returned value is discarded here. For blocking calls the result reaches the
            // caller through e.ReturnObject and e.TimedOut instead.
            SendMethodInvocationRequest(e);
        }

        /// <summary>
        /// This event handler handles errors from within the wicenter client
        /// pipe.
        /// Invoke the connection error here.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void ActiveChannel_ClientPipeConnectionError(object sender, EventArgs e)
        {
            // Only logs the error and forwards it to subscribers; Started and the channel are left
            // unchanged.
            Logging.Add("ClientReplication.ActiveChannel_ClientPipeConnectionError", MessageLevel.Warning);

            if (ClientConnectionError != null)
            {
                ClientConnectionError(sender, e);
            }
        }
        #endregion

        #region Message Handling
		#region Send Messages

        /// <summary>
        /// Sends the item and its new index as a two-element parameter array, so a move to index 3
        /// sends { item, 3 }. No reply is requested.
        /// </summary>
        private static void SendReplicatedListItemIndexUpdated(Guid itemGuid, Guid enumIdentifier, int propertyEnum, Object itemAdded, int index)
        {
            using (ReplicationRequestClass request = new ReplicationRequestClass(ReplicationMessageEvent.ReplicatedListItemIndexUpdate))
            {
                request.EnumGuid = enumIdentifier;
                request.MemberId = propertyEnum;
                request.ItemGuid = itemGuid;
                request.ReturnExpected = false;
                request.SetParameters(new object[] { itemAdded, index });
                SendAsyncMessage(request);
            }
        }

        /// <summary>
        /// This function sends a message to the server notifying it of a replicated list
        ///  item added event.
        /// </summary>
        /// <param name="itemGuid"></param>
        /// <param name="enumIdentifier"></param>
        /// <param name="propertyEnum"></param>
        /// <param name="itemAdded"></param>
        private static void SendReplicatedListItemAdded(Guid itemGuid, Guid enumIdentifier, int propertyEnum, Object itemAdded)
        {
            // Same shape as the index update, but with a single parameter, the added item.
            using (ReplicationRequestClass request = new ReplicationRequestClass(ReplicationMessageEvent.ReplicatedListItemAdded))
            {
                request.EnumGuid = enumIdentifier;
                request.MemberId = propertyEnum;
                request.ItemGuid = itemGuid;
                request.ReturnExpected = false;
                request.SetParameters(new object[] { itemAdded });
                
                SendAsyncMessage(request);
            }
        }

        /// <summary>
        /// This function sends a message to the server notifying it of a replicated list
        ///  item removed event.
        /// </summary>
        /// <param name="itemGuid"></param>
        /// <param name="enumIdentifier"></param>
        /// <param name="propertyEnum"></param>
        /// <param name="itemRemoved"></param>
        private static void SendReplicatedListItemRemoved(Guid itemGuid, Guid enumIdentifier, int propertyEnum, Object itemRemoved)
        {
            // Same shape as the add message, carrying the removed item instead.
            using (ReplicationRequestClass request = new ReplicationRequestClass(ReplicationMessageEvent.ReplicatedListItemRemoved))
            {
                request.EnumGuid = enumIdentifier;
                request.MemberId = propertyEnum;
                request.ItemGuid = itemGuid;
                request.ReturnExpected = false;
                request.SetParameters(new object[] { itemRemoved });
                SendAsyncMessage(request);
            }
        }

        /// <summary>
        /// This function sends a replicated list item updated event
        /// to the server.
        /// </summary>
        /// <param name="args"></param>
        private static void SendReplicatedListItemUpdatedEvent(Guid itemGuid, Guid enumIdentifer, int propertyEnum, ReplicatedListEventArgs args)
        {
            // Update values other than these three send nothing.
            if (args.Update == ReplicatedListUpdateEnum.ItemAdded)
            {
                SendReplicatedListItemAdded(itemGuid, enumIdentifer, propertyEnum, args.Item);
            }
            else if (args.Update == ReplicatedListUpdateEnum.ItemRemoved)
            {
                SendReplicatedListItemRemoved(itemGuid, enumIdentifer, propertyEnum, args.Item);
            }
            else if (args.Update == ReplicatedListUpdateEnum.ItemIndexUpdated)
            {
                SendReplicatedListItemIndexUpdated(itemGuid, enumIdentifer, propertyEnum, args.Item, args.Index);
            }
        }

        /// <summary>
        /// This function sends a property update event to the server, for properties with the
        /// cached attribute.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="enumIdentifer"></param>
        /// <param name="propertyEnum"></param>
        /// <param name="updatedValue"></param>
        private static void SendCachedPropertyUpdate(ReplicationBase item, Guid enumIdentifer, int propertyEnum, object updatedValue)
        {
            // Reads item.Guid, so item must not be null. The message is disposed once it has been
            // handed to the channel.
            using (ReplicationClientPropertyUpdateMessageClass cachedPropertyUpdate = new ReplicationClientPropertyUpdateMessageClass(item.Guid, enumIdentifer, propertyEnum, updatedValue))
            {
                SendAsyncMessage(cachedPropertyUpdate);
            }
        }
        /// <summary>
        /// This function sends a request for all replicated items to the server.
        /// </summary>
        private static void SendRequestForAllReplicatedItems()
        {
            // Only the event kind is set, and the message is sent without waiting for a reply.
            using (ReplicationRequestClass request = new ReplicationRequestClass(ReplicationMessageEvent.RequestAllObjects))
            {
                SendAsyncMessage(request);
            }
        }

        /// <summary>
        /// This function sends a method or property invocation request to the server,
        /// blocking for the response when the call is forced to block.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static Object SendMethodInvocationRequest(ReplicationInvokeRequest e)
        {
            // A null item is rejected before any message is built or sent.
            if (e.BaseObject == null)
            {
                throw new ArgumentNullException("The given item was null.");
            }

            Object returnObject = null;

            //conver the request to a replicationMessageType.
            ReplicationMessageEvent messageEvent;

            // Every request value other than PropertySet and PropertyGet, including unknown ones,
            // is sent as a Method message.
            switch (e.Request)
            {
                case ReplicationInvocationRequest.PropertySet:
                    {
                        messageEvent = ReplicationMessageEvent.PropertySet;
                        break;
                    }
                case ReplicationInvocationRequest.PropertyGet:
                    {
                        messageEvent = ReplicationMessageEvent.PropertyGet;
                        break;
                    }
                case ReplicationInvocationRequest.Method:
                default:
                    {
                        messageEvent = ReplicationMessageEvent.Method;
                        break;
                    }
            }

            using (ReplicationRequestClass request = new ReplicationRequestClass(messageEvent))
            {
                // Convert.ToInt32 takes the enum's underlying number; for example, a member whose
                // value is 5 gives MemberId 5.
                request.MemberId = Convert.ToInt32(e.MethodEnum);
                request.EnumGuid = e.EnumGuidIdentifier;
                request.ItemGuid = e.BaseObject.Guid;
                request.SetParameters(e.Parameters);

                // A blocking call waits for the reply. On success, ResponseObject is converted to
                // e.ReturnType and stored in e.ReturnObject, and the response is disposed. When
                // the send succeeds but yields no ReplicationResponseClass, the result stays null
                // and TimedOut stays false.
                if (e.ForceBlocking)
                {
                    //
                    // The call is blocking - send it and wait for the response.
                    //
                    ReplicationResponseClass response = null;

                    request.ReturnExpected = true;

                    if (SendSyncMessage(request, ref response))
                    {
                        if (response != null)
                        {
                            returnObject = response.ResponseObject.ToObject(e.ReturnType);
                            e.ReturnObject = returnObject;

                            response.Dispose();
                            response = null;
                        }
                    }
                    else
                    {
                        // Set only when SendSyncMessage returns false, which also happens when no
                        // channel exists.
                        e.TimedOut = true;
                    }
                }

                else
                {
                    //
                    // The call is non-blocking - so send it here
                    //
                    request.ReturnExpected = false;
                    // A non-blocking call always returns null to the caller.
                    SendAsyncMessage(request);
                }
                
            }
            return returnObject;
        }

        /// <summary>
        /// This function logs the announcement of an item.
        /// </summary>
        /// <param name="itemGuid"></param>
        private static void RegisterItem(Guid itemGuid)
        {
            // The lookup serves only to log an error for an unknown guid; the informational
            // announce line is written in both cases.
            ReplicationBase item;
            if (ReplicationManager.TryGetItem(itemGuid, out item) == false)
            {
                Logging.Add($"ClientReplication.RegisterItem: Attempted to announce an object '{itemGuid.ToString()}', which we don't know of.", MessageLevel.Error);
            }
            Logging.Add($"ClientReplication.RegisterItem: Announcing object '{itemGuid.ToString()}' to the client world.", MessageLevel.Informational);
        }

        /// <summary>
        /// This sends a guid list to the server.
        /// </summary>
        private static void SendClientReplicationGuidList()
        {
            // Sends one async registration message per guid, so an empty list sends nothing.
            foreach (Guid guid in ReplicationManager.GetAllReplicationGuids())
            {
                using (ReplicationRegisterGuidMessageClass msg = new ReplicationRegisterGuidMessageClass(guid))
                {
                    SendAsyncMessage(msg);
                }
            }
        }
		#endregion

        /// <summary>
        /// Returns false when there is no channel or the channel's send fails. It returns true
        /// after any successful send, even when the reply is missing or is not a
        /// ReplicationResponseClass; response is null in that case.
        /// </summary>
        private static bool SendSyncMessage(IReplicationMessage replicationMsg, ref ReplicationResponseClass response)
        {
            if (replicationMsg == null)
            {
                throw new ArgumentNullException("replicationMsg");
            }

            if (WiCenterRemoting.ClientChannel == null)
            {
                Logging.Add("ClientReplication.SendSyncMessage(): Client channel was not active.", MessageLevel.Warning);
				return false;
            }

            byte[] responseMsg	= null;
            IReplicationMessage returnMsg	= null;
            byte[] sendMessage = null;
            // Cleared before sending so that a caller never sees a response object left over from
            // an earlier call.
            response = null;

            sendMessage = ReplicationMessageHelper.MessageToBytes(replicationMsg);

            if (WiCenterRemoting.ClientChannel.SendSyncMessage(ref sendMessage, out responseMsg))
            {
                if (responseMsg != null)
                {
                    returnMsg = ReplicationMessageHelper.BytesToMessage(ref responseMsg);


                    if (returnMsg is ReplicationResponseClass)
                    {
                        response = returnMsg as ReplicationResponseClass;
                    }
                }                
                return true;
            }
			
			return false;
        }

        /// <summary>
        /// Sends an async message to the wicenter server
        /// </summary>
        /// <param name="replicationMsg"></param>
        private static void SendAsyncMessage(IReplicationMessage replicationMsg)
        {
            if (replicationMsg == null)
            {
                throw new ArgumentNullException("replicationMsg");
            }

            // With no channel the message is dropped and only a warning is logged; the caller is
            // not told.
            if (WiCenterRemoting.ClientChannel == null)
            {
                Logging.Add("ClientReplication.SendAsyncMessage: Client channel was not active.", MessageLevel.Warning);
                return;
            }

            byte[] sendMessage = ReplicationMessageHelper.MessageToBytes(replicationMsg);

            WiCenterRemoting.ClientChannel.SendAsyncMessage(ref sendMessage);
        }

        /// <summary>
        /// This function handles adding, removing or re-indexing an item of a replicated list
        /// keyed by enumerate Key and from object item.
        /// </summary>
        /// <param name="itemGuid"></param>
        /// <param name="enumIdentifier"></param>
        /// <param name="propertyEnumValue"></param>
        /// <param name="listItemBytes"></param>
        /// <param name="listUpdate"></param>
        /// <param name="index"></param>
        private static void HandleReplicationListUpdate(Guid itemGuid, Guid enumIdentifier, Int32 propertyEnumValue, byte[] listItemBytes, ReplicatedListUpdateEnum listUpdate, Int32 index)
        {
            // Resolves the item by guid and the enum type by its identifier guid, then maps the
            // raw number to that enum. For example, a value of 2 becomes the member whose value is
            // 2, and the list operation matching listUpdate is applied.
            Enum propertyEnum = null;
            Type enumType = null;
            ReplicationBase item = null;

            try
            {
                item    = ReplicationManager.GetItem(itemGuid);
                enumType = ReplicationManager.GetEnumType(enumIdentifier);

                // An unknown item or enum guid throws, and the catch below logs it with the item
                // guid and swallows it.
                if (item == null || enumType == null)
                {
                    throw new Exception("Invalid parameters");
                }

                propertyEnum = (Enum)Enum.ToObject(enumType, propertyEnumValue);

                if (listUpdate == ReplicatedListUpdateEnum.ItemAdded)
                {
                    item.AddItemToList(propertyEnum, listItemBytes, false);
                }
                else if (listUpdate == ReplicatedListUpdateEnum.ItemRemoved)
                {
                    item.RemoveItemFromList(propertyEnum, listItemBytes, false);
                }
                else if (listUpdate == ReplicatedListUpdateEnum.ItemIndexUpdated)
                {
                    item.UpdateReplicationListItemIndex(propertyEnum, listItemBytes, index, false);
                }
                else
                {
                    throw new Exception("Invalid list update");
                }
            }
            catch (Exception e)
            {
                Logging.Add(String.Format("ClientReplication.HandleReplicationListUpdate: Failed to add an item to the replicated list: {0}", itemGuid), MessageLevel.Warning);
                Logging.Add(e);
                return;
            }
        }

        /// <summary>
        /// This function handles the creation message from the WiCenter Server
        /// </summary>
        /// <param name="itemGuid"></param>
        /// <param name="itemTypeGuid"></param>
        private static void HandleCreateItem(Guid itemGuid, Guid itemTypeGuid)
        {
            Type itemType = null;

            Logging.Add("Creating client item", MessageLevel.Informational);
            Logging.Add(String.Format("Item Type Guid: {0}", itemTypeGuid), MessageLevel.Informational);
            Logging.Add(String.Format("Item Guid     : {0}", itemGuid), MessageLevel.Informational);

            try
            {
                // Empty guids are rejected before any type lookup, and every failure is logged
                // rather than passed to the message handler.
                if (itemGuid == Guid.Empty || itemTypeGuid == Guid.Empty)
                {
                    throw new Exception("Guids must contain real values.");
                }

                itemType = ReplicationManager.GetDefinedType(itemTypeGuid);

                Logging.Add(String.Format("Item Type    : {0}", itemType), MessageLevel.Informational);

                // The new instance takes the server's item guid, so later messages that address
                // that guid find it.
                ReplicationManager.ReplicationItemCreateInstance(itemType, itemGuid);
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
        }

        /// <summary>
        /// Performs the handling of an event from the wicenter server
        /// raising a client's event...
        /// </summary>
        /// <param name="msg"></param>
        private static void HandleEventRaise(ReplicationEventRaiseClass msg)
        {
            ReplicationEventArgs args           = null;
            ReplicationBase item                = null;
            Delegate eventDelegate              = null;
            // Cleared by each missing piece and by any exception, so that every missing piece is
            // logged before the decision below.
            Boolean ok                          = true;

            try
            {
                Logging.Add("ClientReplication: HandleEventRaise: Starting...", MessageLevel.Informational);
                Logging.Add(String.Format("EnumIdentifier: {0}", msg.EnumIdentifier), MessageLevel.Informational);
                Logging.Add(String.Format("EnumValue     : {0}", msg.EnumValue), MessageLevel.Informational);
                Logging.Add(String.Format("EventArgsGuid : {0}", msg.EventArgsGuid), MessageLevel.Informational);
                Logging.Add(String.Format("ItemGuid      : {0}", msg.ItemGuid), MessageLevel.Informational);
                
                ReplicationManager.GetItemEventArgs
                    (
                        msg.ItemGuid,
                        msg.EnumIdentifier,
                        msg.EnumValue,
                        msg.EventArgsGuid,
                        out args,
                        out item,
                        out eventDelegate
                    );

                if (item == null)
                {
                    ok = false;
                    Logging.Add("ClientReplication: HandleEventRaise: Error Event Item was not returned.", MessageLevel.Error);
                }

                if (args == null)
                {
                    ok = false;
                    Logging.Add("ClientReplication: HandleEventRaise: Error event args were not returned.", MessageLevel.Error);
                }

                if (eventDelegate == null)
                {
                    ok = false;
                    Logging.Add("ClientReplication: HandleEventRaise: Error event delegate was not returned", MessageLevel.Error);
                }
            }
            catch (Exception e)
            {
                ok = false;
                Logging.Add(e);
            }

            // The event fires only when the item, the args and the delegate were all returned.
            // SendEvent sits outside the try, so its exceptions reach the catch in
            // ActiveChannel_WiCenterMessageRecieved.
            if (ok == true)
            {
                Logging.Add("ClientReplication: HandleEventRaise: Sending Event", MessageLevel.Informational);
                ReplicationManager.SendEvent(eventDelegate, new object[] { item, args });                
            }
            else
            {
                Logging.Add("ClientReplication: HandleEventRaise: Cannot Send Event", MessageLevel.Error);
            }
        }

        /// <summary>
        /// Handles adding and subscribing to the methodRequest event
        /// </summary>
        /// <param name="baseItem"></param>
        private static void HandleReplicationItemCreation(ReplicationBase baseItem)
        {
            // A null item throws back into whoever raised InternalReplicatedItemsUpdate.
            if (baseItem == null)
            {
                throw new ArgumentNullException("baseItem");
            }
            // A second Added for the same item attaches a second handler, so each invocation would
            // be sent twice. Each Removed detaches one handler.
            baseItem.OnMethodInvoke += new EventHandler<ReplicationInvokeRequest>(baseItem_OnInvoke);
        }

        /// <summary>
        /// Handles removing and unsubscribing from the methodRequest event
        /// </summary>
        /// <param name="baseItem"></param>
        private static void HandleReplicationItemDestroy(ReplicationBase baseItem)
        {
            if (baseItem == null)
            {
                throw new ArgumentNullException("baseItem");
            }
            baseItem.OnMethodInvoke -= new EventHandler<ReplicationInvokeRequest>(baseItem_OnInvoke);
        }
        /// <summary>
        /// This processes a message from the WiCenter Client Channel
        /// </summary>
        /// <param name="msg"></param>
        private static void ProcessWiCenterMessage(ReplicationUnsolicitedEventClass msg)
        {

            switch (msg.Event)
            {
                case ReplicationMessageEvent.ItemComplete:
                    RegisterItem(msg.ItemGuid);
                    break;
                case ReplicationMessageEvent.RegistrationComplete:
                    Logging.Add("ClientReplication.ProcessWiCenterMessage: Registration completed message.", MessageLevel.Informational);
                    if (ClientRegistered != null)
                    {
                        // The registration event is raised with a null sender.
                        ClientRegistered( (object)null, EventArgs.Empty);
                    }
                    break;
                case ReplicationMessageEvent.Create:
                    HandleCreateItem(msg.ItemGuid, msg.ItemTypeGuid);
                    break;
                case ReplicationMessageEvent.Destroy:
                    // An unknown guid is ignored. The local item is disposed, and any exception
                    // from the lookup or the dispose is logged with the guid.
                    try
                    {
                        ReplicationBase baseObject = ReplicationManager.GetItem(msg.ItemGuid);

                        if (baseObject != null)
                        {
                            baseObject.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.Add(String.Format("ClientReplication.ProcessWiCenterMessage: DestroyEvent Failed to kill item: {0}", msg.ItemGuid), MessageLevel.Warning);
                        Logging.Add(e);
                    }
                    break;
                case ReplicationMessageEvent.UpdateField:
                    // The raw value bytes are passed to the manager, which resolves the item and
                    // the property enum.
                    ReplicationManager.UpdateItemProperty(msg.ItemGuid, msg.EnumIdentifier, msg.EnumId, msg.ObjectBytes);
                    break;                
                case ReplicationMessageEvent.ReplicatedListItemRemoved:
                    // Add and remove messages carry no index, so 0 is passed.
                    HandleReplicationListUpdate(msg.ItemGuid, msg.EnumIdentifier, msg.EnumId, msg.ObjectBytes, ReplicatedListUpdateEnum.ItemRemoved, 0);
                    break;
                case ReplicationMessageEvent.ReplicatedListItemAdded:
                    HandleReplicationListUpdate(msg.ItemGuid, msg.EnumIdentifier, msg.EnumId, msg.ObjectBytes, ReplicatedListUpdateEnum.ItemAdded, 0);
                    break;
                case ReplicationMessageEvent.ReplicatedListItemIndexUpdate:
                    // For index updates the message's MessageId carries the new index.
                    HandleReplicationListUpdate(msg.ItemGuid, msg.EnumIdentifier, msg.EnumId, msg.ObjectBytes, ReplicatedListUpdateEnum.ItemIndexUpdated, msg.MessageId);
                    break;
                default:
                    Logging.Add(String.Format("ClientReplication.ProcessWiCenterMessage: Unhandled Message: {0}", msg.Event), MessageLevel.Warning);
                    break;
            }
        }
        #endregion
    }
}
