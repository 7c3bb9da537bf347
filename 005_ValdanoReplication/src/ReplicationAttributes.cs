using System;
using System.ComponentModel;

namespace Valdano.Replication
{
    /// <summary>
    /// This defines the event id for an item.
    /// </summary>
    [AttributeUsage(AttributeTargets.Event, AllowMultiple = false, Inherited = true)]
    public class ReplicationEventAttribute: Attribute
    {
        /// <summary>
        /// Attribute parameters cannot be declared as System.Enum, so the id arrives as object and
        /// is checked here.
        /// </summary>
        private Enum _eventId = null;

        /// <summary>
        /// This constructor is setup for the ms 'property' system
        /// What this actually is is an author defined ushort enumerate value.
        /// </summary>
        /// <param name="eventId"></param>
        public ReplicationEventAttribute(object eventId)
        {
            // Any enum type passes. A non-enum argument compiles but throws when the attribute is
            // read through reflection.
            if ((eventId is Enum))
            {
                _eventId = eventId as Enum;
            }
            else
            {
                throw new ArgumentException("The eventId must be of type: Enum");
            }
        }

        /// <summary>
        /// The event identifier.
        /// </summary>
        public Enum EventId
        {
            get
            {
                return _eventId;
            }
        }
    }

    /// <summary>
    /// Gives an enum type a Guid. Member ids travel as an int plus an enum Guid, as the client's
    /// requests show, and this attribute can supply that Guid.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false, Inherited = true)]
    public class ReplicationIdentifierAttribute : Attribute
    {
        private Guid _guid;

        public ReplicationIdentifierAttribute(string guid)
        {
            // new Guid(string) throws FormatException for a malformed string and
            // ArgumentNullException for null. Either surfaces only when the attribute is read.
            _guid = new Guid(guid);
        }

        public Guid Guid
        {
            get
            {
                return _guid;
            }
        }
    }

    /// <summary>
    /// This attribute defines an item as being one that can be replicated
    /// across the network
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ReplicationItemAttribute : Attribute
    {
        /// <summary>
        /// Settable only as a named argument; stays false unless the usage sets it.
        /// </summary>
        private bool _isTemporary = false;
        private Guid _guid = Guid.Empty;

        public ReplicationItemAttribute(string guid)
        {
            // The same Guid parsing rules apply as for the identifier attribute. Guid.Empty
            // remains only if parsing never runs.
            _guid = new Guid(guid);
        }

        public Guid Guid
        {
            get
            {
                return _guid;
            }
        }

        public bool IsTemporary
        {
            get
            {
                return _isTemporary;
            }
            set
            {
                _isTemporary = value;
            }
        }
    }

    /// <summary>
    /// This attribute defines a method as being replicated across the network
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class ReplicationMethodAttribute : Attribute
    {
        private Enum _methodId = null;

        /// <summary>
        /// Defaults to false. The client decides from the invoke request's ForceBlocking flag
        /// whether a call waits for a reply or is sent fire-and-forget.
        /// </summary>
        private bool _forceBlocking = false;

        /// <summary>
        /// This constructor is setup for the ms 'property' system
        /// What this actually is is an author defined ushort enumerate value.
        /// </summary>
        /// <param name="methodId"></param>
        public ReplicationMethodAttribute(object methodId)
        {
            // Attribute parameters cannot be typed as Enum, so the check happens at runtime when
            // the attribute is constructed.
            if ((methodId is Enum))
            {
                _methodId = methodId as Enum;
            }
            else
            {
                throw new ArgumentException("The methodId must be of type: Enum");
            }
        }

        /// <summary>
        /// The method identifier.
        /// </summary>
        public Enum MethodId
        {
            get
            {
                return _methodId;
            }
        }

        public bool ForceBlocking
        {
            get
            {
                return _forceBlocking;
            }
            set
            {
                _forceBlocking = value;
            }
        }
    }

    /// <summary>
    /// This attribute defines a property as being replicated across the network
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ReplicationPropertyAttribute : Attribute
    {
		#region Constructors

        /// <summary>
        /// Defaults to false unless set as a named argument.
        /// </summary>
        private bool _isPersistant = false;

        // Property and sets by contructor only
        private Enum _propertyId = null;

        /// <summary>
        /// Unlike the other flags this starts true, so properties are cached unless a usage opts
        /// out with IsCached = false.
        /// </summary>
        private bool _isCached = true;

		#region Public

		/// <summary>
        /// This constructor is setup for the ms 'property' system
        /// What this actually is is an author defined ushort enumerate value.
        /// </summary>
        /// <param name="propertyId"></param>
		public ReplicationPropertyAttribute(object propertyId)
		{
            // A non-enum id throws here, so EnumValue is never null on a constructed attribute.
            if ((propertyId is Enum))
            {
                _propertyId = propertyId as Enum;
            }
            else
            {
                throw new ArgumentException("The propertyId must be of type: Enum");
            }
		}

        #endregion

		#endregion

		#region Properties

		#region Public

        /// <summary>
        /// Returns the property identifier
        /// </summary>
        public Enum EnumValue
        {
            get
            {
                return _propertyId;
            }
        }

        /// <summary>
        /// When set the property that is marked as being persiatnt
        /// will be automatically persisted to whatever backing store we support.
        /// </summary>
        [DefaultValue(false)]
        public bool IsPersistant
        {
            get
            {
                return _isPersistant;
            }
            set
            {
                _isPersistant = value;
            }
        }

        /// <summary>
        /// When set the property is sent to any client that the associated instance 
        /// is linked to upon link.
        /// Note this is a client only feature.
        /// </summary>
        [DefaultValue(true)]
        public bool IsCached
        {
            get
            {
                return _isCached;
            }
            set
            {
                _isCached = value;
            }
        }

#endregion

		#endregion
	}

    /// <summary>
    /// This attribute defines a class as being a server-only item.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class ReplicationServerItemAttribute : Attribute
    {
        private bool _persisentIfLinked = false;

        private bool _persistentPropertiesEnabled = true;

        public ReplicationServerItemAttribute()
        {
        }

        /// <summary>
        /// Both DefaultValue attributes only describe the initializers above; changing one without
        /// the other makes them disagree.
        /// </summary>
        [DefaultValue(false)]
        public bool PersisentIfLinked
        {
            get
            {
                return _persisentIfLinked;
            }
            set
            {
                _persisentIfLinked = value;
            }
        }

        [DefaultValue(true)]
        public bool PersistentPropertiesEnabled
        {
            get
            {
                return _persistentPropertiesEnabled;
            }
            set
            {
                _persistentPropertiesEnabled = value;
            }
        }
    }
}
