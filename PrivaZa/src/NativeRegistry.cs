/*
 * Decides whether a native is declared by testing whether its value is a defined member of its
 * enum type. If it is, the method hands back the support record tied to that type: Unified64 to
 * Common, LegacyOnly64 to Legacy-only, EnhancedOnly64 to Enhanced-only. The records are created
 * once and shared, so every declared native of one enum gets the same instance. The membership
 * sets are built lazily, one per enum type, through a generic nested static class.
 */
using System;
using System.Collections.Generic;

namespace PrivaZa
{
    // Resolves declared native hashes and their supported build metadata.
    public static class NativeRegistry
    {
        /// <summary>
        /// Creating these reads GameBuildCatalog's ranges, which triggers the catalog's static
        /// initialisation first.
        /// </summary>
        private static readonly NativeSupport CommonSupport = NativeSupport.Common();
        private static readonly NativeSupport LegacyOnlySupport = NativeSupport.LegacyOnly();
        private static readonly NativeSupport EnhancedOnlySupport = NativeSupport.EnhancedOnly();

        public static bool TryGetSupport(Unified64 native, out NativeSupport support)
        {
            return TryGetDeclaredSupport(native, CommonSupport, out support);
        }

        public static bool TryGetSupport(LegacyOnly64 native, out NativeSupport support)
        {
            return TryGetDeclaredSupport(native, LegacyOnlySupport, out support);
        }

        public static bool TryGetSupport(EnhancedOnly64 native, out NativeSupport support)
        {
            return TryGetDeclaredSupport(native, EnhancedOnlySupport, out support);
        }

        /// <summary>
        /// Forwards unchanged to TryGetSupport and does not look at the current game family.
        /// </summary>
        public static bool TryGetSupportOnLegacy(LegacyOnly64 native, out NativeSupport support)
        {
            return TryGetSupport(native, out support);
        }

        public static bool TryGetSupportOnEnhanced(EnhancedOnly64 native, out NativeSupport support)
        {
            return TryGetSupport(native, out support);
        }

        private static bool TryGetDeclaredSupport<TEnum>(TEnum native, NativeSupport declaredSupport, out NativeSupport support)
            where TEnum : struct, Enum
        {
            // A value not defined in the enum, such as an arbitrary number cast to the enum type,
            // is reported as undeclared with null support.
            if (NativeDeclarationCache<TEnum>.Contains(native))
            {
                support = declaredSupport;
                return true;
            }

            support = null;
            return false;
        }

        private static class NativeDeclarationCache<TEnum> where TEnum : struct, Enum
        {
            /// <summary>
            /// Each closed generic type has its own static field, so the set for an enum is built
            /// once, on first use of that enum.
            /// </summary>
            private static readonly HashSet<ulong> Values = Build();

            public static bool Contains(TEnum value)
            {
                return Values.Contains(ToUInt64(value));
            }

            private static HashSet<ulong> Build()
            {
                Array rawValues = Enum.GetValues(typeof(TEnum));
                HashSet<ulong> values = new HashSet<ulong>();
                for (int i = 0; i < rawValues.Length; i++)
                {
                    object raw = rawValues.GetValue(i);
                    // Values are widened to ulong so that lookups compare numeric values; members
                    // that share a value collapse into one entry.
                    values.Add(ToUInt64(raw));
                }

                return values;
            }

            private static ulong ToUInt64(object value)
            {
                return Convert.ToUInt64(value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
