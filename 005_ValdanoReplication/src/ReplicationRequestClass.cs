/*
 * Builds and reads a request message. It is a packed fixed header (type Request, call kind, enum
 * GUID, object GUID, member id, request id, return flag and parameter count) followed by one
 * length-prefixed object definition per parameter. A sender constructs the request, sets its
 * properties, calls SetParameters and then ToBytes. A receiver constructs an empty request, calls
 * FromBytes, then calls GetParameters with the expected types to rebuild the arguments. FromBytes
 * trusts the parameter count in the header to know how many definitions to read, so that count has
 * to match the list when bytes are written. Disposing the request also disposes every parameter
 * definition it holds.
 */
namespace Valdano.Replication
{
    using Valdano.Utility.Helpers;
    using Valdano.Utility.WindowsAPI;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    internal class ReplicationRequestClass : IReplicationMessage, IDisposable
    {
        public ReplicationRequestBase RequestBase;
        /// <summary>
        /// The list owns its definitions; Dispose disposes each one and then sets the list to null.
        /// </summary>
        private List<ReplicationObjectDefinitionClass> _parameters;
        private bool _alreadyDisposed = false;

        public ReplicationRequestClass()
        {
            // The list is created here so both SetParameters and FromBytes can append to it; the
            // call-kind constructor chains through this one.
            this._parameters = new List<ReplicationObjectDefinitionClass>();
            this.RequestBase.BaseMessage.Message = ReplicationMessageType.Request;
            this.RequestBase.MethodParamterCount = 0;
            this.RequestBase.ReqId = 0;
            this.RequestBase.EnumGuid = Guid.Empty;
            this.RequestBase.MemberId = 0;
            this.RequestBase.ReturnExpected = false;
            this.RequestBase.ObjectGuid = Guid.Empty;
        }

        public ReplicationRequestClass(ReplicationMessageEvent call) : this()
        {
            this.RequestBase.MessageEvent = call;
        }

        ~ReplicationRequestClass()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// After this runs the list is null, so Size, ToBytes and FromBytes fail on it, while
        /// GetParameters returns an empty array.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (!this._alreadyDisposed)
            {
                if (isDisposing)
                {
                    if (this._parameters != null)
                    {
                        foreach (ReplicationObjectDefinitionClass parameter in this._parameters)
                        {
                            parameter.Dispose();
                        }
                        this._parameters.Clear();
                        this._parameters = null;
                    }
                    this._alreadyDisposed = true;
                }
            }
        }

        public bool ReturnExpected
        {
            get
            {
                return this.RequestBase.ReturnExpected;
            }
            set
            {
                this.RequestBase.ReturnExpected = value;
            }
        }

        public int RequestMessageId
        {
            get
            {
                return this.RequestBase.ReqId;
            }
            set
            {
                this.RequestBase.ReqId = value;
            }
        }

        public int MemberId
        {
            get
            {
                return this.RequestBase.MemberId;
            }
            set
            {
                this.RequestBase.MemberId = value;
            }
        }

        public Guid EnumGuid
        {
            get
            {
                return this.RequestBase.EnumGuid;
            }
            set
            {
                this.RequestBase.EnumGuid = value;
            }
        }

        public Guid ItemGuid
        {
            get
            {
                return this.RequestBase.ObjectGuid;
            }
            set
            {
                this.RequestBase.ObjectGuid = value;
            }
        }

        public ReplicationMessageEvent Call
        {
            get
            {
                return this.RequestBase.MessageEvent;
            }
        }

        public int Size
        {
            get
            {
                // Example: two parameters with 10-byte and empty payloads give header + (4 + 10) +
                // (4 + 0) = header + 18.
                int num = ReplicationRequestClass.ReplicationRequestBase.SizeOf;
                foreach (ReplicationObjectDefinitionClass parameter in this._parameters)
                {
                    num += parameter.Size;
                }
                return num;
            }
        }

        public byte[] ToBytes()
        {
            byte[] bytes = null;
            using (ManagedByteArray array = new ManagedByteArray())
            {
                // Header first, then parameters in list order, the same order FromBytes reads them
                // back.
                array.Append(MarshalHelper.StructureToByteArray(this.RequestBase));
                foreach (ReplicationObjectDefinitionClass parameter in this._parameters)
                {
                    array.Append(parameter.ToBytes());
                }
                bytes = array.Bytes;
            }
            return bytes;
        }

        public void FromBytes(ref byte[] bytes, int offset)
        {
            MarshalHelper.ByteArrayToObject<ReplicationRequestBase>(bytes, offset, ref this.RequestBase);
            offset += ReplicationRequestClass.ReplicationRequestBase.SizeOf;
            // Each definition reports its own Size (4-byte length plus payload), which moves
            // offset to the next one. For a header of H bytes at 0 and a first payload of 10
            // bytes, the second definition starts at H + 14.
            for (int i = 0; i < this.RequestBase.MethodParamterCount; i++)
            {
                ReplicationObjectDefinitionClass item = new ReplicationObjectDefinitionClass();
                item.FromBytes(ref bytes, offset);
                // Items are appended to whatever the list already holds.
                this._parameters.Add(item);
                offset += item.Size;
            }
        }

        public void SetParameters(object[] parameters)
        {
            // A null array writes a count of zero and adds no definitions.
            if (parameters == null)
            {
                this.RequestBase.MethodParamterCount = 0;
            }
            else
            {
                this.RequestBase.MethodParamterCount = parameters.Length;
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Each element becomes one definition, and a null element becomes a
                    // zero-length payload.
                    this._parameters.Add(new ReplicationObjectDefinitionClass(parameters[i]));
                }
            }
        }

        public object[] GetParameters(Type[] paramTypeList)
        {
            if (paramTypeList == null)
            {
                throw new ArgumentNullException("paramTypeList");
            }
            // Returned unchanged when the list is null, which is the state after Dispose.
            object[] objArray = new object[0];
            if (this._parameters != null)
            {
                // Types are matched to parameters by position, so the counts must be equal.
                if (this._parameters.Count != paramTypeList.Length)
                {
                    throw new Exception("paramTypeList invalid length");
                }
                objArray = new object[this._parameters.Count];
                for (int i = 0; i < this._parameters.Count; i++)
                {
                    // Each payload is converted with the type at the same index.
                    objArray[i] = this._parameters[i].ToObject(paramTypeList[i]);
                }
            }
            return objArray;
        }

        /// <summary>
        /// Packed with no padding; the bool field marshals by default as a 4-byte value, and that
        /// counts toward SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct ReplicationRequestBase
        {
            public ReplicationMessage BaseMessage;
            public ReplicationMessageEvent MessageEvent;
            public Guid EnumGuid;
            public Guid ObjectGuid;
            public int MemberId;
            public int ReqId;
            public bool ReturnExpected;
            /// <summary>
            /// Written to the wire and read back by FromBytes as the number of parameter
            /// definitions that follow.
            /// </summary>
            public int MethodParamterCount;
            public static readonly int SizeOf = Marshal.SizeOf(typeof(ReplicationRequestBase));
        }
    }
}
