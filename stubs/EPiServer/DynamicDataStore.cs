// Stand-in for the CMS's Dynamic Data Store: one store per type, keeping its records in memory
// (as JSON, so a loaded object is a copy until it is saved again, as with the CMS's database).
using System.Text.Json;

namespace EPiServer.Data
{
    /// <summary>
    /// The identity of a record in the Dynamic Data Store.
    /// </summary>
    public class Identity
    {
        private Identity(Guid externalId) => ExternalId = externalId;

        public Guid ExternalId { get; }

        public static Identity NewIdentity(Guid externalId) => new(externalId);
    }
}

namespace EPiServer.Data.Dynamic
{
    public class DynamicDataStoreFactory
    {
        private readonly Dictionary<Type, DynamicDataStore> _stores = [];

        public static DynamicDataStoreFactory Instance { get; } = new();

        /// <summary>
        /// The store for the type, or null when none has been created.
        /// </summary>
        public DynamicDataStore? GetStore(Type type)
        {
            lock (_stores)
            {
                return _stores.GetValueOrDefault(type);
            }
        }

        public DynamicDataStore CreateStore(Type type)
        {
            lock (_stores)
            {
                _stores.TryAdd(type, new DynamicDataStore());
                return _stores[type];
            }
        }
    }

    public class DynamicDataStore
    {
        private readonly Dictionary<Guid, JsonElement> _records = [];

        /// <summary>
        /// Inserts the object, or updates the record with the same identity: its Guid property
        /// "Id", which is set to a new identity when empty.
        /// </summary>
        public Identity Save(object value)
        {
            var idProperty = value.GetType().GetProperty("Id");
            var id = idProperty?.GetValue(value) is Guid existing && existing != Guid.Empty ? existing : Guid.NewGuid();
            idProperty?.SetValue(value, id);
            lock (_records)
            {
                _records[id] = JsonSerializer.SerializeToElement(value, value.GetType());
            }
            return Identity.NewIdentity(id);
        }

        /// <summary>
        /// The stored records as new objects of the type.
        /// </summary>
        public IOrderedQueryable<T> Items<T>()
        {
            lock (_records)
            {
                return new EnumerableQuery<T>(_records.Values.Select(r => r.Deserialize<T>()!).ToList());
            }
        }
    }
}
