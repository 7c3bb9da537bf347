/*
 * Represents a one-way event message: a fixed-layout header carrying a message id, event type,
 * item and item type GUIDs, an enum identifier and an enum id, optionally followed by a serialized
 * value. The properties read and write the header struct directly, and UpdatedValue swaps the
 * attached value. ToBytes writes the header then the value bytes, FromBytes splits a buffer the
 * same way at SizeOf, and Size reports that combined length. Dispose releases whatever value is
 * attached.
 */
namespace Valdano.Replication
{
    using Valdano.Utility.Helpers;
    using Valdano.Utility.WindowsAPI;
    using System;
    using System.Runtime.InteropServices;

    internal class ReplicationUnsolicitedEventClass : IReplicationMessage, IDisposable
    {
        /// <summary>
        /// A public struct field, so FromBytes can fill it by ref and the property setters change
        /// the stored struct rather than a temporary copy.
        /// </summary>
        public ReplicationUnsolicitedEventBase UnsolicitedEventBase;
        /// <summary>
        /// Optional payload; null unless set through UpdatedValue or read from trailing bytes in
        /// FromBytes.
        /// </summary>
        private ReplicationObjectDefinitionClass _updatedValue = null;
        private bool _alreadyDisposed = false;

        public ReplicationUnsolicitedEventClass()
        {
        }

        public ReplicationUnsolicitedEventClass(ReplicationMessageEvent eventType)
        {
            // Marks the header as OneWay so that BytesToMessage recreates this class from the
            // bytes.
            this.UnsolicitedEventBase.BaseMessage.Message = ReplicationMessageType.OneWay;
            this.UnsolicitedEventBase.EventType = eventType;
        }

        ~ReplicationUnsolicitedEventClass()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the value only on the explicit Dispose path; the finalizer passes false and
        /// does nothing. Once the flag is set, repeated calls return at once.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (!this._alreadyDisposed)
            {
                if (isDisposing)
                {
                    if (this._updatedValue != null)
                    {
                        this._updatedValue.Dispose();
                    }
                    this._updatedValue = null;
                    this._alreadyDisposed = true;
                }
            }
        }

        public int EnumId
        {
            get
            {
                return this.UnsolicitedEventBase.EnumId;
            }
            set
            {
                this.UnsolicitedEventBase.EnumId = value;
            }
        }

        public int MessageId
        {
            get
            {
                return this.UnsolicitedEventBase.MsgId;
            }
            set
            {
                this.UnsolicitedEventBase.MsgId = value;
            }
        }

        public Guid EnumIdentifier
        {
            get
            {
                return this.UnsolicitedEventBase.EnumIdentifier;
            }
            set
            {
                this.UnsolicitedEventBase.EnumIdentifier = value;
            }
        }

        public Guid ItemGuid
        {
            get
            {
                return this.UnsolicitedEventBase.ItemGuid;
            }
            set
            {
                this.UnsolicitedEventBase.ItemGuid = value;
            }
        }

        public Guid ItemTypeGuid
        {
            get
            {
                return this.UnsolicitedEventBase.ItemTypeGuid;
            }
            set
            {
                this.UnsolicitedEventBase.ItemTypeGuid = value;
            }
        }

        public ReplicationMessageEvent Event
        {
            get
            {
                return this.UnsolicitedEventBase.EventType;
            }
            set
            {
                this.UnsolicitedEventBase.EventType = value;
            }
        }

        /// <summary>
        /// The setter replaces the reference without disposing the previous value; only the value
        /// held when Dispose runs gets disposed.
        /// </summary>
        public ReplicationObjectDefinitionClass UpdatedValue
        {
            get
            {
                return this._updatedValue;
            }
            set
            {
                this._updatedValue = value;
            }
        }

        public byte[] ObjectBytes
        {
            get
            {
                return this._updatedValue.ObjectBytes;
            }
        }

        /// <summary>
        /// Header size plus value size, the same length ToBytes returns; with no value attached
        /// only the header counts.
        /// </summary>
        public int Size
        {
            get
            {
                int num = Marshal.SizeOf(typeof(ReplicationUnsolicitedEventBase));
                if (this._updatedValue != null)
                {
                    num += this._updatedValue.Size;
                }
                return num;
            }
        }

        /// <summary>
        /// Header first, then value, because FromBytes assumes the value starts exactly at SizeOf.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] bytes = null;
            using (ManagedByteArray array = new ManagedByteArray())
            {
                array.Append(MarshalHelper.StructureToByteArray(this.UnsolicitedEventBase));
                if (this._updatedValue != null)
                {
                    array.Append(this._updatedValue.ToBytes());
                }
                bytes = array.Bytes;
            }
            return bytes;
        }

        /// <summary>
        /// Works at any offset, but BytesToMessage calls it with 0, since the struct's leading
        /// ReplicationMessage is the header used to pick this type.
        /// </summary>
        public void FromBytes(ref byte[] bytes, int offset)
        {
            try
            {
                MarshalHelper.ByteArrayToObject<ReplicationUnsolicitedEventBase>(bytes, offset, ref this.UnsolicitedEventBase);
                // For a buffer read at offset 0 the value part starts at SizeOf.
                offset += ReplicationUnsolicitedEventBase.SizeOf;
                // If the buffer ends exactly at the header, no value is created and any previous
                // one stays.
                if (bytes.Length > offset)
                {
                    this._updatedValue = new ReplicationObjectDefinitionClass();
                    this._updatedValue.FromBytes(ref bytes, offset);
                }
            }
            catch (Exception exception)
            {
                // The exception is logged and not rethrown, so the method returns normally with
                // whatever fields were set before the failure.
                Valdano.Utility.Log.Logging.Add(exception);
            }
        }

        /// <summary>
        /// Pack=1 with sequential layout removes padding, so fields sit in declaration order with
        /// no gaps: the header, a 4-byte int, the event field, three 16-byte GUIDs and a final
        /// 4-byte int, which is also the wire order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct ReplicationUnsolicitedEventBase
        {
            public ReplicationMessage BaseMessage;
            public int MsgId;
            public ReplicationMessageEvent EventType;
            public Guid ItemGuid;
            public Guid ItemTypeGuid;
            public Guid EnumIdentifier;
            public int EnumId;
            /// <summary>
            /// Computed once and used by FromBytes as the split point between header and value.
            /// </summary>
            public static readonly int SizeOf = Marshal.SizeOf(typeof(ReplicationUnsolicitedEventBase));
        }
    }
}
