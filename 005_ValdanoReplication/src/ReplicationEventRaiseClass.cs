/*
 * Holds a fixed-size, byte-packed event-raise message and converts it to and from bytes through
 * MarshalHelper. The message is the common message header followed by an item GUID, an enum
 * identifier, an enum value and an event-args GUID. The four-argument constructor sets the header
 * type to EventRaise and fills the fields for sending. The parameterless constructor leaves the
 * struct zeroed so that FromBytes can fill it from received data. Size is the marshalled struct
 * size, which does not depend on content, and Dispose only sets a flag.
 */
namespace Valdano.Replication
{
    using Valdano.Utility.WindowsAPI;
    using System;
    using System.Runtime.InteropServices;

    internal class ReplicationEventRaiseClass : IReplicationMessage, IDisposable
    {
        private bool _alreadyDisposed = false;
        /// <summary>
        /// A public field rather than a property, so FromBytes can pass it by ref and MarshalHelper
        /// can overwrite it in place.
        /// </summary>
        public ReplicationEventRaise BaseMessage;

        public ReplicationEventRaiseClass()
        {
        }

        public ReplicationEventRaiseClass(Guid itemGuid, Guid enumIdentifier, int enumValue, Guid eventArgsGuid)
        {
            // The type is written into the nested header so the receiver can tell which message
            // layout follows.
            this.BaseMessage.BaseMessage.Message = ReplicationMessageType.EventRaise;
            this.BaseMessage.ItemGuid = itemGuid;
            this.BaseMessage.EnumIdentifier = enumIdentifier;
            this.BaseMessage.EnumValue = enumValue;
            this.BaseMessage.EventArgsGuid = eventArgsGuid;
        }

        ~ReplicationEventRaiseClass()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Nothing is released here; the flag is set only on an explicit Dispose, and the finalizer
        /// path does nothing.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (!this._alreadyDisposed)
            {
                if (isDisposing)
                {
                    this._alreadyDisposed = true;
                }
            }
        }

        public Guid EventArgsGuid
        {
            get
            {
                return this.BaseMessage.EventArgsGuid;
            }
        }

        public Guid ItemGuid
        {
            get
            {
                return this.BaseMessage.ItemGuid;
            }
        }

        public Guid EnumIdentifier
        {
            get
            {
                return this.BaseMessage.EnumIdentifier;
            }
        }

        public int EnumValue
        {
            get
            {
                return this.BaseMessage.EnumValue;
            }
        }

        public int Size
        {
            get
            {
                // This is the same for every instance, because every field of the struct has a
                // fixed size.
                return ReplicationEventRaiseClass.ReplicationEventRaise.SizeOf;
            }
        }

        public byte[] ToBytes()
        {
            return MarshalHelper.StructureToByteArray(this.BaseMessage);
        }

        public void FromBytes(ref byte[] bytes, int offset)
        {
            // Overwrites every field, the header's message type included, from the bytes starting
            // at offset.
            MarshalHelper.ByteArrayToObject<ReplicationEventRaiseClass.ReplicationEventRaise>(bytes, offset, ref this.BaseMessage);
        }

        /// <summary>
        /// Sequential layout with Pack=1 places the fields in declaration order with no padding, so
        /// SizeOf is the header size plus 16 + 16 + 4 + 16 = 52 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct ReplicationEventRaise
        {
            public ReplicationMessage BaseMessage;
            public Guid ItemGuid;
            public Guid EnumIdentifier;
            public int EnumValue;
            public Guid EventArgsGuid;
            public static readonly int SizeOf = Marshal.SizeOf(typeof(ReplicationEventRaise));
        }
    }
}
