/*
 * Stores the Type given to its constructor and exposes it read-only as ClientAssemblyType. With no
 * AttributeUsage, the default rules apply: any target, once only, inherited.
 */
using System;
using Valdano.Utility;

namespace Valdano.Replication
{
    public class ReplicationServerAssemblyAttribute: Attribute
    {
        private Type _clientAssemblyType;

        public ReplicationServerAssemblyAttribute(Type clientAssemblyType)
        {
            _clientAssemblyType = clientAssemblyType;
        }

        public Type ClientAssemblyType
        {
            get
            {
                return _clientAssemblyType;
            }
        }
    }
}
