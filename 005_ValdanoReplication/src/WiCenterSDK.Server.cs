/*
 * Keeps connected IPC clients in step with the server's replicated objects, and carries their
 * requests back into those objects. Start hooks this class's broadcast methods into
 * ReplicationManager and opens the server channel chosen by IpcMethod. Channel connect and
 * disconnect events keep ConnectedClients, keyed by client Guid, up to date. Incoming payloads are
 * decoded and routed by kind: property get or set, method invoke, list changes, full-sync
 * requests, type-Guid registrations and client property updates. Each outgoing change is sent to
 * every client while the ConnectedClients lock is held. A per-client overload then drops items
 * whose type Guid that client has not registered. Start must come before Stop, and broadcasts made
 * while stopped only log a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using Valdano.IPC;
using Valdano.Utility.Log;

namespace Valdano.Replication
{
	internal static class ServerReplication
	{
		/// <summary>
		/// Set true only after the server channel opens. Start and Stop use it as their guard, and
		/// every broadcast method returns early while it is false.
		/// </summary>
		static bool Started = false;
		/// <summary>
		/// Connected clients keyed by IpcClientInfo.ClientGuid. It is also the lock object for
		/// every fan-out loop. It is created in Start and set to null in Stop.
		/// </summary>
		static Dictionary<Guid, IpcClientInfo> ConnectedClients;

		static public bool Start()
		{
			if (!Started)
			{
				// Created before the channel handlers are wired, so a client that connects while
				// the channel starts can be added under the lock.
				ConnectedClients = new Dictionary<Guid, IpcClientInfo>();


				// From here on, ReplicationManager property sets, event raises and replicated-list
				// changes are routed into SendCachedPropertyUpdate, SendRaiseEvent and
				// ReplicatedListItemUpdatedEvent below.
				ReplicationManager.InitializeDelegates(new PropertySetDelegate(SendCachedPropertyUpdate), new EventRaiseDelegate(SendRaiseEvent), new ReplicatedListItemUpdatedDelegate(ReplicatedListItemUpdatedEvent));
				ReplicationManager.InternalReplicatedItemsUpdate += new EventHandler<ReplicationReplicatedItemsUpdated>(ReplicationManager_ReplicatedItemsUpdate);

				Logging.Add("Starting ServerReplication - Opening IPC channel", MessageLevel.Normal);
				// NamedPipes opens a ServerChannel and TcpSocket opens a ServerTcpChannel.
				// IpcChannel throws NotSupportedException before any channel handler is attached.
				// Any other value creates no channel here.
				if (ReplicationManager.IpcMethod == ReplicationIpc.NamedPipes)
				{
					Logging.Add("Creating a Named Pipe Server channel", MessageLevel.Normal);
					WiCenterRemoting.CreateServerChannel(typeof(ServerChannel));
				}
				else if (ReplicationManager.IpcMethod == ReplicationIpc.TcpSocket)
				{
					Logging.Add("Creating a TCP Server channel", MessageLevel.Normal);
					WiCenterRemoting.CreateServerChannel(typeof(ServerTcpChannel));
				}
				else if (ReplicationManager.IpcMethod == ReplicationIpc.IpcChannel)
				{
					throw new NotSupportedException("The IpcChannel replication method is not supported");
				}

				// Handlers are attached before ServerChannel.Start, so clients that connect as
				// soon as the channel opens are still recorded.
				WiCenterRemoting.ServerChannel.ClientConnected += new EventHandler(ActiveChannel_ClientConnected);
				WiCenterRemoting.ServerChannel.ClientDisconnected += new EventHandler(ActiveChannel_ClientDisconnected);
				WiCenterRemoting.ServerChannel.WiCenterMessageRecieved += new EventHandler<IpcMessageRecievedEventArgs>(ServerChannel_WiCenterMessageRecieved);

				// If the channel fails to open, Started stays false and the method falls through
				// to return false, as it also does when the class is already started.
				if (WiCenterRemoting.ServerChannel.Start())
				{
					Logging.Add("ServerReplication started - IPC channel is open.", MessageLevel.Normal);
					Started = true;
					return true;
				}
				else
				{
					Logging.Add("ServerReplication FAILED to start - channel was unable to be opened", MessageLevel.Error);
				}
			}
			else
			{
				Logging.Add("ServerReplication could not be started - it's already started", MessageLevel.Warning);
			}
			return false;
		}

		static public bool Stop()
		{
			if (Started)
			{
				Logging.Add("ServerReplication - Closing IPC Channel.",  MessageLevel.Normal);

				// Passing nulls detaches the three callbacks set in Start, so ReplicationManager
				// no longer drives the broadcasts.
				ReplicationManager.InitializeDelegates(null, null, null);
				// A freshly built delegate can unsubscribe the original handler because delegate
				// equality compares the target and the method, not the instance.
				ReplicationManager.InternalReplicatedItemsUpdate -= new EventHandler<ReplicationReplicatedItemsUpdated>(ReplicationManager_ReplicatedItemsUpdate);

				WiCenterRemoting.ServerChannel.ClientConnected -= new EventHandler(ActiveChannel_ClientConnected);
				WiCenterRemoting.ServerChannel.ClientDisconnected -= new EventHandler(ActiveChannel_ClientDisconnected);
				WiCenterRemoting.ServerChannel.WiCenterMessageRecieved -= new EventHandler<IpcMessageRecievedEventArgs>(ServerChannel_WiCenterMessageRecieved);

				// The server channel is destroyed before the client records are disposed.
				WiCenterRemoting.DestroyServerChannel();

				// Each client is disposed and the dictionary is emptied under its own lock. The
				// field is then cleared so that a later Start builds a fresh dictionary.
				lock (ConnectedClients)
				{
					foreach (IpcClientInfo ci in ConnectedClients.Values)
					{
						ci.Dispose();
					}
					ConnectedClients.Clear();
				}
				ConnectedClients = null;

				Started = false;
				return true;
			}
			else
			{
				Logging.Add("Failed to stop ServerReplication - it's not started", MessageLevel.Warning);
			}
			return false;
		}

		/// <summary>
		/// Only Added and Removed list changes reach clients: an add sends Create, the properties
		/// and ItemComplete, and a remove sends Destroy. Any other kind is only logged.
		/// </summary>
		static void ReplicationManager_ReplicatedItemsUpdate(object sender, ReplicationReplicatedItemsUpdated e)
		{
			switch (e.ListUpdate)
			{
				case ReplicationListUpdate.Added:
					HandleReplicationItemAdded(e.BaseItem);
					break;
				case ReplicationListUpdate.Removed:
					HandleReplicationItemRemoved(e.BaseItem);
					break;
				default:
					Logging.Add(String.Format("ServerReplication unhandled ReplicatedItemsUpdate: {0}", e.ListUpdate), MessageLevel.Warning);
					break;
			}
		}


		/// <summary>
		/// The sender is expected to be the IpcClientInfo of the client that left. Removal is by
		/// ClientGuid, and a Guid that is not present is ignored.
		/// </summary>
		static void ActiveChannel_ClientDisconnected(object sender, EventArgs e)
		{
			IpcClientInfo ci = sender as IpcClientInfo;
			Logging.Add(String.Format("Client Disconnected: {0}", ci.ChannelName) ,MessageLevel.Normal);
			lock (ConnectedClients)
			{
				if (ConnectedClients.ContainsKey(ci.ClientGuid))
				{
					ConnectedClients.Remove(ci.ClientGuid);
				}
			}
		}

		static void ActiveChannel_ClientConnected(object sender, EventArgs e)
		{
			IpcClientInfo ci = sender as IpcClientInfo;
			Logging.Add(String.Format("Client Connected: {0}", ci.ChannelName), MessageLevel.Normal);
			lock (ConnectedClients)
			{
				// If a client connects again with a Guid already present, the first IpcClientInfo
				// is kept and the new one is not stored.
				if (!ConnectedClients.ContainsKey(ci.ClientGuid))
				{
					ConnectedClients.Add(ci.ClientGuid, ci);
				}
			}
		}

		/// <summary>
		/// Handles messages entering the server from the clients
		/// 
		/// This is a fairly straight-forward handler.  Some messages are created
		/// as a response to a synchronous request, while others are handled for 
		/// kicking off other processes/threads that update properties and the like.
		/// </summary>
		/// <param name="sender">The channel that received the message</param>
		/// <param name="e">ClientInfo and message for the received message</param>
		static void ServerChannel_WiCenterMessageRecieved(object sender, IpcMessageRecievedEventArgs e)
		{
			// A message without ClientInfo throws to the channel that raised the event, before the
			// payload is decoded.
			if (e.ClientInfo == null)
				throw new ArgumentException("ClientInfo must be set");

			byte[] msg = e.Message.Payload;
			// The payload is turned into a typed message, and the using block disposes it after
			// dispatch. The is-checks below then pick the branch by the message's runtime type.
			using (IReplicationMessage message = ReplicationMessageHelper.BytesToMessage(ref msg))
			{

				if (message is ReplicationRequestClass)
				{
					ReplicationRequestClass request = message as ReplicationRequestClass;
					Logging.Add(String.Format("WiCenterSDK.Server: Message Recieved - [Client: {0}] - [Call: {1}]", e.ClientInfo.ChannelName, request.Call.ToString()), MessageLevel.Normal);
					// Each request kind maps to one handler. Get, set and method calls also
					// receive the raw IpcMessage, because a synchronous reply must be sent against
					// it.
					switch (request.Call)
					{
						case ReplicationMessageEvent.RequestAllObjects:
							SendAllItemsToClient(e.ClientInfo);
							break;
						case ReplicationMessageEvent.Method:
							HandleMethodInvokeCall(e.ClientInfo, request, e.Message.IpcMessage);
							break;
						case ReplicationMessageEvent.PropertySet:
							HandlePropertySetCall(e.ClientInfo, request, e.Message.IpcMessage);
							break;
						case ReplicationMessageEvent.PropertyGet:
							HandlePropertyGetCall(e.ClientInfo, request, e.Message.IpcMessage);
							break;
						case ReplicationMessageEvent.ReplicatedListItemAdded:
							HandleListItemAddedMessage(e.ClientInfo, request);
							break;
						case ReplicationMessageEvent.ReplicatedListItemRemoved:
							HandleListItemRemovedMessage(e.ClientInfo, request);
							break;
						case ReplicationMessageEvent.ReplicatedListItemIndexUpdate:
							HandleListItemIndexUpdatedMessage(e.ClientInfo, request);
							break;
						default:
							Logging.Add(String.Format("ServerReplication Unhandled messages: {0}", request.Call), MessageLevel.Warning);
							break;
					}
				}
				else if (message is ReplicationRegisterGuidMessageClass)
				{
					ReplicationRegisterGuidMessageClass registerGuid = message as ReplicationRegisterGuidMessageClass;
					// The registered Guid is a type Guid. IsClientRegistered compares an item's
					// ReplicatedTypeGuid against these, so this client is sent nothing about items
					// of types it has not registered.
					e.ClientInfo.RegisterGuid(registerGuid.RegisterGuid);
				}
				else if (message is ReplicationClientPropertyUpdateMessageClass)
				{
					ReplicationClientPropertyUpdateMessageClass cpu = message as ReplicationClientPropertyUpdateMessageClass;
					// The item Guid, the enum identifier and value, and the still-serialized value
					// bytes go straight to ReplicationManager. No reply is sent.
					ReplicationManager.UpdateItemProperty(cpu.ItemGuid, cpu.EnumIdentifierGuid, cpu.EnumValue, cpu.ObjectBytes);
				}
				else
				{
					Logging.Add(String.Format("The server received a message it was unable to identify: {0}", e.Message), MessageLevel.Warning);
				}
			}
		}

		/// <summary>
		/// Handles the new Server Replication objects that are created
		/// </summary>
		/// <param name="replicationItem"></param>
		static void HandleReplicationItemAdded(ReplicationBase replicationItem)
		{
			// A new item is broadcast as Create, then one update for every property in
			// PropertyListCopy, cached or not, then ItemComplete. The full sync below sends only
			// cached properties.
			if (replicationItem == null)
				throw new ArgumentNullException("obj");
			if (replicationItem.Guid == Guid.Empty)
				throw new ArgumentException("Guid cannot be empty!");

			Logging.Add(String.Format("WiCenterSDK.Server: Adding [{0}] object to Server List - [Guid: {1}]", replicationItem.GetType(), replicationItem.Guid.ToString()), MessageLevel.Normal);

			SendItemCreate(replicationItem);
			foreach (ReplicationProperty replicationProperty in replicationItem.PropertyListCopy.Values)
			{
				SendPropertyUpdate(replicationItem, replicationProperty);
			}
			SendObjectComplete(replicationItem);
		}

		static void HandleReplicationItemRemoved(ReplicationBase obj)
		{
			if (obj == null)
				throw new ArgumentNullException("obj");
			if (obj.Guid == Guid.Empty)
				throw new Exception("Guid cannot be empty!");
			Logging.Add(String.Format("Removing object from Server List [{0}]", obj.Guid.ToString()), MessageLevel.Normal);
			SendItemDestroy(obj);
		}

		static void HandleListItemAddedMessage(IpcClientInfo ci, ReplicationRequestClass msg)
		{
			try
			{
				ReplicationBase replicationItem = null;
				object[] parameters = null;
				object listObject = null;

				replicationItem = ReplicationManager.GetItem(msg.ItemGuid);
				// The client's arguments are decoded against one ReplicationBase parameter.
				// Anything other than exactly one decoded value is logged as invalid.
				parameters = msg.GetParameters(new Type[] { typeof(ReplicationBase) });
				if (replicationItem != null && parameters != null && parameters.Length == 1)
				{
					Type enumType = ReplicationManager.GetEnumType(msg.EnumGuid);
					// The enum type comes from EnumGuid and the member comes from the numeric
					// MemberId. For example, MemberId 2 becomes the member whose underlying value
					// is 2.
					Enum repEnum = (Enum)Enum.ToObject(enumType, msg.MemberId);
					listObject = parameters[0];
					// The add goes through the item's own list logic. Any exception on this path,
					// such as an unknown enum Guid, is caught below and logged, and the client
					// gets no reply.
					replicationItem.AddItemToList(repEnum, listObject, true);
				}
				else
				{
					Logging.Add("ServerReplication.HandleListItemAddedMessage: Invalid Message!!", MessageLevel.Error);
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		static void HandleListItemIndexUpdatedMessage(IpcClientInfo ci, ReplicationRequestClass msg)
		{
			ReplicationBase replicationItem = null;
			object listObject = null;
			Type enumType = null;
			Enum repEnum = null;
			int listIndex = 0;

			try
			{
				replicationItem = ReplicationManager.GetItem(msg.ItemGuid);
				// Two arguments are expected: the list element, decoded as a ReplicationBase, and
				// its new index as an int.
				object[] parameters = msg.GetParameters(new Type[] { typeof(ReplicationBase), typeof(int) });
				if (replicationItem != null && parameters != null && parameters.Length == 2)
				{
					listObject = parameters[0];
					enumType = ReplicationManager.GetEnumType(msg.EnumGuid);

					// A null decoded element or an unresolved enum type is raised as an exception,
					// which the catch below turns into a log entry.
					if (replicationItem == null || listObject == null || enumType == null)
						throw new ArgumentException("ServerReplication.HandleListItemIndexUpdatedMessage: Invalid parameters");

					repEnum = (Enum)Enum.ToObject(enumType, msg.MemberId);
					// The second decoded value is unboxed as an int, for example 4 to move the
					// element to position 4.
					listIndex = (int)parameters[1];

					replicationItem.UpdateReplicationListItemIndex(repEnum, listObject, listIndex, true);
				}
				else
				{
					Logging.Add("ServerReplication.HandleListItemIndexUpdatedMessage: Invalid parameter list!!", MessageLevel.Error);
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		static void HandleListItemRemovedMessage(IpcClientInfo ci, ReplicationRequestClass msg)
		{
			ReplicationBase wiCenterBase = null;
			object listObject = null;
			Type memberType = null;
			Enum repMember = null;
			object[] parametersAsByte = null;
			try
			{
				wiCenterBase = ReplicationManager.GetItem(msg.ItemGuid);
				// One ReplicationBase argument names the element to remove. An unknown item Guid
				// or a bad argument count is only logged.
				parametersAsByte = msg.GetParameters(new Type[] { typeof(ReplicationBase) });
				if (wiCenterBase != null && parametersAsByte != null && parametersAsByte.Length == 1)
				{
					listObject = parametersAsByte[0];
					memberType = ReplicationManager.GetEnumType(msg.EnumGuid);
					repMember = (Enum)Enum.ToObject(memberType, msg.MemberId);
					wiCenterBase.RemoveItemFromList(repMember, listObject, true);
				}
				else
				{
					Logging.Add("ServerReplication.HandleListItemRemovedMessage: Non-existant item was requested to be removed from a list - ignoring", MessageLevel.Normal);
				}
			}
			catch (Exception e)
			{
				Logging.Add(e);
			}
		}

		static void HandlePropertyGetCall(IpcClientInfo ci, ReplicationRequestClass msg, IpcMessage ipcMessage)
		{
			object propertyValue = null;
			ReplicationBase wiCenterBase = null;
			Type wiCenterBaseType = null;
			Enum propertyEnum = null;

			try
			{
				// Both the item and the enum type must resolve, or the exception is logged and no
				// reply is sent.
				wiCenterBase = ReplicationManager.GetItem(msg.ItemGuid);
				wiCenterBaseType = ReplicationManager.GetEnumType(msg.EnumGuid);
				if (wiCenterBase == null)
					throw new Exception("This item must exist");
				if (wiCenterBaseType == null)
					throw new Exception("Could not find the enum type");
				propertyEnum = (Enum)Enum.ToObject(wiCenterBaseType, msg.MemberId);
				propertyValue = wiCenterBase.GetPropertyValue(propertyEnum);

				// The value is read even when no reply is wanted. It is sent back, tagged with
				// RequestMessageId so the client can match it, only for a synchronous request that
				// expects a return.
				if (msg.ReturnExpected && ipcMessage.MessageType == IpcMessageType.SyncronousRequest)
				{
					using (ReplicationResponseClass wcResponse = new ReplicationResponseClass(msg.RequestMessageId, propertyValue))
					{
						byte[] wcResponseBytes = ReplicationMessageHelper.MessageToBytes(wcResponse);
						ci.SendSyncResponse(ref ipcMessage, ref wcResponseBytes);
					}
				}
			}
			catch (Exception e)
			{
				Logging.Add(e);
			}
		}

		static void HandlePropertySetCall(IpcClientInfo ci, ReplicationRequestClass msg, IpcMessage ipcMessage)
		{
			if (ci == null)
				throw new ArgumentNullException("ci");
			ReplicationProperty wiProp = null;
			ReplicationBase wiCenterBase = null;
			Type wiCenterBaseType = null;
			Enum propertyEnum;
			object[] parametersAsByte = null;
			object propertyValue = null;

			try
			{
				wiCenterBase = ReplicationManager.GetItem(msg.ItemGuid);
				wiCenterBaseType = ReplicationManager.GetEnumType(msg.EnumGuid);
				if (wiCenterBase == null)
					throw new Exception("Unable to locate replicated item");
				if (wiCenterBaseType == null)
					throw new Exception("Could not find the enum type");

				propertyEnum = (Enum)Enum.ToObject(wiCenterBaseType, msg.MemberId);
				wiProp = wiCenterBase.GetReplicationProperty(propertyEnum);
				// The argument is decoded against the property's declared type, and its first
				// element becomes the new value through SetValue.
				parametersAsByte = msg.GetParameters(new Type[] { wiProp.PropertyType });
				propertyValue = parametersAsByte[0];
				wiProp.SetValue(propertyValue);
				if (msg.ReturnExpected && ipcMessage.MessageType == IpcMessageType.SyncronousRequest)
				{
					// A reply with a null value acknowledges the set for synchronous callers.
					using (ReplicationResponseClass wcResponse = new ReplicationResponseClass(msg.RequestMessageId, null))
					{
						byte[] wcResponseBytes = ReplicationMessageHelper.MessageToBytes(wcResponse);
						ci.SendSyncResponse(ref ipcMessage, ref wcResponseBytes);
					}
				}
			}
			catch (Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// This call is invoked when a client requests a method call.  This will 
		/// look up the replicated method and invoke it.  If the message expects
		/// a response, the method is run in place and its output is sent back
		/// to the client; otherwise it is run on the thread pool.
		/// </summary>
		/// <param name="ci"></param>
		/// <param name="msg"></param>
		/// <param name="ipcMessage"></param>
		static void HandleMethodInvokeCall(IpcClientInfo ci, ReplicationRequestClass msg, IpcMessage ipcMessage)
		{
			if (ci == null)
				throw new ArgumentNullException("ci");
			ReplicationBase serverItem = null;
			MethodInfo methodReplicationList = null;
			Type wiCenterBaseType = null;
			Enum methodEnum = null;
			object returnObj = null;
			bool exceptionDuringInvoke = false;
			object[] methodParams = null;
			Type[] methodParamTypes = null;
			ParameterInfo[] methodParamInfo = null;

			serverItem = ReplicationManager.GetItem(msg.ItemGuid);
			if (serverItem != null)
			{
				wiCenterBaseType = ReplicationManager.GetEnumType(msg.EnumGuid);
				methodEnum = (Enum)Enum.ToObject(wiCenterBaseType, msg.MemberId);
				methodReplicationList = serverItem.ReplicatedMethodList[methodEnum];

				// The parameter types are placed by Position so their order matches the method
				// signature. For (string name, int count) the array is [string, int], and
				// GetParameters decodes the client's arguments in that order.
				methodParamInfo = methodReplicationList.GetParameters();
				methodParamTypes = new Type[methodParamInfo.Length];
				foreach (ParameterInfo param in methodParamInfo)
				{
					methodParamTypes[param.Position] = param.ParameterType;
				}

				Logging.Add(String.Format("ServerReplication.HandleMethodInvokeCall: Invoked by Client: {0}", ci.ClientGuid.ToString()), MessageLevel.Debug);
				methodParams = msg.GetParameters(methodParamTypes);

				// The callback writes to returnObj and exceptionDuringInvoke, which are captured
				// locals, so the reply below can read what the invoke produced.
				WaitCallback invokeCallback = delegate(object param0)
				{
					returnObj = serverItem.InvokeMethod(methodEnum, methodParams, out exceptionDuringInvoke);
				};

				// When a return is expected the method runs inline on this thread, so both
				// captured locals are set before the reply is built. Otherwise it is queued on the
				// thread pool and no reply is built.
				if (msg.ReturnExpected)
				{
					invokeCallback(null);
				}
				else
				{
					ThreadPool.QueueUserWorkItem(invokeCallback, null);
				}

				// This branch does not check IpcMessageType the way the property get and set
				// handlers do. ReturnExpected alone decides whether SendSyncResponse is called.
				if (msg.ReturnExpected)
				{
					Logging.Add(String.Format("ServerReplication.HandleMethodInvokeCall: Sending Client {0} a response to their Request", ci.ClientGuid.ToString()), MessageLevel.Normal);

					// If the invoke reported an exception and the method returns a value, the
					// result is replaced by a new default instance. For an int return type the
					// client receives 0. If that type cannot be constructed, the failure is logged
					// and returnObj keeps whatever InvokeMethod returned.
					if (exceptionDuringInvoke && methodReplicationList.ReturnType != typeof(void))
					{
						try
						{
							returnObj = Activator.CreateInstance(methodReplicationList.ReturnType);
						}
						catch (Exception e)
						{
							Logging.Add(e);
						}
					}

					using (ReplicationResponseClass response = new ReplicationResponseClass(msg.RequestMessageId, returnObj))
					{
						byte[] bytes = ReplicationMessageHelper.MessageToBytes(response);
						ci.SendSyncResponse(ref ipcMessage, ref bytes);
					}
				}
				else
				{
					Logging.Add(String.Format("ServerReplication.HandleMethodInvokeCall: NOT Sending Client {0} a response to their Request - It is not expected", ci.ClientGuid.ToString()), MessageLevel.Normal);
				}
			}
			else
			{
				Logging.Add("ServerReplication.HandleMethodInvokeCall: ReplicationBase item was not found!", MessageLevel.Error);
			}
		}

		/// <summary>
		/// Sent as the last step of a full sync, after every item has had its Create, properties
		/// and ItemComplete.
		/// </summary>
		static void SendRegistrationCompletedMessage(IpcClientInfo ci)
		{
			if (ci == null)
				throw new ArgumentNullException("ci");
			using (ReplicationUnsolicitedEventClass e = new ReplicationUnsolicitedEventClass(ReplicationMessageEvent.RegistrationComplete))
			{
				byte[] eBytes = ReplicationMessageHelper.MessageToBytes(e);
				ci.SendAsyncMessage(ref eBytes);
			}
		}

		/// <summary>
		/// The full sync runs on its own highest-priority thread, so the message handler returns as
		/// soon as the thread is started.
		/// </summary>
		static void SendAllItemsToClient(IpcClientInfo clientInfo)
		{
			if (clientInfo == null)
				throw new ArgumentNullException("clientInfo");
			Thread t = new Thread(new ParameterizedThreadStart(SendAllItemsToClientThreaded));
			t.Priority = ThreadPriority.Highest;
			t.Start(clientInfo);
		}

		static void SendAllItemsToClientThreaded(object obj)
		{
			// The thread argument is the IpcClientInfo passed to Start by SendAllItemsToClient.
			IpcClientInfo clientInfo = obj as IpcClientInfo;
			Dictionary<Guid, ReplicationBase> localReplicatedItems = null;
			// The whole sync sequence runs between BeginExclusiveAccess and EndExclusiveAccess on
			// this client. The release is in the finally block, so it happens even if a send
			// throws.
			clientInfo.BeginExclusiveAccess();
			try
			{
				Logging.Add(String.Format("ServerReplication.SendAllItemsToClientThreaded: Sending all objects in Server List to Client: {0}", clientInfo.ChannelName), MessageLevel.Normal);
					
				// The loops walk a copy of the replicated items, so items added or removed on
				// other threads do not change what they iterate.
				localReplicatedItems = ReplicationManager.ReplicatedItemsCopy;

				Logging.Add(String.Format("ServerReplication.SendAllItemsToClientThreaded: Sending {0} objects to client", localReplicatedItems.Count), MessageLevel.Normal);
				// All Create messages go out in a first pass. A property or list element that
				// refers to another replicated item therefore reaches the client after that item's
				// Create.
				foreach (ReplicationBase replicatedItem in localReplicatedItems.Values)
				{
					if (!replicatedItem.Destroyed && !replicatedItem.BeingDestroyed)
					{
						SendItemCreate(clientInfo, replicatedItem);
					}
				}

				foreach (ReplicationBase replicatedItem in localReplicatedItems.Values)
				{
					// The Destroyed and BeingDestroyed flags are checked again in the second pass.
					// An item destroyed between the passes gets a Create but no properties and no
					// ItemComplete.
					if (!replicatedItem.Destroyed && !replicatedItem.BeingDestroyed)
					{
						foreach (ReplicationProperty replicationProperty in replicatedItem.PropertyListCopy.Values)
						{
							// Only cached properties go out in a full sync. Non-cached values are
							// not pushed here.
							if (replicationProperty.IsCached)
							{
								SendPropertyUpdate(clientInfo, replicatedItem, replicationProperty);
							}
						}
						SendObjectComplete(clientInfo, replicatedItem);
					}
				}

				SendRegistrationCompletedMessage(clientInfo);

			}
			catch (Exception e)
			{
				Logging.Add(e);
			}
			finally
			{
				clientInfo.EndExclusiveAccess();
			}
		}

		/// <summary>
		/// ItemComplete tells one client that the Create and property updates for the item have all
		/// been sent. It goes only to clients registered for the item's type.
		/// </summary>
		static void SendObjectComplete(IpcClientInfo ci, ReplicationBase item)
		{
			if (IsClientRegistered(ci, item))
			{
				ci.BeginExclusiveAccess();
				try
				{
					using (ReplicationUnsolicitedEventClass e = new ReplicationUnsolicitedEventClass(ReplicationMessageEvent.ItemComplete))
					{
						e.ItemGuid = item.Guid;

						byte[] eBytes = ReplicationMessageHelper.MessageToBytes(e);
						ci.SendAsyncMessage(ref eBytes);
					}
				}
				finally
				{
					ci.EndExclusiveAccess();
				}
			}
		}

		/// <summary>
		/// The broadcast pattern, used by every overload without a client argument: check Started,
		/// lock ConnectedClients, then for each client wrap the per-client overload in Begin and
		/// EndExclusiveAccess. The per-client overload makes its own registration check and its own
		/// exclusive-access pair.
		/// </summary>
		static void SendObjectComplete(ReplicationBase item)
		{
			if (!Started)
			{
				Logging.Add("ServerReplication.SendObjectComplete: Cannot send object complete - ServerReplication is not started", MessageLevel.Warning);
				return;
			}
			lock (ConnectedClients)
			{
				foreach (IpcClientInfo ci in ConnectedClients.Values)
				{
					ci.BeginExclusiveAccess();
					try
					{
						SendObjectComplete(ci, item);
					}
					finally
					{
						ci.EndExclusiveAccess();
					}
				}
			}
		}

		static void SendItemDestroy(ReplicationBase serverItem)
		{
			if (!Started)
			{
				Logging.Add("ServerReplication.SendItemDestroy: Cannot send item destroyed - ServerReplication is not started", MessageLevel.Warning);
				return;
			}
			lock (ConnectedClients)
			{
				foreach (IpcClientInfo ci in ConnectedClients.Values)
				{
					ci.BeginExclusiveAccess();
					try
					{
						SendItemDestroy(ci, serverItem);
					}
					finally
					{
						ci.EndExclusiveAccess();
					}
				}
			}
		}
		/// <summary>
		/// The Destroy message carries only the item Guid and goes only to clients registered for
		/// the item's type.
		/// </summary>
		static void SendItemDestroy(IpcClientInfo ci, ReplicationBase serverItem)
		{

			if (IsClientRegistered(ci, serverItem))
			{
				ci.BeginExclusiveAccess();
				try
				{
					Logging.Add(String.Format("ServerReplication.SendItemDestroy: is sending a Destroy Message for item {0} to Client: {1}", serverItem.Guid, ci.ClientGuid), MessageLevel.Normal);
					using (ReplicationUnsolicitedEventClass itemDestroyed = new ReplicationUnsolicitedEventClass(ReplicationMessageEvent.Destroy))
					{
						itemDestroyed.ItemGuid = serverItem.Guid;
						byte[] itemDestroyedBytes = ReplicationMessageHelper.MessageToBytes(itemDestroyed);
						ci.SendAsyncMessage(ref itemDestroyedBytes);
					}
				}
				finally
				{
					ci.EndExclusiveAccess();
				}
			}
		}

		/// <summary>
		/// The test uses the item's ReplicatedTypeGuid, not its instance Guid. A null client or
		/// null item throws.
		/// </summary>
		static bool IsClientRegistered(IpcClientInfo ci, ReplicationBase serverItem)
		{
			if (ci == null)
				throw new ArgumentNullException("ci");
			if (serverItem == null)
				throw new ArgumentNullException("serverItem");
			return ci.IsGuidRegistered(serverItem.ReplicatedTypeGuid);
		}

		static void SendItemCreate(IpcClientInfo ci, ReplicationBase serverItem)
		{
			if (IsClientRegistered(ci, serverItem))
			{
				ci.BeginExclusiveAccess();
				try
				{
					using (ReplicationUnsolicitedEventClass itemCreated = new ReplicationUnsolicitedEventClass(ReplicationMessageEvent.Create))
					{
						itemCreated.ItemGuid = serverItem.Guid;
						// The message carries both the instance Guid and the Guid that
						// ReplicationManager maps to the item's runtime type, which tells the
						// client what kind of object to create.
						itemCreated.ItemTypeGuid = ReplicationManager.GetGuidForType(serverItem.GetType());

						byte[] itemCreatedBytes = ReplicationMessageHelper.MessageToBytes(itemCreated);
						ci.SendAsyncMessage(ref itemCreatedBytes);
					}
				}
				finally
				{
					ci.EndExclusiveAccess();
				}
			}
		}

		static void SendItemCreate(ReplicationBase serverItem)
		{
			if (!Started)
			{
				Logging.Add("ServerReplication.SendItemCreate: Cannot send item created - ServerReplication is not started", MessageLevel.Warning);
				return;
			}
			lock (ConnectedClients)
			{
				foreach (IpcClientInfo ci in ConnectedClients.Values)
				{
					ci.BeginExclusiveAccess();
					try
					{
						SendItemCreate(ci, serverItem);
					}
					finally
					{
						ci.EndExclusiveAccess();
					}
				}
			}
		}

		/// <summary>
		/// This is the PropertySetDelegate set in Start. It forwards the value it is handed instead
		/// of reading it back from the item, and the property is identified by the enum identifier
		/// Guid plus the raw int value.
		/// </summary>
		static void SendCachedPropertyUpdate(ReplicationBase item, Guid enumIdentifer, int propertyEnum, Object updatedValue)
		{
			if (!Started)
			{
				Logging.Add("ServerReplication.SendCachedPropertyUpdate: Cannot send cached property update - ServerReplication is not started", MessageLevel.Warning);
				return;
			}
			lock (ConnectedClients)
			{
				foreach (IpcClientInfo ci in ConnectedClients.Values)
				{
					ci.BeginExclusiveAccess();
					try
					{
						SendCachedPropertyUpdate(ci, item, enumIdentifer, propertyEnum, updatedValue);
					}
					finally
					{
						ci.EndExclusiveAccess();
					}
				}
			}
		}

		static void SendCachedPropertyUpdate(IpcClientInfo ci, ReplicationBase item, Guid enumIdentifer, int propertyEnum, Object updatedValue)
		{
			if (!Started)
			{
				Logging.Add("ServerReplication.SendCachedPropertyUpdate: Cannot send cached property update - ServerReplication is not started", MessageLevel.Warning);
				return;
			}
			if (IsClientRegistered(ci, item))
			{
				ci.BeginExclusiveAccess();
				try
				{
					// The int enum value and the value go into an UpdateField message, as built by
					// PopulateWiCenterMessage_UpdateField.
					using (ReplicationUnsolicitedEventClass wcObjEvent = PopulateWiCenterMessage_UpdateField(item.Guid, enumIdentifer, propertyEnum, updatedValue))
					{
						byte[] wcObjEventBytes = ReplicationMessageHelper.MessageToBytes(wcObjEvent);
						ci.SendAsyncMessage(ref wcObjEventBytes);
					}
				}
				finally
				{
					ci.EndExclusiveAccess();
				}
			}
		}

		/// <summary>
		/// This is the EventRaiseDelegate set in Start. Any failure for one client is caught in the
		/// per-client overload, so the loop goes on to the other clients.
		/// </summary>
		static void SendRaiseEvent(ReplicationBase item, Guid enumIdentifier, int enumValue, ReplicationEventArgs args)
		{
			if (!Started)
			{
				Logging.Add("ServerReplication.SendRaiseEvent: Cannot send raise event message - ServerReplication is not started", MessageLevel.Warning);
				return;
			}
			lock (ConnectedClients)
			{
				foreach (IpcClientInfo ci in ConnectedClients.Values)
				{
					ci.BeginExclusiveAccess();
					try
					{
						SendRaiseEvent(ci, item, enumIdentifier, enumValue, args);
					}
					finally
					{
						ci.EndExclusiveAccess();
					}
				}
			}
		}

		static void SendRaiseEvent(IpcClientInfo ci, ReplicationBase item, Guid enumIdentifier, int enumValue, ReplicationEventArgs args)
		{
			if (!Started)
			{
				Logging.Add("ServerReplication.SendRaiseEvent: Cannot send raise event - ServerReplication is not started", MessageLevel.Warning);
				return;
			}
			try
			{
				if (IsClientRegistered(ci, item))
				{
					ci.BeginExclusiveAccess();
					try
					{
						Logging.Add("Server: Raising a Replicated Event!", MessageLevel.Normal);
						Logging.Add(String.Format("Client   : {0}", ci.ClientGuid.ToString()), MessageLevel.Normal);
						Logging.Add(String.Format("Item Guid: {0}", item.Guid.ToString()), MessageLevel.Normal);
						Logging.Add(String.Format("Item Type: {0}", item.ReplicationType), MessageLevel.Normal);

						// Only args.Guid is sent with the item and event identifiers. The rest of
						// the ReplicationEventArgs is not part of the message.
						using (ReplicationEventRaiseClass eventRaise = new ReplicationEventRaiseClass(item.Guid, enumIdentifier, enumValue, args.Guid))
						{
							byte[] eventRaiseBytes = ReplicationMessageHelper.MessageToBytes(eventRaise);
							ci.SendAsyncMessage(ref eventRaiseBytes);
						}
					}
					finally
					{
						ci.EndExclusiveAccess();
					}
				}
			}
			catch (Exception e)
			{
				Logging.Add(e);
			}
		}

		static void SendPropertyUpdate(ReplicationBase serverItem, ReplicationProperty replicationProperty)
		{
			if (!Started)
			{
				Logging.Add("ServerReplication.SendPropertyUpdate: Cannot send property update - ServerReplication is not started", MessageLevel.Warning);
				return;
			}
			lock (ConnectedClients)
			{
				foreach (IpcClientInfo ci in ConnectedClients.Values)
				{
					ci.BeginExclusiveAccess();
					try
					{
						SendPropertyUpdate(ci, serverItem, replicationProperty);
					}
					finally
					{
						ci.EndExclusiveAccess();
					}
				}
			}
		}
		/// <summary>
		/// Sends one property to one client and skips clients not registered for the owning item's
		/// type.
		/// </summary>
		static void SendPropertyUpdate(IpcClientInfo ci, ReplicationBase serverItem, ReplicationProperty replicationProperty)
		{
			if (!Started)
			{
				Logging.Add("ServerReplication.SendPropertyUpdate: Cannot send property update - ServerReplication is not started", MessageLevel.Warning);
				return;
			}
			if (IsClientRegistered(ci, serverItem))
			{
				ci.BeginExclusiveAccess();
				try
				{
					// A replicated list is not sent as one value. Each element becomes its own
					// ListItemAdded message, and elements of unregistered types are dropped there.
					if (replicationProperty.IsReplicationList)
					{
						ReplicatedList list = replicationProperty.GetValue() as ReplicatedList;
						foreach (object item in list.Items)
						{
							SendReplicatedListItemAdded(ci, serverItem.Guid, replicationProperty.EnumGuid, Convert.ToInt32(replicationProperty.PropertyEnum), item);
						}
					}
					else
					{
						bool sendableProperty = true;
						//only send a property if we have the correct service registered on the client.
						if (replicationProperty.PropertyType.BaseType == typeof(ReplicationBase))
						{
							ReplicationBase obj = replicationProperty.GetValue() as ReplicationBase;
							if (obj != null && ci.IsGuidRegistered(obj.ReplicatedTypeGuid) == false)
							{
								sendableProperty = false;
							}
						}

						if (sendableProperty)
						{
							// The value is read from the item at send time through
							// GetPropertyValue, unlike SendCachedPropertyUpdate, which is handed
							// the value.
							using (ReplicationUnsolicitedEventClass wiCenterObjEvent = PopulateWiCenterMessage_UpdateField(serverItem, replicationProperty.EnumGuid, replicationProperty.PropertyEnum))
							{
								byte[] wiCenterObjEventBytes = ReplicationMessageHelper.MessageToBytes(wiCenterObjEvent);
								ci.SendAsyncMessage(ref wiCenterObjEventBytes);
							}
						}
					}
				}
				finally
				{
					ci.EndExclusiveAccess();
				}
			}
		}

		/// <summary>
		/// The new index travels in the MessageId field. A ReplicationBase element is sent only if
		/// the client registered its type, and any other element is always sent. Failures are
		/// logged and not thrown.
		/// </summary>
		private static void SendReplicatedListItemIndexUpdate(IpcClientInfo ci, Guid itemGuid, Guid enumIdentifier, int propertyEnum, object itemUpdated, int updatedIndex)
		{
			try
			{
				bool send = true;
				byte[] transmitMessage = null;
				if (itemUpdated is ReplicationBase)
				{
					send = IsClientRegistered(ci, itemUpdated as ReplicationBase);
				}
				if (send)
				{
					ci.BeginExclusiveAccess();
					try
					{
						using (ReplicationUnsolicitedEventClass e = new ReplicationUnsolicitedEventClass(ReplicationMessageEvent.ReplicatedListItemIndexUpdate))
						{
							e.MessageId = updatedIndex;
							e.ItemGuid = itemGuid;
							e.EnumId = propertyEnum;
							e.EnumIdentifier = enumIdentifier;
							e.UpdatedValue = new ReplicationObjectDefinitionClass(itemUpdated);
							transmitMessage = ReplicationMessageHelper.MessageToBytes(e);
							ci.SendAsyncMessage(ref transmitMessage);
						}
					}
					finally
					{
						ci.EndExclusiveAccess();
					}
				}
			}

			catch (Exception e)
			{
				Logging.Add(e);
			}
		}


		static void SendReplicatedListItemIndexUpdate(Guid itemGuid, Guid enumIdentifier, int propertyEnum, object itemUpdated, int updatedIndex)
		{
			if (!Started)
			{
				Logging.Add("Cannot send replicated list item index update - ServerReplication is not started", MessageLevel.Warning);
				return;
			}
			lock (ConnectedClients)
			{
				foreach (IpcClientInfo ci in ConnectedClients.Values)
				{
					ci.BeginExclusiveAccess();
					try
					{
						SendReplicatedListItemIndexUpdate(ci, itemGuid, enumIdentifier, propertyEnum, itemUpdated, updatedIndex);
					}
					finally
					{
						ci.EndExclusiveAccess();
					}
				}
			}
		}


		/// <summary>
		/// The registration rule is the same as for index updates: a ReplicationBase element needs
		/// its type registered on the client, and any other value is always sent.
		/// </summary>
		private static void SendReplicatedListItemAdded(IpcClientInfo ci, Guid itemGuid, Guid enumIdentifier, int propertyEnum, object itemAdded)
		{
			try
			{
				bool send = true;
				byte[] transmitMessage = null;
				if (itemAdded is ReplicationBase)
				{
					send = IsClientRegistered(ci, itemAdded as ReplicationBase);
				}
				if (send)
				{
					ci.BeginExclusiveAccess();
					try
					{
						using (ReplicationUnsolicitedEventClass e = new ReplicationUnsolicitedEventClass(ReplicationMessageEvent.ReplicatedListItemAdded))
						{
							e.ItemGuid = itemGuid;
							e.EnumId = propertyEnum;
							e.EnumIdentifier = enumIdentifier;
							e.UpdatedValue = new ReplicationObjectDefinitionClass(itemAdded);
							transmitMessage = ReplicationMessageHelper.MessageToBytes(e);
							ci.SendAsyncMessage(ref transmitMessage);
						}
					}
					finally
					{
						ci.EndExclusiveAccess();
					}
				}
			}

			catch (Exception e)
			{
				Logging.Add(e);
			}
		}


		static void SendReplicatedListItemAdded(Guid itemGuid, Guid enumIdentifier, int propertyEnum, object itemAdded)
		{
			if (!Started)
			{
				Logging.Add("Cannot send replicated list item added - ServerReplication is not started", MessageLevel.Warning);
				return;
			}
			lock (ConnectedClients)
			{
				foreach (IpcClientInfo ci in ConnectedClients.Values)
				{
					ci.BeginExclusiveAccess();
					try
					{
						SendReplicatedListItemAdded(ci, itemGuid, enumIdentifier, propertyEnum, itemAdded);
					}
					finally
					{
						ci.EndExclusiveAccess();
					}
				}
			}
		}

		static void SendReplicatedListItemRemoved(Guid itemGuid, Guid enumIdentifier, int propertyEnum, object itemRemoved)
		{
			if (!Started)
			{
				Logging.Add("Cannot send replication list item removed - ServerReplication is not started", MessageLevel.Warning);
				return;
			}
			lock (ConnectedClients)
			{
				foreach (IpcClientInfo ci in ConnectedClients.Values)
				{
					ci.BeginExclusiveAccess();
					try
					{
						SendReplicatedListItemRemoved(ci, itemGuid, enumIdentifier, propertyEnum, itemRemoved);
					}
					finally
					{
						ci.EndExclusiveAccess();
					}
				}
			}
		}

		/// <summary>
		/// The element removed from the list is sent as the message value so the client can find
		/// it. The registration filter matches the add and index-update senders.
		/// </summary>
		static void SendReplicatedListItemRemoved(IpcClientInfo ci, Guid itemGuid, Guid enumIdentifier, int propertyEnum, object itemRemoved)
		{
			try
			{
				bool send = true;
				byte[] transmitMessage = null;
				if (itemRemoved is ReplicationBase)
				{
					send = IsClientRegistered(ci, itemRemoved as ReplicationBase);
				}
				if (send)
				{
					ci.BeginExclusiveAccess();
					try
					{
						using (ReplicationUnsolicitedEventClass e = new ReplicationUnsolicitedEventClass(ReplicationMessageEvent.ReplicatedListItemRemoved))
						{
							e.ItemGuid = itemGuid;
							e.EnumId = propertyEnum;
							e.EnumIdentifier = enumIdentifier;
							e.UpdatedValue = new ReplicationObjectDefinitionClass(itemRemoved);
							transmitMessage = ReplicationMessageHelper.MessageToBytes(e);
							ci.SendAsyncMessage(ref transmitMessage);
						}
					}
					finally
					{
						ci.EndExclusiveAccess();
					}
				}
			}

			catch (Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// This is the ReplicatedListItemUpdatedDelegate set in Start. Add, remove and index
		/// changes go to their broadcasters, and any other update kind is ignored.
		/// </summary>
		static void ReplicatedListItemUpdatedEvent(Guid itemGuid, Guid enumIdentifer, int propertyEnum, ReplicatedListEventArgs args)
		{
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
				SendReplicatedListItemIndexUpdate(itemGuid, enumIdentifer, propertyEnum, args.Item, args.Index);
			}

		}


		/// <summary>
		/// Builds the same event-raise message that SendRaiseEvent builds inline, carrying only
		/// args.Guid from the arguments.
		/// </summary>
		static ReplicationEventRaiseClass PopulateWiCenterMessage_Event(Guid itemGuid, Guid enumIdentifier, int enumValue, ReplicationEventArgs args)
		{
			ReplicationEventRaiseClass eventHandler = new ReplicationEventRaiseClass(itemGuid, enumIdentifier, enumValue, args.Guid);
			return eventHandler;
		}

		static ReplicationUnsolicitedEventClass PopulateWiCenterMessage_ReplicatedListAddition(ReplicationBase serverItem, Guid enumIdentifier, Enum propertyEnum)
		{
			ReplicationUnsolicitedEventClass returnMessage = new ReplicationUnsolicitedEventClass(ReplicationMessageEvent.ReplicatedListItemAdded);

			return returnMessage;
		}

		static ReplicationUnsolicitedEventClass PopulateWiCenterMessage_ReplicatedListRemoved(ReplicationBase serverItem, Guid enumIdentifier, Enum propertyEnum)
		{
			ReplicationUnsolicitedEventClass returnMessage = new ReplicationUnsolicitedEventClass(ReplicationMessageEvent.ReplicatedListItemRemoved);
			return returnMessage;
		}

		/// <summary>
		/// The value is wrapped in a ReplicationObjectDefinitionClass for serialization, and the
		/// property is identified by enum Guid and int value.
		/// </summary>
		static ReplicationUnsolicitedEventClass PopulateWiCenterMessage_UpdateField(Guid itemGuid, Guid enumIdentifier, int propertyEnum, object updatedValue)
		{
			ReplicationUnsolicitedEventClass returnMessage = new ReplicationUnsolicitedEventClass(ReplicationMessageEvent.UpdateField);
			returnMessage.ItemGuid = itemGuid;
			returnMessage.EnumIdentifier = enumIdentifier;
			returnMessage.EnumId = propertyEnum;
			returnMessage.UpdatedValue = new ReplicationObjectDefinitionClass(updatedValue);

			return returnMessage;
		}

		static ReplicationUnsolicitedEventClass PopulateWiCenterMessage_UpdateField(ReplicationBase serverItem, Guid enumIdentifier, Enum propertyEnum)
		{
			Object updatedValue = null;
			try
			{
				// A property without a getter throws NotSupportedException. That exception is
				// swallowed here, so the update goes out with a null value.
				updatedValue = serverItem.GetPropertyValue(propertyEnum);
			}
			catch (NotSupportedException)
			{
				//the error is that there is an attempt to update a property that does not have a get - ignore.
			}

			// Convert.ToInt32 turns the enum member into its underlying number. For example, a
			// member declared as 5 is sent as EnumId 5.
			return PopulateWiCenterMessage_UpdateField(serverItem.Guid, enumIdentifier, Convert.ToInt32(propertyEnum), updatedValue);

		}





	}
}
