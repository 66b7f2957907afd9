using System;
using System.Linq;

namespace CharacterProfile
{
    /// <summary>
    /// Lower layer document for a selected character profile slot.
    /// This type holds manifest, progress, weapon loadout and personal
    /// vehicle data and resolves the startup vehicle and preferred seat.
    /// </summary>
    public sealed class LoadedCharacterProfile
    {
        /// <summary>Name of the profile folder.</summary>
        public string FolderName { get; set; }
        public string FolderPath { get; set; }
        public CharacterProfileManifest Manifest { get; set; }
        public ProfileProgressDocument Progress { get; set; }
        public WeaponLoadoutDocument WeaponLoadout { get; set; }
        public PersonalVehicleDocument PersonalVehicles { get; set; }

        /// <summary>
        /// Resolves what vehicle model, if any, should be associated with
        /// this profile at startup. Purely data-level resolution.
        /// </summary>
        public string ResolveStartupVehicleModel(Random random)
        {
            // Null manifest, vehicle document or vehicle list means no startup vehicle at all.
            if (Manifest == null || PersonalVehicles == null || PersonalVehicles.Vehicles == null) { return null; }
            if (Manifest.SwitchWithVehicleMode == SwitchWithVehicleMode.None) { return null; }
            var preferred = (Manifest.PreferredPersonalVehicleName ?? string.Empty).Trim();
            // A named preference is only tried in PersonalVehicle mode; any other non-None mode
            // goes straight to the random pick below.
            if (Manifest.SwitchWithVehicleMode == SwitchWithVehicleMode.PersonalVehicle && preferred.Length > 0)
            {
                foreach (var entry in PersonalVehicles.Vehicles)
                {
                    var candidateModel = (entry.VehicleModel ?? string.Empty).Trim();
                    var candidateName = (entry.Name ?? string.Empty).Trim();
                    // Preferred matches are only taken from entries that are enabled and flagged
                    // as startup vehicles; the match may hit either the model or the display name.
                    if (!entry.Enabled || !entry.UseAsStartupVehicle) { continue; }
                    if (string.Equals(candidateModel, preferred, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(candidateName, preferred, StringComparison.OrdinalIgnoreCase))
                    {
                        // Returns the untrimmed model as stored, even though the comparison used
                        // the trimmed value.
                        return entry.VehicleModel;
                    }
                }
            }
            var entries = PersonalVehicles.Vehicles
                .Where(v => v.Enabled && v.RandomCandidate && !string.IsNullOrWhiteSpace(v.VehicleModel))
                .ToList();
            // When no entry is flagged as a random candidate, falls back to every enabled entry
            // with a model.
            if (entries.Count == 0)
            {
                entries = PersonalVehicles.Vehicles
                    .Where(v => v.Enabled && !string.IsNullOrWhiteSpace(v.VehicleModel))
                    .ToList();
            }
            if (entries.Count == 0) { return null; }
            // A null random gives a predictable result: always the first eligible entry.
            var index = random == null ? 0 : random.Next(entries.Count);
            return entries[index].VehicleModel;
        }

        /// <summary>
        /// Resolves the seat index to eventually seat the ped in, or -1
        /// to take no action at all. Purely data-level.
        /// </summary>
        public int ResolvePreferredSeat()
        {
            if (Manifest == null) { return -1; }
            // Any value below -1 collapses to -1, meaning no seat action; 0 and up pass through.
            if (Manifest.PreferredSeatIndex < -1) { return -1; }
            return Manifest.PreferredSeatIndex;
        }
    }
}
