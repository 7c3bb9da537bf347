/*
 * Turns replication messages into bytes and back. BytesToMessage reads only the shared
 * ReplicationMessage header to learn the message type, creates the matching class, and has that
 * class parse the whole buffer from offset 0, because each message struct begins with that header.
 * MessageToBytes is the outbound counterpart and turns a null result into an exception.
 */
namespace Valdano.Replication
{
    using Valdano.Utility.Log;
    using Valdano.Utility.WindowsAPI;
    using System;

    internal static class ReplicationMessageHelper
    {
        public static ReplicationObjectDefinitionClass GetObjectDefinition(object obj)
        {
            return new ReplicationObjectDefinitionClass(obj);
        }

        /// <summary>
        /// Throws rather than returning null, so callers never receive a null buffer for a null
        /// message or a failed conversion.
        /// </summary>
        public static byte[] MessageToBytes(IReplicationMessage msg)
        {
            if (msg == null)
            {
                throw new ArgumentNullException("msg");
            }
            byte[] buffer = msg.ToBytes();
            if (buffer == null)
            {
                throw new Exception("Converting the message into a stream of bytes failed");
            }
            return buffer;
        }

        public static IReplicationMessage BytesToMessage(ref byte[] bytes)
        {
            IReplicationMessage message = null;
            // Only the header's Message field decides the type here; the full buffer is parsed
            // afterwards by the chosen class.
            ReplicationMessage msg = new ReplicationMessage();
            MarshalHelper.ByteArrayToObject<ReplicationMessage>(bytes, ref msg);
            switch (msg.Message)
            {
                case ReplicationMessageType.RegisterRequest:
                    message = new ReplicationRegisterRequestMessageClass();
                    break;

                case ReplicationMessageType.Request:
                    message = new ReplicationRequestClass();
                    break;

                case ReplicationMessageType.Response:
                    message = new ReplicationResponseClass();
                    break;

                case ReplicationMessageType.OneWay:
                    message = new ReplicationUnsolicitedEventClass();
                    break;

                case ReplicationMessageType.RegisterGuid:
                    message = new ReplicationRegisterGuidMessageClass();
                    break;

                // For example, a buffer written by
                // ReplicationClientPropertyUpdateMessageClass.ToBytes carries ClientPropertyUpdate
                // in its header and is dispatched here.
                case ReplicationMessageType.ClientPropertyUpdate:
                    message = new ReplicationClientPropertyUpdateMessageClass();
                    break;

                case ReplicationMessageType.EventRaise:
                    message = new ReplicationEventRaiseClass();
                    break;

                // Unknown types are logged and the method returns null, so callers must check the
                // result.
                default:
                    Logging.Add(string.Format("ReplicationMessages.BytesToMessage: Unhandled Message: {0}", msg.Message), Valdano.Utility.Log.MessageLevel.Extended);
                    break;
            }
            if (message != null)
            {
                // Offset 0 is correct because every message struct starts with the same header
                // that was just read.
                message.FromBytes(ref bytes, 0);
            }
            return message;
        }
    }
}
