/*
 * A marker attribute without data, allowed once per class and not inherited.
 */
using System;

namespace Valdano.Replication
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class ReplicationClientItemAttribute: Attribute
    {
        public ReplicationClientItemAttribute()
        {
        }
    }
}
