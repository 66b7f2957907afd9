/*
 * Loads the vehicle weapons catalog and the weapon selection state from JSON files in a
 * VehicleWeapons folder under the scripts root, and falls back to the built-in defaults if the
 * file is absent, unreadable, unparsable or yields nothing usable. When a file is missing, a
 * default is first written from the built-in objects, so a later run reads the same data back from
 * disk. Catalog reading goes vehicle → seat → group → weapon, and each level drops entries that
 * are null, disabled or lack a required name. Values are read leniently: numbers, booleans and
 * strings are accepted in several forms, and missing keys fall back to fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace WorkingCompanionOperations
{
    internal static class VehicleWeaponsExternalFiles
    {
        public static VehicleWeaponsCatalog LoadCatalogOrDefault(string rootOrPath, string logPath)
        {
            // Built before the file is touched so every early exit and the catch block can return
            // it.
            VehicleWeaponsCatalog builtIn = VehicleWeaponsCatalog.CreateDefault();
            string file = ResolveExternalFile(rootOrPath, "VehicleWeapons.json");
            if (!File.Exists(file))
            {
                // EnsureDefaultFile swallows its own errors, so the second existence check decides
                // whether the file can be read at all.
                EnsureDefaultFile(file, DefaultCatalogJson());
            }

            if (!File.Exists(file))
            {
                return builtIn;
            }

            try
            {
                Dictionary<string, object> root = SimpleJson.Parse(File.ReadAllText(file)) as Dictionary<string, object>;
                if (root == null)
                {
                    return builtIn;
                }

                object vehiclesObj;
                if (!root.TryGetValue("Vehicles", out vehiclesObj))
                {
                    return builtIn;
                }

                List<object> vehicles = vehiclesObj as List<object>;
                // An existing but empty file is left as it is; defaults are returned in memory
                // only, and the file is not overwritten.
                if (vehicles == null || vehicles.Count == 0)
                {
                    CompanionOperationsLog.Write(logPath, "WARN", "External VehicleWeapons was empty; using embedded defaults without writing a replacement: " + file + ".");
                    return builtIn;
                }

                VehicleWeaponsCatalog catalog = new VehicleWeaponsCatalog();
                for (int i = 0; i < vehicles.Count; i++)
                {
                    // An array element that is not a JSON object becomes null here and is skipped
                    // by ReadVehicle.
                    VehicleWeaponVehicleDefinition vehicle = ReadVehicle(vehicles[i] as Dictionary<string, object>);
                    if (vehicle != null)
                    {
                        catalog.AddOrReplace(vehicle);
                    }
                }

                // Every entry may have been rejected (for example, all lacking ModelName), which
                // is treated the same as an empty list.
                if (catalog.Count == 0)
                {
                    CompanionOperationsLog.Write(logPath, "WARN", "External VehicleWeapons had no valid vehicle entries; using embedded defaults without writing a replacement: " + file + ".");
                    return builtIn;
                }

                CompanionOperationsLog.Write(logPath, "Loaded external VehicleWeapons catalog: " + file + ", vehicles=" + catalog.Count.ToString() + ".");
                return catalog;
            }
            catch (Exception ex)
            {
                CompanionOperationsLog.Write(logPath, "WARN", "Failed to load external VehicleWeapons catalog; using embedded defaults. " + ex.Message);
                return builtIn;
            }
        }

        public static VehicleWeaponStateStore LoadStateOrDefault(string rootOrPath, string logPath)
        {
            VehicleWeaponStateStore fallback = VehicleWeaponStateStore.CreateDefault();
            string file = ResolveExternalFile(rootOrPath, "VehicleWeaponState.json");
            if (!File.Exists(file))
            {
                EnsureDefaultFile(file, DefaultStateJson());
            }

            if (!File.Exists(file))
            {
                return fallback;
            }

            try
            {
                Dictionary<string, object> root = SimpleJson.Parse(File.ReadAllText(file)) as Dictionary<string, object>;
                if (root == null)
                {
                    return fallback;
                }

                VehicleWeaponStateStore state = new VehicleWeaponStateStore();
                object selectionsObj;
                // A missing or non-object Selections value leaves the state empty, which leads to
                // the fallback below.
                if (root.TryGetValue("Selections", out selectionsObj))
                {
                    Dictionary<string, object> selections = selectionsObj as Dictionary<string, object>;
                    if (selections != null)
                    {
                        foreach (KeyValuePair<string, object> pair in selections)
                        {
                            // Non-string values are stored in their invariant-culture text form,
                            // so a JSON number 2 becomes the selection "2".
                            state.SetSelection(pair.Key, AsString(pair.Value));
                        }
                    }
                }

                if (state.Count == 0)
                {
                    CompanionOperationsLog.Write(logPath, "WARN", "External VehicleWeaponState was empty; using embedded defaults without writing a replacement: " + file + ".");
                    return fallback;
                }

                CompanionOperationsLog.Write(logPath, "Loaded external VehicleWeaponState: " + file + ". selections=" + state.Count.ToString() + ".");
                return state;
            }
            catch (Exception ex)
            {
                CompanionOperationsLog.Write(logPath, "WARN", "Failed to load external VehicleWeaponState; using embedded defaults. " + ex.Message);
                return fallback;
            }
        }

        /// <summary>
        /// Returns null only when the entry is not an object or has a blank ModelName. A vehicle
        /// with no valid seats is still returned with an empty seat list.
        /// </summary>
        private static VehicleWeaponVehicleDefinition ReadVehicle(Dictionary<string, object> data)
        {
            if (data == null)
            {
                return null;
            }

            string model = GetString(data, "ModelName");
            if (string.IsNullOrWhiteSpace(model))
            {
                return null;
            }

            // The vehicle's platform also serves as the default for any seat that does not name
            // its own.
            VehicleCombatPlatformKind platform = ParsePlatform(GetString(data, "PlatformKind"));
            VehicleWeaponVehicleDefinition vehicle = new VehicleWeaponVehicleDefinition(model, platform);
            object seatsObj;
            if (data.TryGetValue("Seats", out seatsObj))
            {
                List<object> seats = seatsObj as List<object>;
                if (seats != null)
                {
                    for (int i = 0; i < seats.Count; i++)
                    {
                        VehicleSeatDefinition seat = ReadSeat(seats[i] as Dictionary<string, object>, platform);
                        if (seat != null)
                        {
                            vehicle.Seats.Add(seat);
                        }
                    }
                }
            }

            return vehicle;
        }

        private static VehicleSeatDefinition ReadSeat(Dictionary<string, object> data, VehicleCombatPlatformKind defaultPlatform)
        {
            if (data == null)
            {
                return null;
            }

            // The seat object is created before the Enabled check; a disabled seat returns null
            // and is dropped by ReadVehicle.
            VehicleSeatDefinition seat = new VehicleSeatDefinition();
            bool enabled = GetBool(data, "Enabled", true);
            if (!enabled)
            {
                return null;
            }

            // A missing or unparsable Seat value becomes -2.
            seat.Seat = GetInt(data, "Seat", -2);
            seat.AllowStorageDriveBy = GetBool(data, "AllowStorageDriveBy", false);
            string platform = GetString(data, "PlatformKind");
            seat.PlatformKind = string.IsNullOrWhiteSpace(platform) ? defaultPlatform : ParsePlatform(platform);

            object groupsObj;
            // MountedWeaponGroups takes precedence; Groups is the alternative key, and it is the
            // one DefaultCatalogJson writes.
            if (!data.TryGetValue("MountedWeaponGroups", out groupsObj))
            {
                data.TryGetValue("Groups", out groupsObj);
            }
            List<object> groups = groupsObj as List<object>;
            if (groups != null)
            {
                for (int i = 0; i < groups.Count; i++)
                {
                    MountedWeaponGroupDefinition group = ReadGroup(groups[i] as Dictionary<string, object>);
                    if (group != null)
                    {
                        seat.Groups.Add(group);
                    }
                }
            }

            return seat;
        }

        private static MountedWeaponGroupDefinition ReadGroup(Dictionary<string, object> data)
        {
            if (data == null)
            {
                return null;
            }

            // Every field is read before the Enabled check, so a disabled group is fully parsed
            // and then discarded.
            MountedWeaponGroupDefinition group = new MountedWeaponGroupDefinition();
            group.GroupName = GetString(data, "GroupName");
            group.SelectionMode = GetString(data, "SelectionMode");
            // A blank or missing SelectionMode becomes "All".
            if (string.IsNullOrWhiteSpace(group.SelectionMode))
            {
                group.SelectionMode = "All";
            }
            group.InstalledWeaponName = GetString(data, "InstalledWeaponName");
            group.StateKey = GetString(data, "StateKey");
            group.SyncObservedWeaponToState = GetBool(data, "SyncObservedWeaponToState", false);
            group.ResetRuntimeWhenSelectionChanges = GetBool(data, "ResetRuntimeWhenSelectionChanges", false);
            // Fallback inside the group defaults to true, unlike the other two flags above.
            group.AllowFallbackToOtherWeaponsInSameGroup = GetBool(data, "AllowFallbackToOtherWeaponsInSameGroup", true);
            group.Enabled = GetBool(data, "Enabled", true);
            if (!group.Enabled)
            {
                return null;
            }

            object weaponsObj;
            if (data.TryGetValue("Weapons", out weaponsObj))
            {
                List<object> weapons = weaponsObj as List<object>;
                if (weapons != null)
                {
                    for (int i = 0; i < weapons.Count; i++)
                    {
                        MountedWeaponDefinition weapon = ReadWeapon(weapons[i] as Dictionary<string, object>);
                        if (weapon != null)
                        {
                            group.Weapons.Add(weapon);
                        }
                    }
                }
            }

            return group;
        }

        /// <summary>
        /// A weapon needs a non-blank WeaponName and must not be disabled; any weapon it returns
        /// therefore has Enabled set to true.
        /// </summary>
        private static MountedWeaponDefinition ReadWeapon(Dictionary<string, object> data)
        {
            if (data == null)
            {
                return null;
            }

            string weaponName = GetString(data, "WeaponName");
            if (string.IsNullOrWhiteSpace(weaponName))
            {
                return null;
            }

            bool enabled = GetBool(data, "Enabled", true);
            if (!enabled)
            {
                return null;
            }

            MountedWeaponDefinition weapon = new MountedWeaponDefinition();
            weapon.WeaponName = weaponName;
            weapon.CombatType = GetString(data, "CombatType");
            weapon.Enabled = true;
            weapon.RequireStubWings = GetBool(data, "RequireStubWings", false);
            // Defaults for missing fields: 60 ms fire interval, zero cooldown, magazine, reload
            // and burst window, priority 0, and a range of 0 to 9999.
            weapon.FireIntervalMs = GetInt(data, "FireIntervalMs", 60);
            weapon.CooldownMs = GetInt(data, "CooldownMs", 0);
            weapon.MagazineCapacity = GetInt(data, "MagazineCapacity", 0);
            weapon.ReloadTimeMs = GetInt(data, "ReloadTimeMs", 0);
            weapon.BurstWindowMs = GetInt(data, "BurstWindowMs", 0);
            weapon.Priority = GetInt(data, "Priority", 0);
            weapon.MinRange = GetFloat(data, "MinRange", 0f);
            weapon.MaxRange = GetFloat(data, "MaxRange", 9999f);
            return weapon;
        }

        private static string ResolveExternalFile(string rootOrPath, string fileName)
        {
            string scriptsRoot = ResolveScriptsRoot(rootOrPath);
            // For example, a scripts root of "scripts" gives
            // "scripts/WorkingCompanionOperations/VehicleWeapons/VehicleWeapons.json" (using the
            // platform's separator).
            return Path.Combine(scriptsRoot, "WorkingCompanionOperations", "VehicleWeapons", fileName);
        }

        private static string ResolveScriptsRoot(string rootOrPath)
        {
            if (!string.IsNullOrWhiteSpace(rootOrPath))
            {
                string value = rootOrPath.Trim();
                // A log file path may be passed instead of a folder: "scripts/Companion.log"
                // resolves to its directory "scripts". A .log path with no directory part is
                // returned whole.
                if (string.Equals(Path.GetExtension(value), ".log", StringComparison.OrdinalIgnoreCase))
                {
                    string dir = Path.GetDirectoryName(value);
                    if (!string.IsNullOrWhiteSpace(dir))
                    {
                        return dir;
                    }
                }

                return value;
            }

            // With no root given, "scripts" under the current directory is used if it exists;
            // otherwise the current directory itself is used.
            string current = Directory.GetCurrentDirectory();
            string scripts = Path.Combine(current, "scripts");
            return Directory.Exists(scripts) ? scripts : current;
        }

        private static void EnsureDefaultFile(string file, string content)
        {
            // Any I/O or permission error is ignored; the callers then see the file still missing
            // and use their built-in defaults.
            try
            {
                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // This check is repeated after creating the directory, so an existing file is
                // never overwritten here.
                if (!File.Exists(file))
                {
                    File.WriteAllText(file, content, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matching trims the text and ignores case, and accepts the enum-style name, a short name
        /// and, for most kinds, a VEHICLE_TYPE_ form. Blank or unrecognised text gives Unknown, so
        /// "helicopter" and "Heli" both map to Helicopter while "jet" maps to Unknown.
        /// </summary>
        private static VehicleCombatPlatformKind ParsePlatform(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return VehicleCombatPlatformKind.Unknown;
            }

            string v = value.Trim();
            if (string.Equals(v, "GroundVehicle", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "Ground", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "VEHICLE_TYPE_CAR", StringComparison.OrdinalIgnoreCase))
            {
                return VehicleCombatPlatformKind.GroundVehicle;
            }
            if (string.Equals(v, "Helicopter", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "Heli", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "VEHICLE_TYPE_HELI", StringComparison.OrdinalIgnoreCase))
            {
                return VehicleCombatPlatformKind.Helicopter;
            }
            if (string.Equals(v, "Plane", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "Aircraft", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "VEHICLE_TYPE_PLANE", StringComparison.OrdinalIgnoreCase))
            {
                return VehicleCombatPlatformKind.Plane;
            }
            if (string.Equals(v, "VtolCandidate", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "VTOL", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "VEHICLE_TYPE_VTOL", StringComparison.OrdinalIgnoreCase))
            {
                return VehicleCombatPlatformKind.VtolCandidate;
            }
            if (string.Equals(v, "BoatCandidate", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "Boat", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "VEHICLE_TYPE_BOAT", StringComparison.OrdinalIgnoreCase))
            {
                return VehicleCombatPlatformKind.BoatCandidate;
            }
            if (string.Equals(v, "SubmarineCandidate", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "Submarine", StringComparison.OrdinalIgnoreCase))
            {
                return VehicleCombatPlatformKind.SubmarineCandidate;
            }

            return VehicleCombatPlatformKind.Unknown;
        }

        private static string GetString(Dictionary<string, object> data, string key)
        {
            object obj;
            // A missing key gives an empty string, never null, so callers can test with
            // IsNullOrWhiteSpace.
            return data == null || !data.TryGetValue(key, out obj) ? string.Empty : AsString(obj);
        }

        private static int GetInt(Dictionary<string, object> data, string key, int fallback)
        {
            object obj;
            if (data == null || !data.TryGetValue(key, out obj) || obj == null)
            {
                return fallback;
            }
            if (obj is double)
            {
                // JSON numbers are truncated toward zero: 12.9 becomes 12 and -1.5 becomes -1.
                return (int)(double)obj;
            }
            if (obj is int)
            {
                return (int)obj;
            }
            int parsed;
            // Other values are parsed from their text: "42" gives 42, while "abc" or "4.5" gives
            // the fallback.
            return int.TryParse(AsString(obj), out parsed) ? parsed : fallback;
        }

        private static float GetFloat(Dictionary<string, object> data, string key, float fallback)
        {
            object obj;
            if (data == null || !data.TryGetValue(key, out obj) || obj == null)
            {
                return fallback;
            }
            if (obj is double)
            {
                return (float)(double)obj;
            }
            if (obj is float)
            {
                return (float)obj;
            }
            float parsed;
            // Strings are parsed by float.TryParse without an explicit culture; a value that does
            // not parse gives the fallback.
            return float.TryParse(AsString(obj), out parsed) ? parsed : fallback;
        }

        private static bool GetBool(Dictionary<string, object> data, string key, bool fallback)
        {
            object obj;
            if (data == null || !data.TryGetValue(key, out obj) || obj == null)
            {
                return fallback;
            }
            if (obj is bool)
            {
                return (bool)obj;
            }
            if (obj is double)
            {
                double d = (double)obj;
                // Numbers within 0.000001 of zero count as false, so 0.0000005 is false and 0.5 is
                // true.
                return Math.Abs(d) > 0.000001d;
            }
            if (obj is int)
            {
                return ((int)obj) != 0;
            }
            string value = AsString(obj);
            // The text "1" and "0" are checked first because bool.TryParse only accepts "true" or
            // "false" in any case; any other text such as "yes" gives the fallback.
            if (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(value, "0", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            bool parsed;
            return bool.TryParse(value, out parsed) ? parsed : fallback;
        }

        private static string AsString(object value)
        {
            // The invariant culture keeps the decimal point, so a double 1.5 becomes "1.5"
            // whatever the machine's locale.
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes JSON by hand from the built-in catalog, in the same shape ReadVehicle, ReadSeat,
        /// ReadGroup and ReadWeapon consume. Seats are written under "Groups". Enabled and
        /// RequireStubWings are not written, so on reading they take their defaults of true and
        /// false. Platform kinds are written as enum names, and ParsePlatform maps any name it does
        /// not know to Unknown.
        /// </summary>
        private static string DefaultCatalogJson()
        {
            VehicleWeaponsCatalog catalog = VehicleWeaponsCatalog.CreateDefault();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"Vehicles\": [");
            bool firstVehicle = true;
            foreach (VehicleWeaponVehicleDefinition vehicle in catalog.EnumerateVehicles())
            {
                // Separators come before each element after the first, and each element ends with
                // Append rather than AppendLine, so the comma lands right after the closing brace
                // and the last element has none.
                if (!firstVehicle) sb.AppendLine(",");
                firstVehicle = false;
                sb.AppendLine("    {");
                sb.AppendLine("      \"ModelName\": \"" + Escape(vehicle.ModelName) + "\",");
                sb.AppendLine("      \"PlatformKind\": \"" + vehicle.PlatformKind.ToString() + "\",");
                sb.AppendLine("      \"Seats\": [");
                for (int s = 0; s < vehicle.Seats.Count; s++)
                {
                    VehicleSeatDefinition seat = vehicle.Seats[s];
                    if (s > 0) sb.AppendLine(",");
                    sb.AppendLine("        {");
                    sb.AppendLine("          \"Seat\": " + seat.Seat.ToString() + ",");
                    sb.AppendLine("          \"AllowStorageDriveBy\": " + (seat.AllowStorageDriveBy ? "true" : "false") + ",");
                    sb.AppendLine("          \"PlatformKind\": \"" + seat.PlatformKind.ToString() + "\",");
                    sb.AppendLine("          \"Groups\": [");
                    for (int g = 0; g < seat.Groups.Count; g++)
                    {
                        MountedWeaponGroupDefinition group = seat.Groups[g];
                        if (g > 0) sb.AppendLine(",");
                        sb.AppendLine("            {");
                        sb.AppendLine("              \"GroupName\": \"" + Escape(group.GroupName) + "\",");
                        sb.AppendLine("              \"SelectionMode\": \"" + Escape(group.SelectionMode) + "\",");
                        sb.AppendLine("              \"InstalledWeaponName\": \"" + Escape(group.InstalledWeaponName) + "\",");
                        sb.AppendLine("              \"StateKey\": \"" + Escape(group.StateKey) + "\",");
                        sb.AppendLine("              \"SyncObservedWeaponToState\": " + (group.SyncObservedWeaponToState ? "true" : "false") + ",");
                        sb.AppendLine("              \"ResetRuntimeWhenSelectionChanges\": " + (group.ResetRuntimeWhenSelectionChanges ? "true" : "false") + ",");
                        sb.AppendLine("              \"AllowFallbackToOtherWeaponsInSameGroup\": " + (group.AllowFallbackToOtherWeaponsInSameGroup ? "true" : "false") + ",");
                        sb.AppendLine("              \"Weapons\": [");
                        for (int w = 0; w < group.Weapons.Count; w++)
                        {
                            MountedWeaponDefinition weapon = group.Weapons[w];
                            if (w > 0) sb.AppendLine(",");
                            sb.AppendLine("                {");
                            sb.AppendLine("                  \"WeaponName\": \"" + Escape(weapon.WeaponName) + "\",");
                            sb.AppendLine("                  \"CombatType\": \"" + Escape(weapon.CombatType) + "\",");
                            sb.AppendLine("                  \"FireIntervalMs\": " + weapon.FireIntervalMs.ToString() + ",");
                            sb.AppendLine("                  \"CooldownMs\": " + weapon.CooldownMs.ToString() + ",");
                            sb.AppendLine("                  \"MagazineCapacity\": " + weapon.MagazineCapacity.ToString() + ",");
                            sb.AppendLine("                  \"ReloadTimeMs\": " + weapon.ReloadTimeMs.ToString() + ",");
                            sb.AppendLine("                  \"BurstWindowMs\": " + weapon.BurstWindowMs.ToString() + ",");
                            sb.AppendLine("                  \"Priority\": " + weapon.Priority.ToString() + ",");
                            sb.AppendLine("                  \"MinRange\": " + FloatText(weapon.MinRange) + ",");
                            sb.AppendLine("                  \"MaxRange\": " + FloatText(weapon.MaxRange));
                            sb.Append("                }");
                        }
                        // Ends the line of the last weapon's closing brace, or produces a blank
                        // line when the group has no weapons, before the array closes.
                        sb.AppendLine();
                        sb.AppendLine("              ]");
                        sb.Append("            }");
                    }
                    sb.AppendLine();
                    sb.AppendLine("          ]");
                    sb.Append("        }");
                }
                sb.AppendLine();
                sb.AppendLine("      ]");
                sb.Append("    }");
            }
            sb.AppendLine();
            sb.AppendLine("  ]");
            sb.AppendLine("}");
            return sb.ToString();
        }

        private static string DefaultStateJson()
        {
            VehicleWeaponStateStore defaults = VehicleWeaponStateStore.CreateDefault();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"Selections\": {");
            bool first = true;
            // Selections are written as a flat JSON object of string pairs, the form
            // LoadStateOrDefault reads back through SetSelection.
            foreach (KeyValuePair<string, string> pair in defaults.EnumerateSelections())
            {
                if (!first) sb.AppendLine(",");
                first = false;
                sb.Append("    \"" + Escape(pair.Key) + "\": \"" + Escape(pair.Value) + "\"");
            }
            sb.AppendLine();
            sb.AppendLine("  }");
            sb.AppendLine("}");
            return sb.ToString();
        }

        private static string Escape(string text)
        {
            // Backslashes are doubled before quotes are escaped, so a"b becomes a\"b. In the
            // reverse order the backslash added for the quote would itself be doubled, giving
            // a\\"b.
            return (text ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string FloatText(float value)
        {
            // Uses the invariant culture so the JSON always has a dot decimal separator, e.g.
            // 9999.5 and never 9999,5.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
