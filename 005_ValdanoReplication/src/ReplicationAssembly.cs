/*
 * Holds the replication registry for one assembly Guid as two maps from Guid to Type, one for
 * replicated types and one for replicated enums. Registration adds an entry unless its Guid is
 * already present. Lookups by Guid use the dictionary directly, while lookups by Type scan the
 * entries. Dispose clears both maps and sets them to null, after which members that touch them
 * fail.
 */
using System;
using System.Collections.Generic;
namespace Valdano.Replication
{
    internal class ReplicationAssembly : IDisposable
    {
        private bool _alreadyDisposed;

        public ReplicationAssembly(Guid assemblyGuid)
        {
            _replicationTypes = new Dictionary<Guid, Type>();
            _replicationEnums = new Dictionary<Guid, Type>();
            _assemblyGuid = assemblyGuid;
        }

        ~ReplicationAssembly()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer path passes false and does nothing beyond the disposed check; only an
        /// explicit Dispose clears the maps and sets _alreadyDisposed.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (_alreadyDisposed)
            {
                return;
            }

            if (isDisposing)
            {
                _assemblyGuid = Guid.Empty;
                _replicationTypes.Clear();
                _replicationEnums.Clear();
                _replicationTypes = null;
                _replicationEnums = null;
                _alreadyDisposed = true;
            }
        }

        private Guid _assemblyGuid = Guid.Empty;
        public Guid AssemblyGuid { get { return _assemblyGuid; } }

        private Dictionary<Guid, Type> _replicationTypes;
        /// <summary>
        /// Returns a copy; changes made to it do not reach the registry.
        /// </summary>
        public Dictionary<Guid, Type> ReplicationTypes { get { return new Dictionary<Guid, Type>(_replicationTypes); } }
        
        private Dictionary<Guid, Type> _replicationEnums;
        public Dictionary<Guid, Type> ReplicationEnums { get { return new Dictionary<Guid, Type>(_replicationEnums); } }
        
        /// <summary>
        /// The first registration of a Guid wins, and a later call with the same Guid is ignored
        /// without error. The same Type may still be registered under several Guids.
        /// </summary>
        public void AddReplicationType(Guid replicationTypeGuid, Type replicationType)
        {
            lock (_replicationTypes)
            {
                if (!_replicationTypes.ContainsKey(replicationTypeGuid))
                {
                    _replicationTypes.Add(replicationTypeGuid, replicationType);
                }
            }
        }

        public void AddReplicationEnum(Guid replicationEnumGuid, Type replicationEnumType)
        {
            lock (_replicationEnums)
            {
                if (!_replicationEnums.ContainsKey(replicationEnumGuid))
                {
                    _replicationEnums.Add(replicationEnumGuid, replicationEnumType);
                }
            }
        }
        /// <summary>
        /// Reads the map without taking its lock, unlike the Type overload below.
        /// </summary>
        public bool IsReplicationEnumDefined(Guid replicationEnumGuid)
        {
            return _replicationEnums.ContainsKey(replicationEnumGuid);
        }

        /// <summary>
        /// Linear scan comparing each stored Type with ==.
        /// </summary>
        public bool IsReplicationEnumDefined(Type replicationEnumGuid)
        {
            lock (_replicationEnums)
            {
                foreach (var kvp in _replicationEnums)
                {
                    if (kvp.Value == replicationEnumGuid)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the key of the first matching entry in dictionary enumeration order and throws a
        /// plain Exception when none matches, so check IsReplicationEnumDefined first.
        /// </summary>
        public Guid GetReplicationGuidForEnum(Type replicationEnumGuid)
        {
            lock (_replicationEnums)
            {
                foreach (var kvp in _replicationEnums)
                {
                    if (kvp.Value == replicationEnumGuid)
                        return kvp.Key;
                }
            }
            throw new Exception("Could not find replication Guid for enum");
        }

        public bool IsReplicationTypeDefined(Guid replicationTypeGuid)
        {
            lock (_replicationTypes)
            {
                return _replicationTypes.ContainsKey(replicationTypeGuid);
            }
        }

        public bool IsReplicationTypeDefined(Type replicationType)
        {
            lock (_replicationTypes)
            {
                foreach (var kvp in _replicationTypes)
                {
                    if (kvp.Value == replicationType)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same scan as the enum version; throws when the Type is not registered.
        /// </summary>
        public Guid GetReplicationGuidForType(Type replicationType)
        {
            lock (_replicationTypes)
            {
                foreach (var kvp in _replicationTypes)
                {
                    if (kvp.Value == replicationType)
                        return kvp.Key;
                }
            }
            throw new Exception("Could not find replication Guid for type");
        }

        /// <summary>
        /// Returns null for an unknown Guid instead of throwing.
        /// </summary>
        public Type GetReplicationTypeForGuid(Guid typeGuid)
        {
            Type t = null;

            lock (_replicationTypes)
            {
                _replicationTypes.TryGetValue(typeGuid, out t);
            }

            return t;
        }

        /// <summary>
        /// True if the Guid is registered as a type or an enum, with the type map checked first;
        /// neither map is locked here.
        /// </summary>
        public bool IsReplicated(Guid guid)
        {
            if (_replicationTypes.ContainsKey(guid))
            {
                return true;
            }
            return _replicationEnums.ContainsKey(guid);
        }

    }
}
