using System;

namespace Valdano.Replication
{
    /// <summary>
    /// This attribute defines a class as being a 'singleton' - or single instance
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class ReplicationSingleInstanceAttribute: Attribute
    {
        /// <summary>
        /// Not inherited, so subclasses of a single-instance class are not marked single-instance
        /// by it.
        /// </summary>
        public ReplicationSingleInstanceAttribute()
        {
        }
    }

    /// <summary>
    /// This defines an interface as being a replication base - it won't
    /// get created at runtime, but any extending types will get created.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
    public class ReplicationInterfaceAttribute: Attribute
    {
        /// <summary>
        /// Applies only to interfaces and is not inherited by interfaces that extend it.
        /// </summary>
        public ReplicationInterfaceAttribute()
        {
        }
    }
}
