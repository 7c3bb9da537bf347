/*
 * Converts values to and from the byte arrays used for replication, choosing an encoding by the
 * value's type. CanReplicate decides which property types are allowed. ReplicationSize gives the
 * fixed byte size for such a type. ConvertToBytes encodes a live object, and ConvertToObject
 * decodes bytes when given the expected Type. Objects deriving from ReplicationBase are never sent
 * by content: both directions carry only their Guid, and the receiving side resolves it through
 * ReplicationManager.GetItem, so such objects must already be registered there. Each encoding
 * branch must stay paired with its decoding branch, and the two methods test types in different
 * orders.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Drawing.Imaging;
using Valdano.Utility.WindowsAPI;
using System.Drawing;

namespace Valdano.Replication
{
    public static class ReplicationObjectConverter
    {
        /// <summary>
        /// Returns the fixed number of bytes a value of the given type takes when encoded, or 0
        /// when CanReplicate rejects the type. Byte and SByte report 2 because ConvertToBytes
        /// widens them to Int16, and Char also encodes to two bytes. ReplicationBase types report
        /// the size of a Guid, since only the Guid is sent.
        /// </summary>
        public static int ReplicationSize(Type type)
        {
            int size = 0;
            if (CanReplicate(type))
            {
                if (typeof(ReplicationBase).IsAssignableFrom(type))
                {
                    size = ReplicationSize(typeof(Guid));
                }
                else if (type == typeof(Boolean))
                {
                    size = sizeof(Boolean);
                }
                else if (type == typeof(Char) || type == typeof(Byte) || type == typeof(SByte))
                {
                    size = sizeof(Int16);
                }
                else
                {
                    // Variable-length types such as String and Byte[] have no marshalled size, and
                    // Marshal.SizeOf throws for them rather than returning a length.
                    size = Marshal.SizeOf(type);
                }
            }
            return size;
        }

        /// <summary>
        /// Reports whether a property of this type can be replicated. The tests run in order and
        /// the first match wins; the generic branch accepts only ReplicatedList&lt;&gt;, and the
        /// interface branch accepts only interfaces marked with ReplicationInterfaceAttribute. Any
        /// exception inside is swallowed and yields false. This includes the one thrown for an
        /// unlisted primitive and the NullReferenceException a null type causes, so IntPtr, which
        /// is primitive but unlisted, returns false.
        /// </summary>
        public static bool CanReplicate(Type type)
        {
            bool convert = false;
            try
            {
                if (type.IsPrimitive)
                {
                    if (type == typeof(Boolean) ||
                        type == typeof(Byte) ||
                        type == typeof(SByte) ||
                        type == typeof(Int16) ||
                        type == typeof(UInt16) ||
                        type == typeof(Int32) ||
                        type == typeof(UInt32) ||
                        type == typeof(Int64) ||
                        type == typeof(UInt64) ||
                        type == typeof(Char) ||
                        type == typeof(Double) ||
                        type == typeof(float))
                    {
                        convert = true;
                    }
                    else
                    {
                        throw new Exception("ObjectConverter: Unknown primtive type.");
                    }
                }
                else if (type == typeof(String))
                {
                    convert = true;
                }
                else if (typeof(Guid) == type)
                {
                    convert = true;
                }
                else if (typeof(Version) == type)
                {
                    convert = true;
                }
                else if (typeof(Byte[]) == type)
                {
                    convert = true;
                }
                else if (typeof(Enum).IsAssignableFrom(type))
                {
                    convert = true;
                }
                else if (type.IsLayoutSequential)
                {
                    convert = true;
                }
                else if (typeof(DateTime) == type)
                {
                    convert = true;
                }
                else if (typeof(Bitmap) == type)
                {
                    convert = true;
                }
                else if (typeof(Type) == type)
                {
                    convert = true;
                }
                else if (typeof(ReplicationBase).IsAssignableFrom(type))
                {
                    convert = true;
                }
                else if (type.IsGenericType)
                {
                    if (typeof(ReplicatedList<>) == type.GetGenericTypeDefinition())
                    {
                        convert = true;
                    }
                }
                else if (typeof(IReplicatedType) == type)
                {
                    convert = true;
                }
                else if (type.IsInterface)
                {
                    if (type.GetCustomAttributes(typeof(ReplicationInterfaceAttribute), false).Length > 0)
                    {
                        convert = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return convert;
        }

        /// <summary>
        /// Encodes a non-null object into the bytes the matching ConvertToObject branch expects,
        /// choosing the encoding from the object's runtime type. Numeric values go through
        /// BitConverter, so the byte order is that of the running machine. Throws
        /// ArgumentNullException for null, and a general Exception for a type no branch handles.
        /// </summary>
        static public byte[] ConvertToBytes(Object obj)
        {
            if (obj == null) throw new ArgumentNullException("obj is null");
            byte[] bytes = null;

            Type t = obj.GetType();

            //Replication Managed Objects - Send a reference Guid - Always send Guid for Replication object
            if (typeof(ReplicationBase).IsAssignableFrom(t))
            {
                bytes = MarshalHelper.StructureToByteArray((obj as ReplicationBase).Guid);
            }

            //Primitive Intrinsic Types
            else if (t == typeof(Boolean))
            {
                bytes = BitConverter.GetBytes((Boolean)obj);
            }
            else if (t == typeof(Byte))
            {
                // Byte and SByte are widened to Int16, giving two bytes, and ConvertToObject reads
                // back only bytes[0]. For example, Byte 200 becomes C8 00 on a little-endian
                // machine.
                bytes = BitConverter.GetBytes(Convert.ToInt16((Byte)obj));
            }
            else if (t == typeof(SByte))
            {
                bytes = BitConverter.GetBytes(Convert.ToInt16((SByte)obj));
            }
            else if (t == typeof(Int16))
            {
                bytes = BitConverter.GetBytes((Int16)obj);
            }
            else if (t == typeof(UInt16))
            {
                bytes = BitConverter.GetBytes((UInt16)obj);
            }
            else if (t == typeof(Int32))
            {
                bytes = BitConverter.GetBytes((Int32)obj);
            }
            else if (t == typeof(UInt32))
            {
                bytes = BitConverter.GetBytes((UInt32)obj);
            }
            else if (t == typeof(Int64))
            {
                bytes = BitConverter.GetBytes((Int64)obj);
            }
            else if (t == typeof(UInt64))
            {
                bytes = BitConverter.GetBytes((UInt64)obj);
            }
            else if (t == typeof(Char))
            {
                bytes = BitConverter.GetBytes((Char)obj);
            }
            else if (t == typeof(Double))
            {
                bytes = BitConverter.GetBytes((Double)obj);
            }
            else if (t == typeof(float))
            {
                bytes = BitConverter.GetBytes((float)obj);
            }

                
            //Reference Type - Strings, Arrays
            else if (t == typeof(System.String))
            {
                // Strings are encoded as UTF-16 with no length prefix or terminator, so "ab"
                // becomes 4 bytes and the receiver treats the whole array as the string.
                bytes = Encoding.Unicode.GetBytes((System.String)obj);
            }

            //Enum
            else if (t.BaseType == typeof(System.Enum))
            {
                Type et = Enum.GetUnderlyingType(t);

                if (et == typeof(Int64))
                {
                    bytes = BitConverter.GetBytes(Convert.ToInt64(obj));
                }
                else if (et == typeof(UInt64))
                {
                    bytes = BitConverter.GetBytes(Convert.ToUInt64(obj));
                }
                else if (et == typeof(Int32))
                {
                    bytes = BitConverter.GetBytes(Convert.ToInt32(obj));
                }
                else if (et == typeof(UInt32))
                {
                    bytes = BitConverter.GetBytes(Convert.ToUInt32(obj));
                }
                else if (et == typeof(Int16))
                {
                    bytes = BitConverter.GetBytes(Convert.ToInt16(obj));
                }
                else if (et == typeof(UInt16))
                {
                    bytes = BitConverter.GetBytes(Convert.ToUInt16(obj));
                }
                else if (et == typeof(Byte))
                {
                    // A Byte-based enum takes one byte, unlike a plain Byte, which is widened to
                    // two.
                    bytes = new Byte[1];
                    bytes[0] = (Byte)obj;
                }
            }

            //Value Types - Guid, Version, byte arrays and other structs.
            else if (t == typeof(System.Guid))
            {
                bytes = MarshalHelper.StructureToByteArray(obj);
            }
            else if (t == typeof(Version))
            {
                // Version is sent as its text form in UTF-16, so version 1.2 becomes the text
                // "1.2", 6 bytes, and is parsed back with the Version constructor.
                bytes = System.Text.Encoding.Unicode.GetBytes(obj.ToString());
            }
            else if (t == typeof(Byte[]))
            {
                // Byte arrays are cloned, so later changes to the caller's array do not alter the
                // encoded bytes.
                bytes = ((Byte[])obj).Clone() as Byte[];
            }
            else if (t.IsLayoutSequential)
            {
                // Other sequentially laid out types are copied through MarshalHelper as raw
                // structure bytes.
                bytes = MarshalHelper.StructureToByteArray(obj);
            }

            //Things that we are unable to determine how to convert
            else
            {
                if (obj is DateTime)
                {
                    // DateTime is sent as its Ticks count alone, 8 bytes; the receiver rebuilds it
                    // with new DateTime(ticks), so the Kind is not carried.
                    bytes = BitConverter.GetBytes(((DateTime)obj).Ticks);
                }
                else if (obj is Bitmap)
                {
                    // Bitmaps are saved in BMP format into a memory stream, and the whole stream
                    // content is sent.
                    MemoryStream ms = new MemoryStream();
                    (obj as Bitmap).Save(ms, ImageFormat.Bmp);
                    bytes = ms.ToArray();
                    ms.Dispose();
                }
                else if (obj is IReplicatedType)
                {
                    // The object encodes itself; the receiver creates an instance with a
                    // parameterless constructor and calls FromBytes with these bytes.
                    bytes = (obj as IReplicatedType).ToBytes();
                }
                else if (obj is ReplicatedList)
                {
                    // A ReplicatedList is encoded as each item's encoding, then each placeholder's
                    // encoding, all concatenated with no count or per-item length added here. Each
                    // element goes back through ConvertToBytes, so elements that derive from
                    // ReplicationBase contribute only their Guid.
                    ReplicatedList list = obj as ReplicatedList;
                    byte[] sendArray = null;
                    if (list != null)
                    {
                        object[] objArray = list.Items;
                        var placeholders = list.PlaceHolderList;
                        int index1 = 0;
                        bool doneloop = false;
                        int arrayMult = 1;
                        byte[] sendArrayLarge = null;
                        // The final size is unknown in advance, so each failed pass retries with a
                        // buffer 4096 bytes larger and re-encodes every element. For elements
                        // totalling 5000 bytes, the 4096-byte pass fails, the 8192-byte pass
                        // succeeds, and the result is trimmed to 5000. The strict < test needs at
                        // least one spare byte, so exactly 4096 bytes of data also takes a second
                        // pass.
                        while (!doneloop)
                        {
                            //We don't know how large the array where, so we'll keep adding more bytes if we need
                            sendArrayLarge = new byte[4096 * arrayMult];
                            doneloop = true;
                            index1 = 0;

                            //We need to convert two data types - things that are ReplicationManaged so they can be replaced
                            for (int index2 = 0; index2 < objArray.Length; ++index2)
                            {
                                byte[] bytes1 = ConvertToBytes((Object)objArray[index2]);
                                if (bytes1.Length + index1 < sendArrayLarge.Length)
                                {
                                    Buffer.BlockCopy((Array)bytes1, 0, (Array)sendArrayLarge, index1, bytes1.Length);
                                    index1 += bytes1.Length;
                                }
                                else
                                {
                                    doneloop = false;
                                }
                            }

                            // Placeholders are encoded only once every item has fit, since a
                            // failed pass is discarded anyway.
                            if (doneloop)
                            {
                                //and objects that were were unable to be replicated on remote machine
                                for (int index2 = 0; index2 < placeholders.Count; ++index2)
                                {
                                    byte[] bytes1 = ConvertToBytes((Object)placeholders[index2]);
                                    if (bytes1.Length + index1 < sendArrayLarge.Length)
                                    {
                                        Buffer.BlockCopy((Array)bytes1, 0, (Array)sendArrayLarge, index1, bytes1.Length);
                                        index1 += bytes1.Length;
                                    }
                                    else
                                    {
                                        doneloop = false;
                                    }
                                }
                            }

                            if (doneloop == false)
                            {
                                arrayMult++;
                            }
                        }

                        // Copies just the index1 bytes written, dropping the unused tail of the
                        // oversized buffer.
                        sendArray = new byte[index1];
                        Buffer.BlockCopy((Array)sendArrayLarge, 0, (Array)sendArray, 0, index1);
                        bytes = sendArray;
                    }
                }
                else
                {
                    throw new Exception("We don't know how to convert this object type.");
                }




            }



            return bytes;
        }

        /// <summary>
        /// Decodes bytes into an object of objectType, mirroring ConvertToBytes. A null array
        /// yields null without any checks, and so does typeof(void). Only the ReplicationBase,
        /// attributed-interface, Guid and sequential value-type branches check the array length
        /// first. The other branches rely on BitConverter or indexing, which throw on arrays that
        /// are too short.
        /// </summary>
        public static object ConvertToObject(Type objectType, ref byte[] bytes)
        {
            if (objectType == null) throw new ArgumentNullException("objectType");

            Guid ko = new Guid();

            object o = null;


            if (bytes != null)
            {
                //Replication Managed Objects - Recieve a reference Guid
                if (typeof(ReplicationBase).IsAssignableFrom(objectType))
                {
                    EnsureLength(bytes, typeof(Guid));
                    MarshalHelper.ByteArrayToObject<Guid>(bytes, ref ko);
                    o = ReplicationManager.GetItem(ko);
                }
                else if (objectType.IsInterface)
                {
                    if (objectType.GetCustomAttributes(typeof(ReplicationInterfaceAttribute), false).Length > 0)
                    {
                        EnsureLength(bytes, typeof(Guid));
                        MarshalHelper.ByteArrayToObject<Guid>(bytes, ref ko);
                        o = ReplicationManager.GetItem(ko);
                    }
                    else
                    {
                        throw new Exception("Interface is not a recognize Replication interface - Place the ReplicationInterfaceAttribute attribute on your interface, and make sure it's applied to a ReplicationBase item");
                    }
                }

                //Primitive Intrinsic Types
                else if (objectType == typeof(Boolean))
                {
                    o = BitConverter.ToBoolean(bytes, 0);
                }
                else if (objectType == typeof(Byte))
                {
                    // Reads only the first of the two bytes written for a Byte.
                    o = bytes[0];
                }
                else if (objectType == typeof(Byte[]))
                {
                    // The incoming array itself is returned, not a copy.
                    o = bytes;
                }
                else if (objectType == typeof(Char))
                {
                    o = BitConverter.ToChar(bytes, 0);
                }
                else if (objectType == typeof(Double))
                {
                    o = BitConverter.ToDouble(bytes, 0);
                }
                else if (objectType.IsEnum == true)
                {
                    Type et = Enum.GetUnderlyingType(objectType);
                    object val = null;

                    if (et == typeof(Byte))
                    {
                        val = bytes[0];
                    }
                    else if (et == typeof(Int16))
                    {
                        val = BitConverter.ToInt16(bytes, 0);
                    }
                    else if (et == typeof(UInt16))
                    {
                        val = BitConverter.ToUInt16(bytes, 0);
                    }
                    else if (et == typeof(Int32))
                    {
                        val = BitConverter.ToInt32(bytes, 0);
                    }
                    else if (et == typeof(UInt32))
                    {
                        val = BitConverter.ToUInt32(bytes, 0);
                    }
                    else if (et == typeof(Int64))
                    {
                        val = BitConverter.ToInt64(bytes, 0);
                    }
                    else if (et == typeof(UInt64))
                    {
                        val = BitConverter.ToUInt64(bytes, 0);
                    }

                    o = Enum.ToObject(objectType, val);
                }
                else if (objectType == typeof(Int16))
                {
                    o = BitConverter.ToInt16(bytes, 0);
                }
                else if (objectType == typeof(Int32))
                {
                    o = BitConverter.ToInt32(bytes, 0);
                }
                else if (objectType == typeof(Int64))
                {
                    o = BitConverter.ToInt64(bytes, 0);
                }
                else if (objectType == typeof(void))
                {
                    o = null;
                }

                //Reference Types - Strings and simple classes
                else if (objectType == typeof(Guid))
                {
                    EnsureLength(bytes, typeof(Guid));
                    MarshalHelper.ByteArrayToObject<Guid>(bytes, ref ko);
                    o = ko;
                }
                else if (objectType == typeof(Version))
                {
                    // Parses the UTF-16 text written by ConvertToBytes; malformed text makes the
                    // Version constructor throw.
                    o = new Version(System.Text.Encoding.Unicode.GetString(bytes));
                }
                else if (objectType == typeof(SByte))
                {
                    // Reinterprets the first byte as signed, so 0xFF becomes -1.
                    o = unchecked((SByte)bytes[0]);
                }
                else if (objectType == typeof(float))
                {
                    o = BitConverter.ToSingle(bytes, 0);
                }
                else if (objectType == typeof(String))
                {
                    o = Encoding.Unicode.GetString(bytes);
                }

                //Value types - Very general types
                else if (objectType.IsValueType == true && objectType.IsLayoutSequential == true)
                {
                    EnsureLength(bytes, objectType);
                    o = MarshalHelper.ByteArrayToObject(ref bytes, 0, objectType);
                }
                else if (objectType == typeof(UInt16))
                {
                    o = BitConverter.ToUInt16(bytes, 0);
                }
                else if (objectType == typeof(UInt32))
                {
                    o = BitConverter.ToUInt32(bytes, 0);
                }
                else if (objectType == typeof(UInt64))
                {
                    o = BitConverter.ToUInt64(bytes, 0);
                }

                //Things that we are unable to determine how to convert
                else
                {
                    // Rebuilds the DateTime from the 8-byte tick count.
                    if (objectType == typeof(DateTime))
                    {
                        o = new DateTime(BitConverter.ToInt64(bytes, 0));
                        return o;
                    }
                    else if (objectType == typeof(Bitmap))
                    {
                        // new Bitmap is built from the stream, which stays open for the lifetime
                        // of the bitmap as GDI+ requires.
                        MemoryStream ms = new MemoryStream(bytes);
                        o = new Bitmap(ms);
                        return o;
                    }
                    // If it a subclass of ReplicationType
                    else if (typeof(IReplicatedType).IsAssignableFrom(objectType) == true)
                    {
                        // Activator.CreateInstance needs a public parameterless constructor here;
                        // the new instance then fills itself from the bytes.
                        o = System.Activator.CreateInstance(objectType); //default ctor
                        (o as IReplicatedType).FromBytes(bytes);
                    }
                    else
                    {
                        throw new Exception("Unknown object type!");
                    }
                }
            }

            return o;
        }

        /// <summary>
        /// Throws ArgumentException when the array holds fewer bytes than the marshalled size of
        /// the type, for example fewer than 16 for Guid.
        /// </summary>
        private static void EnsureLength(byte[] bytes, Type type)
        {
            if (bytes.Length < Marshal.SizeOf(type))
            {
                throw new ArgumentException("Byte array is too short for type " + type.ToString() + ".", "bytes");
            }
        }
    }
}
