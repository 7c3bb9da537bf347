/*
 * Wraps a fixed-layout client property update header (item GUID, enum identifier GUID and enum
 * value) together with an optional serialized value, and converts both to and from bytes. ToBytes
 * writes the header struct followed by the value's bytes, and FromBytes reads the header at an
 * offset and treats any trailing bytes as the value. Size reports that same header-plus-value
 * length, and Dispose releases the held value.
 */
namespace Valdano.Replication
{
    using Valdano.Utility.Helpers;
    using Valdano.Utility.WindowsAPI;
    using System;
    using System.Runtime.InteropServices;

    internal class ReplicationClientPropertyUpdateMessageClass : IReplicationMessage, IDisposable
    {
        /// <summary>
        /// Filled in place by FromBytes through a ref argument, which needs a field and not a
        /// property; the constructor can write its nested BaseMessage.Message for the same reason.
        /// </summary>
        public ReplicationClientPropertyUpdateMessage BaseMessage;
        /// <summary>
        /// Null until the value constructor or a FromBytes call that finds trailing bytes sets it;
        /// Dispose disposes and clears it.
        /// </summary>
        private ReplicationObjectDefinitionClass _updatedValue = null;
        private bool _alreadyDisposed = false;

        public ReplicationClientPropertyUpdateMessageClass()
        {
        }

        public ReplicationClientPropertyUpdateMessageClass(Guid itemGuid, Guid enumIdentifierGuid, int enumValue, object value)
        {
            // Tags the header so that BytesToMessage maps these bytes back to this class.
            this.BaseMessage.BaseMessage.Message = ReplicationMessageType.ClientPropertyUpdate;
            this._updatedValue = new ReplicationObjectDefinitionClass(value);
            this.BaseMessage.ItemGuid = itemGuid;
            this.BaseMessage.EnumIdentifierGuid = enumIdentifierGuid;
            this.BaseMessage.EnumValue = enumValue;
        }

        ~ReplicationClientPropertyUpdateMessageClass()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit Dispose path releases the value and sets the flag; the finalizer
        /// passes false and does nothing, and once the flag is set later calls return at once.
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

        public Guid ItemGuid
        {
            get
            {
                return this.BaseMessage.ItemGuid;
            }
        }

        public Guid EnumIdentifierGuid
        {
            get
            {
                return this.BaseMessage.EnumIdentifierGuid;
            }
        }

        public int EnumValue
        {
            get
            {
                return this.BaseMessage.EnumValue;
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
        /// Returns null when no value was set or read, for example when a received buffer ended
        /// right after the header.
        /// </summary>
        public object GetUpdatedValue(System.Type objectType)
        {
            if (this._updatedValue != null)
            {
                return this._updatedValue.ToObject(objectType);
            }
            return null;
        }

        /// <summary>
        /// With no value this is just the struct size, matching the length ToBytes produces.
        /// </summary>
        public int Size
        {
            get
            {
                int num = Marshal.SizeOf(typeof(ReplicationClientPropertyUpdateMessage));
                if (this._updatedValue != null)
                {
                    num += this._updatedValue.Size;
                }
                return num;
            }
        }

        /// <summary>
        /// Header bytes first and value bytes directly after, the order FromBytes expects when it
        /// splits at SizeOf.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] bytes = null;
            using (ManagedByteArray array = new ManagedByteArray())
            {
                array.Append(MarshalHelper.StructureToByteArray(this.BaseMessage));
                if (this._updatedValue != null)
                {
                    array.Append(this._updatedValue.ToBytes());
                }
                bytes = array.Bytes;
            }
            return bytes;
        }

        public void FromBytes(ref byte[] bytes, int offset)
        {
            try
            {
                MarshalHelper.ByteArrayToObject<ReplicationClientPropertyUpdateMessage>(bytes, offset, ref this.BaseMessage);
                // Moves past the header; for a buffer read at offset 0 the value starts at SizeOf.
                offset += ReplicationClientPropertyUpdateMessage.SizeOf;
                // Bytes left after the header mean a value was sent; if the buffer length equals
                // offset, _updatedValue is left as it was.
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
        /// Sequential layout with Pack=1 leaves no padding, so the wire size is the
        /// ReplicationMessage header plus 16 bytes per GUID and 4 for the int, 36 bytes beyond the
        /// header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct ReplicationClientPropertyUpdateMessage
        {
            public ReplicationMessage BaseMessage;
            public Guid ItemGuid;
            public Guid EnumIdentifierGuid;
            public int EnumValue;
            /// <summary>
            /// Computed once and used by FromBytes as the point where the value begins.
            /// </summary>
            public static readonly int SizeOf = Marshal.SizeOf(typeof(ReplicationClientPropertyUpdateMessage));
        }
    }
}
