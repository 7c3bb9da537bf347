/*
 * Holds a fixed-size packed registration-request message: the common header, tagged
 * RegisterRequest, followed by an application GUID. The GUID constructor prepares a message for
 * sending, and the parameterless one is filled by FromBytes. The GUID has no wrapper property, so
 * callers read it through the public BaseMessage field. Size is constant, and Dispose only sets a
 * flag.
 */
namespace Valdano.Replication
{
    using Valdano.Utility.WindowsAPI;
    using System;
    using System.Runtime.InteropServices;

    internal class ReplicationRegisterRequestMessageClass : IReplicationMessage, IDisposable
    {
        /// <summary>
        /// A public field so MarshalHelper can fill it by ref; it is also the only way to reach
        /// ApplicationGuid.
        /// </summary>
        public ReplicationRegisterRequestMessage BaseMessage;
        private bool _alreadyDisposed = false;

        ~ReplicationRegisterRequestMessageClass()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Nothing is released; the flag is set only when Dispose is called explicitly.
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

        public ReplicationRegisterRequestMessageClass()
        {
        }

        public ReplicationRegisterRequestMessageClass(Guid appGuid)
        {
            // Tags the header so the receiver knows which layout follows.
            this.BaseMessage.BaseMessage.Message = ReplicationMessageType.RegisterRequest;
            this.BaseMessage.ApplicationGuid = appGuid;
        }

        public int Size
        {
            get
            {
                // Header size plus 16 bytes for the GUID, with no padding because of Pack=1.
                return ReplicationRegisterRequestMessageClass.ReplicationRegisterRequestMessage.SizeOf;
            }
        }

        public byte[] ToBytes()
        {
            return MarshalHelper.StructureToByteArray(this.BaseMessage);
        }

        public void FromBytes(ref byte[] bytes, int offset)
        {
            // Replaces the whole struct, header type included, with the bytes at offset.
            MarshalHelper.ByteArrayToObject<ReplicationRegisterRequestMessageClass.ReplicationRegisterRequestMessage>(bytes, offset, ref this.BaseMessage);
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct ReplicationRegisterRequestMessage
        {
            public ReplicationMessage BaseMessage;
            public Guid ApplicationGuid;
            public static readonly int SizeOf = Marshal.SizeOf(typeof(ReplicationRegisterRequestMessage));
        }
    }
}
