/*
 * Builds one runtime UnlockableDef per identifier in UnlockIds.All and indexes each by its exact
 * id. The constructor fills the ordered read-only list and the lookup in the same pass, so Resolve
 * returns the same instance that appears in Definitions. An id outside that set throws
 * ArgumentException instead of returning null.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Sysavan.Gartatia.Core;

namespace Sysavan.Gartatia.Integration
{
    /// <summary>
    /// Runtime-only definitions for stable Gartatia artifact unlock identifiers.
    /// </summary>
    public sealed class GartatiaUnlockDefinitions
    {
        public IReadOnlyList<UnlockableDef> Definitions { get; }

        /// <summary>
        /// Ordinal comparison makes ids that differ only in case distinct keys. A duplicate id in
        /// UnlockIds.All makes Add throw during construction.
        /// </summary>
        private readonly Dictionary<string, UnlockableDef> byId = new Dictionary<string, UnlockableDef>(StringComparer.Ordinal);

        public GartatiaUnlockDefinitions()
        {
            var definitions = new List<UnlockableDef>();
            // Every id must begin with "Sysavan.Gartatia.", or Substring throws.
            // "Sysavan.Gartatia.Amulet.DarkGuardian" becomes SYSAVAN_GARTATIA_UNLOCK_AMULET_DARKGUARDIAN.
            foreach (string id in UnlockIds.All)
            {
                var definition = ScriptableObject.CreateInstance<UnlockableDef>();
                definition.cachedName = id;
                definition.nameToken = "SYSAVAN_GARTATIA_UNLOCK_" + id.Substring("Sysavan.Gartatia.".Length).Replace('.', '_').ToUpperInvariant();
                definition.hidden = id == "Sysavan.Gartatia.Amulet.DarkGuardian";
                byId.Add(id, definition);
                definitions.Add(definition);
            }
            Definitions = definitions.AsReadOnly();
        }

        public UnlockableDef Resolve(string id)
        {
            UnlockableDef definition;
            if (!byId.TryGetValue(id, out definition))
                throw new ArgumentException("Unknown Gartatia unlock identifier.", nameof(id));
            return definition;
        }
    }
}
