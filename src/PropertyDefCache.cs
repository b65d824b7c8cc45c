/*
 * Holds one process-wide dictionary of property definitions keyed by ID, built on the first
 * GetCache call or whenever a rebuild is forced. The vault passed first is remembered and later
 * used to rebuild the shared cache when a lookup misses.
 */
using MFilesAPI;
using System.Collections.Generic;
using System.Linq;

namespace PropertyCalculator
{
    public class PropertyDefCache
    {
        private static PropertyDefCache currentCache;
        private static Vault cacheVault;
        private readonly IReadOnlyDictionary<int, PropertyDef> propertyDefs = new Dictionary<int, PropertyDef>();

        private PropertyDefCache(IReadOnlyDictionary<int, PropertyDef> propertyDefs) => this.propertyDefs = propertyDefs;

        public static PropertyDefCache GetCache(Vault vault, bool forceUpdate = false)
        {
            // Handle setting the vault on startup
            if (cacheVault == null)
            {
                // Later calls never replace this vault, even when they pass a different one.
                cacheVault = vault;
            }

            // Update the cache if none exist or it is forced
            if (currentCache == null || forceUpdate)
            {
                currentCache = new PropertyDefCache(vault
                                                        .PropertyDefOperations
                                                        .GetPropertyDefs()
                                                        .Cast<PropertyDef>()
                                                        .ToDictionary(x => x.ID, x => x));
            }

            return currentCache;
        }

        public PropertyDef GetPropertyDef(int id)
        {
            PropertyDefCache cache = this;
            if (!propertyDefs.ContainsKey(id))
            {
                // A miss rebuilds the shared cache once. This instance keeps its old dictionary,
                // so the answer comes from the rebuilt cache and is null if the ID is still
                // unknown.
                cache = GetCache(cacheVault, forceUpdate: true);
            }

            return cache.propertyDefs.ContainsKey(id) ? cache.propertyDefs[id] : null;
        }
    }
}
