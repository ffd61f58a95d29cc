/*
 * Adapts a UserProfile to IProfileUnlockStore, resolving unlock ids through
 * GartatiaUnlockDefinitions. Reads and writes both require IsReady and throw
 * InvalidOperationException otherwise.
 */
using System;
using RoR2;
using Sysavan.Gartatia.Core;

namespace Sysavan.Gartatia.Integration
{
    public sealed class NativeProfileUnlockStore : IProfileUnlockStore
    {
        private readonly UserProfile profile;
        private readonly GartatiaUnlockDefinitions definitions;
        private readonly Func<bool> catalogReady;

        /// <summary>
        /// Evaluated on each access, so the callback runs every time and readiness can change after
        /// construction.
        /// </summary>
        public bool IsReady { get { return profile.canSave && catalogReady(); } }

        public NativeProfileUnlockStore(UserProfile profile, GartatiaUnlockDefinitions definitions, Func<bool> catalogReady)
        {
            this.profile = profile ?? throw new ArgumentNullException(nameof(profile));
            this.definitions = definitions ?? throw new ArgumentNullException(nameof(definitions));
            this.catalogReady = catalogReady ?? throw new ArgumentNullException(nameof(catalogReady));
        }

        public bool HasUnlock(string id)
        {
            RequireReady();
            return profile.HasUnlockable(definitions.Resolve(id));
        }

        public void GrantAndRequestSave(string id)
        {
            RequireReady();
            UnlockableDef definition = definitions.Resolve(id);
            // Granting is skipped when the unlock is already owned, but a save is still recorded
            // and attempted on every call.
            if (!profile.HasUnlockable(definition)) profile.GrantUnlockable(definition);
            profile.RecordNeedsSave();
            profile.SaveIfNecessary();
        }

        private void RequireReady()
        {
            if (!IsReady) throw new InvalidOperationException("Writable local profile and unlock catalog must be ready.");
        }
    }
}
