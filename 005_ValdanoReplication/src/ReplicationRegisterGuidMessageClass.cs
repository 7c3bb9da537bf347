/*
 * Holds a fixed-size packed message that carries one GUID after the common header and is tagged
 * RegisterGuid. The GUID constructor builds a message for sending. The parameterless constructor
 * leaves a zeroed struct for FromBytes to fill. Serialization goes through MarshalHelper in both
 * directions, Size is constant, and Dispose only sets a flag.
 */
namespace Valdano.Replication
{
    using Valdano.Utility.WindowsAPI;
    using System;
    using System.Runtime.InteropServices;

    internal class ReplicationRegisterGuidMessageClass : IReplicationMessage, IDisposable
    {
        /// <summary>
        /// A public field so FromBytes can hand it by ref to MarshalHelper for an in-place
        /// overwrite.
        /// </summary>
        public ReplicationRegisterGuidMessage BaseMessage;
        private bool _alreadyDisposed = false;

        public ReplicationRegisterGuidMessageClass()
        {
        }

        public ReplicationRegisterGuidMessageClass(Guid registerGuid)
        {
            // The header type is what lets the receiving side pick this layout.
            this.BaseMessage.BaseMessage.Message = ReplicationMessageType.RegisterGuid;
            this.BaseMessage.RegisterGuid = registerGuid;
        }

        ~ReplicationRegisterGuidMessageClass()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// No resources are held; the flag is set only on an explicit Dispose.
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

        public Guid RegisterGuid
        {
            get
            {
                return this.BaseMessage.RegisterGuid;
            }
        }

        public int Size
        {
            get
            {
                // With Pack=1 this is the header size plus the 16-byte GUID.
                return ReplicationRegisterGuidMessageClass.ReplicationRegisterGuidMessage.SizeOf;
            }
        }

        public byte[] ToBytes()
        {
            return MarshalHelper.StructureToByteArray(this.BaseMessage);
        }

        public void FromBytes(ref byte[] bytes, int offset)
        {
            // The header's message type is overwritten from the data along with the GUID.
            MarshalHelper.ByteArrayToObject<ReplicationRegisterGuidMessageClass.ReplicationRegisterGuidMessage>(bytes, offset, ref this.BaseMessage);
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct ReplicationRegisterGuidMessage
        {
            public ReplicationMessage BaseMessage;
            public Guid RegisterGuid;
            public static readonly int SizeOf = Marshal.SizeOf(typeof(ReplicationRegisterGuidMessage));
        }
    }
}
