/*
 * Holds the value of one replicated property of a ReplicationBase object and keeps it in step with
 * the other endpoint. The abstract base stores the parent, the enum that identifies the property
 * remotely, and flags taken from the CLR property's accessors and its
 * ReplicationPropertyAttribute; CreateInstance builds the typed ReplicationProperty<T> for a
 * PropertyInfo by reflection. A cached property is served from its stored value, which changes
 * only through SetValue. A non-cached one is refreshed on every read, from the parent's CLR
 * property on the server or by a blocking request on the client. SetValue accepts raw wire forms,
 * converts them to T and raises OnCachedPropertyUpdate only when the stored value changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Valdano.Utility.WindowsAPI;
using System.Runtime.InteropServices;

namespace Valdano.Replication
{
    public abstract class ReplicationProperty
    {
        public abstract Object GetValue();
        internal abstract bool SetValue(Object obj);
        internal abstract void TryDispose();
        internal abstract Type PropertyType { get; }
        public abstract Boolean IsReplicationList { get; }

        /// <summary>
        /// Raised through SendCachedPropertyUpdate with the property enum and the new value
        /// whenever SetValue changes the stored value.
        /// </summary>
        internal event EventHandler<PropertyUpdateEventArgs> OnCachedPropertyUpdate;
        protected ReplicationBase _propertyParent;
        protected ReplicationPropertyFlags _propertyFlags;
        protected Enum _propertyEnum;



        /// <summary>
        /// The flags field starts with no bits set, so each true argument adds exactly one flag,
        /// and a property built with all four false has none.
        /// </summary>
        protected ReplicationProperty(ReplicationBase parent,
            Boolean canWrite,
            Boolean canRead,
            Boolean isCached,
            Boolean isPersistent,
            Enum propertyEnum //This is the enum that this property is mapped to on the other end
            )
        {
            if (canWrite == true)
                _propertyFlags |= ReplicationPropertyFlags.Set;

            if (canRead == true)
                _propertyFlags |= ReplicationPropertyFlags.Get;

            if (isCached == true)
                _propertyFlags |= ReplicationPropertyFlags.Cached;

            if (isPersistent == true)
                _propertyFlags |= ReplicationPropertyFlags.Persistent;

            _propertyParent = parent;
            _propertyEnum = propertyEnum;
        }

        protected void SendCachedPropertyUpdate(PropertyUpdateEventArgs args)
        {
            if (OnCachedPropertyUpdate != null)
                OnCachedPropertyUpdate(this, args);
        }

        public Enum PropertyEnum
        {
            get { return _propertyEnum; }
            internal set { _propertyEnum = value; }
        }

        public Boolean CanWrite
        {
            get { return ((_propertyFlags & ReplicationPropertyFlags.Set) == ReplicationPropertyFlags.Set); }
        }

        /// <summary>
        /// Looks the Guid up through ReplicationManager on every access rather than storing it.
        /// </summary>
        public Guid EnumGuid //This is the Guid of the PropertyEnunm
        {
            get { return ReplicationManager.GetGuidForEnum(_propertyEnum); }
        }

        public Boolean IsCached
        {
            get { return ((_propertyFlags & ReplicationPropertyFlags.Cached) == ReplicationPropertyFlags.Cached); }
        }

        public Boolean IsPersistent
        {
            get { return ((_propertyFlags & ReplicationPropertyFlags.Persistent) == ReplicationPropertyFlags.Persistent); }
        }


        /// <summary>
        /// Builds the typed property object for a CLR property. It rejects types CanReplicate
        /// refuses and enum values whose enum type lacks ReplicationIdentifierAttribute, then
        /// creates ReplicationProperty&lt;T&gt;, with T set to the property's type, through its
        /// public constructor. A DefaultValueAttribute, searched including inherited ones, seeds
        /// the value through SetValue, so its value must be a form SetValue accepts for T;
        /// DefaultValue(5) on an int property stores 5.
        /// </summary>
        internal static ReplicationProperty CreateInstance(ReplicationBase propertyParent, PropertyInfo pi, ReplicationPropertyAttribute propertyAttribute)
        {
            if (pi == null) throw new ArgumentNullException("pi");
            if (propertyAttribute == null) throw new ArgumentNullException("propertyAttribute");
            if (propertyParent == null) throw new ArgumentNullException("propertyParent");

            if (ReplicationObjectConverter.CanReplicate(pi.PropertyType) == false)
            {
                throw new InvalidOperationException(String.Format("Error - Property Type '{0}' cannot be replicated.", pi.PropertyType.ToString()));
            }

            if (propertyAttribute.EnumValue.GetType().IsDefined(typeof(ReplicationIdentifierAttribute), false) == false)
            {
                throw new Exception("Enum must have a ReplicationIdentifierAttribute, with a unique Guid.");
            }

            System.ComponentModel.DefaultValueAttribute[] dv = null;
            dv = (System.ComponentModel.DefaultValueAttribute[])pi.GetCustomAttributes(typeof(System.ComponentModel.DefaultValueAttribute), true);

            ReplicationProperty rb = null;
            Type t = null;

            t = typeof(ReplicationProperty<>).MakeGenericType(new Type[] { pi.PropertyType });
            rb = Activator.CreateInstance(t,
                new object[] { 
                 propertyParent,
                 pi.CanWrite,
                 pi.CanRead,
                 propertyAttribute.IsCached,
                 propertyAttribute.IsPersistant,
                 propertyAttribute.EnumValue }) as ReplicationProperty;

            if (dv.Length > 0)
            {
                rb.SetValue(dv[0].Value);
            }

            return rb;
        }
    }

    



    

    /// <typeparam name="T">The type of the property value</typeparam>
    public class ReplicationProperty<T> : ReplicationProperty
    {
        private T _t;

        /// <summary>
        /// When T is a ReplicatedList&lt;&gt;, the constructor creates it with
        /// Activator.CreateInstance, which needs a public parameterless constructor on that type.
        /// </summary>
        public ReplicationProperty(ReplicationBase parent,
            Boolean canWrite,
            Boolean canRead,
            Boolean isCached,
            Boolean isPersistent,
            Enum propertyEnum)
            : base(parent, canWrite, canRead, isCached, isPersistent, propertyEnum)
        {
            _t = default(T);
            if (IsReplicationList)
            {
                //If it's a list, we don't want to worry about null versus an empty list so we just instantiate it to save effort.
                _t = (T)Activator.CreateInstance(this.PropertyType);
            }
        }

        #region PrivateMethods


        /// <summary>
        /// Refreshes _t before a read of a non-cached property and leaves cached properties
        /// untouched. On the server it reads the parent's real CLR property through reflection. On
        /// the client it sends a blocking PropertyGet request identified by the enum's Guid and the
        /// parent. It then passes the raw reply through SetValue, so Guids, byte arrays and other
        /// wire forms are converted to T and the change event fires. On any other endpoint retVal
        /// stays null and the value is reset to default(T).
        /// </summary>
        private void EnsurePropertyValue()
        {
            if (IsCached == false)
            {
                Object retVal = null;
                if (ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Server)
                {
                    retVal = ParentPropertyInfo.GetValue(_propertyParent, null);
                }
                else if (ReplicationManager.ReplicationEndPoint == ReplicationEndPoint.Client)
                {
                    using (ReplicationInvokeRequest ir = new ReplicationInvokeRequest())
                    {
                        ir.Request = ReplicationInvocationRequest.PropertyGet;
                        ir.EnumGuidIdentifier = ReplicationManager.GetGuidForEnum(_propertyEnum);
                        ir.BaseObject = _propertyParent;
                        ir.MethodEnum = _propertyEnum;
                        ir.ReturnType = this.PropertyType;
                        ir.ForceBlocking = true;

                        _propertyParent.SendInvokeEvent(ir);

                        retVal = ir.ReturnObject;
                    }

                    //We need to update this property since we don't have the back end call the setters when updatin it.
                    SetValue(retVal);
                    // Takes the converted value back from _t, since the raw reply need not be
                    // castable to T.
                    retVal = _t;
                }
                // A null result becomes default(T), for example 0 for an int property.
                if (retVal != null)
                {
                    _t = (T)retVal;
                }
                else
                {
                    _t = default(T);
                }
            }
        }

        #endregion

        #region Override funcitonality

        public override object GetValue()
        {
            //Validate
            EnsurePropertyValue();

            //Move on
            return _t;
        }

        /// <summary>
        /// Resolves the parent's CLR PropertyInfo mapped to this property's enum. It is allowed
        /// only for non-cached properties on the server and throws when no entry exists.
        /// </summary>
        PropertyInfo ParentPropertyInfo
        {
            get
            {
                if (IsCached == true)
                {
                    throw new Exception("Can only retrieve property info for non-cached properties.");
                }
                if (ReplicationManager.ReplicationEndPoint != ReplicationEndPoint.Server)
                {
                    throw new Exception("Only server owned items may query this property");
                }

                Dictionary<Enum, PropertyInfo> piList = ReplicationBase.GetPropertyInfoList(_propertyParent.GetType());
                if (piList != null && piList.ContainsKey(_propertyEnum))
                {
                    return piList[_propertyEnum];
                }
                else
                {
                    throw new Exception("There is no Parent Property Info");
                }
            }
        }

        /// <summary>
        /// Converts value to T, stores it in _t and returns whether the stored value changed; the
        /// update event is raised only on a change. Branches are tried in order and the first match
        /// decides, so a value of exactly type T is compared with Equals, while a subtype or
        /// interface implementation is compared by reference. A value no branch accepts throws
        /// NotImplementedException.
        /// </summary>
        internal override bool SetValue(Object value)
        {
            T oldValue = _t;
            Boolean changedValue = false;

            //Null Values
            if (value == null)
            {
                // For a reference T, any non-null current value is reset to null. For a value
                // type, only a non-default value is reset, so null given to an int holding 0
                // reports no change.
                if (_t != null && _t.Equals(default(T)) == false) //Check to see if it's a value type that isn't nullable.
                {
                    _t = default(T);
                    changedValue = true;
                }
            }

            //Values of the right type 
            else if (value.GetType() == typeof(T))
            {
                if (_t == null || _t.Equals(value) == false)
                {
                    _t = (T)value;
                    changedValue = true;
                }
            }
            else if (typeof(T).IsAssignableFrom(value.GetType()))
            {
                // Compares by reference, so an equal but distinct instance still counts as a
                // change.
                if ((Object)_t != value)
                {
                    _t = (T)value;
                    changedValue = true;
                }
            }

            //Values of the Enum Type
            else if (typeof(Enum).IsAssignableFrom(typeof(T)) && value is ValueType)
            {
                if (value is UInt32)
                {
                    Object enumValue = Enum.ToObject(typeof(T), (UInt32)value);
                    Object o1 = _t;
                    if (object.Equals(o1, enumValue) == false)
                    {
                        _t = (T)enumValue;
                        changedValue = true;
                    }
                }
                else if (value is Int32)
                {
                    Object enumValue = Enum.ToObject(typeof(T), (Int32)value);
                    Object o1 = _t;
                    if (object.Equals(o1, enumValue) == false)
                    {
                        _t = (T)enumValue;
                        changedValue = true;
                    }
                }
                else if (Enum.GetUnderlyingType(typeof(T)) == value.GetType())
                {
                    if (_t == null || _t.Equals(value) == false)
                    {
                        _t = (T)value;
                        changedValue = true;
                    }
                }
            }

            //Objects that we don't know how to do a cast on .
            else if (typeof(T) == typeof(DateTime) && value is Int64)
            {
                DateTime dt = (DateTime)(Object)_t;
                if (dt.Ticks != (Int64)value)
                {
                    _t = (T)(Object)new DateTime((Int64)value);
                    changedValue = true;
                }
            }


            else if (typeof(ValueType).IsAssignableFrom(typeof(T)) && value is Byte[])
            {
                T setValue = default(T);
                Byte[] bytes = value as Byte[];

                Type sizeType = typeof(T).IsEnum ? Enum.GetUnderlyingType(typeof(T)) : typeof(T);
                if (bytes.Length < Marshal.SizeOf(sizeType))
                {
                    throw new ArgumentException("Byte array is too short for type " + typeof(T).ToString() + ".", "value");
                }

                MarshalHelper.ByteArrayToObject<T>(bytes, ref setValue);

                if (setValue.Equals(_t) == false)
                {
                    _t = setValue;
                    changedValue = true;
                }
            }
            else if (value is Guid && this.PropertyType != value.GetType())
            {
                ReplicationBase rb = ReplicationManager.GetItem((Guid)value);
                if (rb != null && rb is T)
                {
                    if (typeof(T).IsAssignableFrom(rb.GetType()))
                    {
                        if (_t == null || _t.Equals(rb) == false)
                        {
                            _t = (T)(Object)rb;
                            changedValue = true;
                        }

                    }
                }
                else
                {
                    if (_t != null && _t.Equals(default(T)) == false)
                    {
                        _t = default(T);
                        changedValue = true;
                    }
                }
            }

            //All the other primitive types
            else if (typeof(T).IsPrimitive && value.GetType().IsPrimitive)
            {
                if (typeof(T) == typeof(uint))
                {
                    // Primitive conversions always assign the value and report a change only when
                    // the stored value differs. Convert throws OverflowException when the value is
                    // out of range for T.
                    _t = (T)(Object)Convert.ToUInt32(value);
                }
                else if (typeof(T) == typeof(int))
                {
                    _t = (T)(Object)Convert.ToInt32(value);
                }
                else if (typeof(T) == typeof(byte))
                {
                    _t = (T)(Object)Convert.ToByte(value);
                }
                else if (typeof(T) == typeof(short))
                {
                    _t = (T)(Object)Convert.ToInt16(value);
                }
                else if (typeof(T) == typeof(ushort))
                {
                    _t = (T)(Object)Convert.ToUInt16(value);
                }
                else
                {
                    throw new NotImplementedException("Developer: If you add a type we don't support, you need to add it");
                }
                // Change is decided after assignment by comparing the boxed old and new values, so
                // converting 7L into an int already holding 7 reports no change.
                changedValue = object.Equals(oldValue, _t) == false;

            }
            else
            {
                throw new NotImplementedException("Developer: If you add a type we don't support, you need to add it");
            }



            //Send off the notification that this a property has been updated.
            if (changedValue == true)
            {
                SendCachedPropertyUpdate(new PropertyUpdateEventArgs(_propertyEnum, _t));
            }

            return changedValue;
        }

        /// <summary>
        /// Clears the stored value without raising the update event.
        /// </summary>
        internal override void TryDispose()
        {
            _t = default(T);
        }
        #endregion

        #region Auto Accessors

        /// <summary>
        /// Reading a non-cached property may cause a blocking round trip on a client. Writing is
        /// refused when the CLR property has no setter; otherwise it goes through SetValue, with
        /// its conversion and change notification.
        /// </summary>
        public T Value
        {
            get
            {
                EnsurePropertyValue();
                return _t;
            }
            set
            {
                if (this.CanWrite == false)
                {
                    throw new Exception("This property is readonly - not writeable.");
                }
                SetValue(value);
            }
        }

        #endregion

        internal override Type PropertyType
        {
            get { return typeof(T); }
        }

        /// <summary>
        /// True only when T is a constructed ReplicatedList&lt;&gt;, which is also what makes the
        /// constructor create an empty list.
        /// </summary>
        public override bool IsReplicationList
        {
            get 
            {
                if (PropertyType.IsGenericType)
                {
                    if (PropertyType.GetGenericTypeDefinition() == typeof(ReplicatedList<>))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
