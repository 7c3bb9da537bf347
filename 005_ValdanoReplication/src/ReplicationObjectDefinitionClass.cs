/*
 * Carries one serialized object as a length-prefixed blob: a packed header holding only the byte
 * count, followed by that many payload bytes. The object constructor converts the value with
 * ReplicationObjectConverter and records its length, or 0 when there is nothing to store. ToBytes
 * writes the header and then the payload, and FromBytes reads the header and then copies exactly
 * ObjectSize bytes after it. Size reports the header plus the payload, and callers use it to step
 * over definitions that sit back to back in one array. ToObject rebuilds a value of the type the
 * caller asks for from the stored bytes.
 */
namespace Valdano.Replication
{
    using Valdano.Utility.Helpers;
    using Valdano.Utility.WindowsAPI;
    using System;
    using System.Runtime.InteropServices;

    internal class ReplicationObjectDefinitionClass : IReplicationMessage, IDisposable
    {
        private bool _alreadyDisposed = false;
        /// <summary>
        /// ObjectSize in this header must equal the length of _objBytes, or Size and the written
        /// bytes disagree with what FromBytes reads back.
        /// </summary>
        private ReplicationObjectDefinitionBase ObjDefenition;
        private byte[] _objBytes;

        public ReplicationObjectDefinitionClass()
        {
        }

        public ReplicationObjectDefinitionClass(object obj)
        {
            // A null object leaves _objBytes null, so ObjectSize is 0 and no payload bytes are
            // written.
            if (obj != null)
            {
                this._objBytes = ReplicationObjectConverter.ConvertToBytes(obj);
            }
            if (this._objBytes != null)
            {
                this.ObjDefenition.ObjectSize = this._objBytes.Length;
            }
            else
            {
                this.ObjDefenition.ObjectSize = 0;
            }
        }

        ~ReplicationObjectDefinitionClass()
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
                    // After disposal ObjectBytes returns null, and ToObject passes a null array to
                    // the converter.
                    this._objBytes = null;
                    this._alreadyDisposed = true;
                }
            }
        }

        public byte[] ObjectBytes
        {
            get
            {
                return this._objBytes;
            }
        }

        public object ToObject(Type objectType)
        {
            // Passing by ref allows the converter to replace the stored array.
            return ReplicationObjectConverter.ConvertToObject(objectType, ref this._objBytes);
        }

        public int Size
        {
            get
            {
                // The header holds a single int, so it is 4 bytes; a 10-byte payload gives 4 + 10
                // = 14.
                int num = ReplicationObjectDefinitionClass.ReplicationObjectDefinitionBase.SizeOf;
                if (this._objBytes != null)
                {
                    num += this._objBytes.Length;
                }
                return num;
            }
        }

        public byte[] ToBytes()
        {
            byte[] bytes = null;
            using (ManagedByteArray array = new ManagedByteArray())
            {
                array.Append(MarshalHelper.StructureToByteArray(this.ObjDefenition));
                if (this._objBytes != null)
                {
                    array.Append(this._objBytes);
                }
                // The result is taken from Bytes inside the using block, before the array is
                // disposed.
                bytes = array.Bytes;
            }
            return bytes;
        }

        public void FromBytes(ref byte[] bytes, int offset)
        {
            MarshalHelper.ByteArrayToObject<ReplicationObjectDefinitionBase>(bytes, offset, ref this.ObjDefenition);
            offset += ReplicationObjectDefinitionClass.ReplicationObjectDefinitionBase.SizeOf;
            // A zero or negative ObjectSize copies nothing, and _objBytes keeps its current value,
            // which is null on a freshly constructed instance.
            if (this.ObjDefenition.ObjectSize > 0)
            {
                // The length is compared with the bytes remaining rather than with offset +
                // ObjectSize, so a huge ObjectSize cannot overflow the sum. For example, with a
                // 20-byte array and the payload starting at offset 4, an ObjectSize of 17 exceeds
                // the 16 bytes left and throws.
                if (offset > bytes.Length || this.ObjDefenition.ObjectSize > bytes.Length - offset)
                {
                    throw new ArgumentException("Object size exceeds the remaining message length", "bytes");
                }
                this._objBytes = new byte[this.ObjDefenition.ObjectSize];
                Buffer.BlockCopy(bytes, offset, this._objBytes, 0, this.ObjDefenition.ObjectSize);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        private struct ReplicationObjectDefinitionBase
        {
            public int ObjectSize;
            public static readonly int SizeOf = Marshal.SizeOf(typeof(ReplicationObjectDefinitionBase));
        }
    }
}
