/*
 * Builds and reads a response message. It is a packed header tagged Response, carrying the id of
 * the request being answered, followed by one object definition for the returned value. The
 * two-argument constructor prepares a response for sending and always creates a definition, even
 * for a null value. FromBytes always creates ResponseObject but fills it only when bytes remain
 * after the header, so a received response has a non-null definition whose ObjectBytes may be
 * null. Dispose disposes that definition.
 */
namespace Valdano.Replication
{
    using Valdano.Utility.Helpers;
    using Valdano.Utility.WindowsAPI;
    using System;
    using System.Runtime.InteropServices;

    internal class ReplicationResponseClass : IReplicationMessage, IDisposable
    {
        private ReplicationResponse ResponseMessage;
        /// <summary>
        /// Owned by this response and disposed with it.
        /// </summary>
        private ReplicationObjectDefinitionClass _responseObject;
        private bool _alreadyDisposed = false;

        public ReplicationResponseClass()
        {
        }

        public ReplicationResponseClass(int reqMsgId, object responseObj)
        {
            this.ResponseMessage.BaseMessage.Message = ReplicationMessageType.Response;
            this.ResponseMessage.RequestMsgId = reqMsgId;
            // A null responseObj still yields a definition, so ToBytes writes at least its 4-byte
            // length field after the header.
            this._responseObject = new ReplicationObjectDefinitionClass(responseObj);
        }

        ~ReplicationResponseClass()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (!this._alreadyDisposed)
            {
                if (isDisposing)
                {
                    if (this._responseObject != null)
                    {
                        this._responseObject.Dispose();
                    }
                    this._responseObject = null;
                    this._alreadyDisposed = true;
                }
            }
        }

        public ReplicationObjectDefinitionClass ResponseObject
        {
            get
            {
                return this._responseObject;
            }
        }

        public int Size
        {
            get
            {
                // The same value as ReplicationResponse.SizeOf. A 10-byte returned value gives
                // header + 4 + 10.
                int num = Marshal.SizeOf(typeof(ReplicationResponse));
                if (this._responseObject != null)
                {
                    num += this._responseObject.Size;
                }
                return num;
            }
        }

        public byte[] ToBytes()
        {
            byte[] bytes = null;
            using (ManagedByteArray array = new ManagedByteArray())
            {
                // Header first, then the definition, the order FromBytes expects.
                array.Append(MarshalHelper.StructureToByteArray(this.ResponseMessage));
                if (this._responseObject != null)
                {
                    array.Append(this._responseObject.ToBytes());
                }
                bytes = array.Bytes;
            }
            return bytes;
        }

        public void FromBytes(ref byte[] bytes, int offset)
        {
            MarshalHelper.ByteArrayToObject<ReplicationResponse>(bytes, offset, ref this.ResponseMessage);
            this._responseObject = new ReplicationObjectDefinitionClass();
            offset += ReplicationResponse.SizeOf;
            // A payload is read only when the array extends past the header; an array that ends
            // exactly at the header leaves an empty definition.
            if (bytes.Length > offset)
            {
                this._responseObject.FromBytes(ref bytes, offset);
            }
        }

        /// <summary>
        /// Packed with no padding, so SizeOf is the common header plus 4 bytes for RequestMsgId.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        private struct ReplicationResponse
        {
            public ReplicationMessage BaseMessage;
            public int RequestMsgId;
            public static readonly int SizeOf = Marshal.SizeOf(typeof(ReplicationResponse));
        }
    }
}
