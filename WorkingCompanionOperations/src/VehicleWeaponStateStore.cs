using System;
using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// Selected weapon per group state key (any case). The built-in set is empty: every default
    /// group fires all of its weapons.
    /// </summary>
    public sealed class VehicleWeaponStateStore
    {
        private readonly Dictionary<string, string> _selections =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public int Count
        {
            get { return _selections.Count; }
        }

        public static VehicleWeaponStateStore CreateDefault()
        {
            return new VehicleWeaponStateStore();
        }

        /// <summary>
        /// Blank keys are ignored; a later value for the same key wins.
        /// </summary>
        public void SetSelection(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            _selections[key.Trim()] = value ?? string.Empty;
        }

        public bool TryGetSelection(string key, out string weaponName)
        {
            weaponName = null;
            return !string.IsNullOrWhiteSpace(key)
                && _selections.TryGetValue(key.Trim(), out weaponName)
                && !string.IsNullOrWhiteSpace(weaponName);
        }

        public IEnumerable<KeyValuePair<string, string>> EnumerateSelections()
        {
            return _selections;
        }
    }
}
