/*
 * Single entry point for script code that uses natives, with every operation overloaded once per
 * hash enum. All of them run through Inspect, which checks declaration and build support before
 * anything reaches the game. Call and Call<TResult> go through ToHash, which throws
 * InvalidOperationException with the failure text when the native is unusable; TryCall checks
 * first and returns false instead. Arguments are converted one by one into InputArgument values
 * before Function.Call. The current build is re-resolved on every check.
 */
using System;
using GTA.Native;

namespace PrivaZa
{
    // Unified facade for checking declared/supported status and executing GTA V natives.
    public static class UnifiedNative
    {
        /// <summary>
        /// Not cached: each access reads the game file version again, so RequireFamily, which reads
        /// it twice when failing, resolves twice.
        /// </summary>
        public static SupportedGameBuild CurrentBuild
        {
            get { return GameBuildResolver.Resolve(); }
        }

        public static uint HashOf(string value)
        {
            // Hashes the text as UTF-8 with the game's string hash, starting from an initial value
            // of 0.
            return GTA.StringHash.AtStringHashUtf8(value, 0u);
        }

        public static NativeAvailabilityResult Inspect(Unified64 native)
        {
            return NativeAvailability.Inspect(native);
        }

        public static NativeAvailabilityResult Inspect(LegacyOnly64 native)
        {
            return NativeAvailability.Inspect(native);
        }

        public static NativeAvailabilityResult Inspect(EnhancedOnly64 native)
        {
            return NativeAvailability.Inspect(native);
        }

        public static bool IsDeclared(Unified64 native)
        {
            return Inspect(native).Declared;
        }

        public static bool IsDeclared(LegacyOnly64 native)
        {
            return Inspect(native).Declared;
        }

        public static bool IsDeclared(EnhancedOnly64 native)
        {
            return Inspect(native).Declared;
        }

        public static bool CanUse(Unified64 native)
        {
            return Inspect(native).Supported;
        }

        public static bool CanUse(LegacyOnly64 native)
        {
            return Inspect(native).Supported;
        }

        public static bool CanUse(EnhancedOnly64 native)
        {
            return Inspect(native).Supported;
        }

        public static void RequireFamily(GameFamily family, string consumerName)
        {
            // The message reads CurrentBuild again and prints it through SupportedGameBuild, for
            // example Legacy v1.0.3788.
            if (CurrentBuild.Family != family)
                throw new NotSupportedException(consumerName + " requires " + family + " but current game is " + CurrentBuild + ".");
        }

        public static Hash ToHash(Unified64 native)
        {
            // Throws when unsupported rather than returning a hash that the game might not know.
            return Inspect(native).ToHash();
        }

        public static Hash ToHash(LegacyOnly64 native)
        {
            return Inspect(native).ToHash();
        }

        public static Hash ToHash(EnhancedOnly64 native)
        {
            return Inspect(native).ToHash();
        }

        public static void Call(Unified64 native, params object[] args)
        {
            // The hash is resolved and checked before the arguments are converted, so an
            // unsupported native throws before any argument is touched.
            Function.Call(ToHash(native), ToInputArguments(args));
        }

        public static void Call(LegacyOnly64 native, params object[] args)
        {
            Function.Call(ToHash(native), ToInputArguments(args));
        }

        public static void Call(EnhancedOnly64 native, params object[] args)
        {
            Function.Call(ToHash(native), ToInputArguments(args));
        }

        public static TResult Call<TResult>(Unified64 native, params object[] args)
        {
            return Function.Call<TResult>(ToHash(native), ToInputArguments(args));
        }

        public static TResult Call<TResult>(LegacyOnly64 native, params object[] args)
        {
            return Function.Call<TResult>(ToHash(native), ToInputArguments(args));
        }

        public static TResult Call<TResult>(EnhancedOnly64 native, params object[] args)
        {
            return Function.Call<TResult>(ToHash(native), ToInputArguments(args));
        }

        public static bool TryCall(Unified64 native, params object[] args)
        {
            // The check runs twice: once in CanUse and again inside Call through ToHash. A false
            // result means only that the support check failed; exceptions from the native call
            // itself still propagate.
            if (!CanUse(native))
                return false;

            Call(native, args);
            return true;
        }

        public static bool TryCall(LegacyOnly64 native, params object[] args)
        {
            if (!CanUse(native))
                return false;

            Call(native, args);
            return true;
        }

        public static bool TryCall(EnhancedOnly64 native, params object[] args)
        {
            if (!CanUse(native))
                return false;

            Call(native, args);
            return true;
        }

        private static InputArgument[] ToInputArguments(object[] args)
        {
            // A null params array, as from Call(native, null), gives no arguments rather than one
            // null argument.
            if (args == null || args.Length == 0)
                return Array.Empty<InputArgument>();

            InputArgument[] converted = new InputArgument[args.Length];
            for (int i = 0; i < args.Length; i++)
                converted[i] = ConvertArgument(args[i]);

            return converted;
        }

        private static InputArgument ConvertArgument(object value)
        {
            // A null element becomes a zero pointer argument.
            if (value == null)
                return new InputArgument(IntPtr.Zero);

            // Order matters: arguments that are already built pass through before any type-based
            // conversion.
            if (value is InputArgument inputArgument)
                return inputArgument;

            if (value is OutputArgument outputArgument)
                return outputArgument;

            // Types implementing INativeValue are passed as their NativeValue.
            if (value is INativeValue nativeValue)
                return new InputArgument(nativeValue.NativeValue);

            // A bool becomes 1 or 0.
            if (value is bool boolValue)
                return new InputArgument(boolValue ? 1UL : 0UL);

            if (value is byte byteValue)
                return new InputArgument((ulong)byteValue);

            // Signed integers go through IntPtr, which sign-extends, while unsigned ones go
            // through ulong, which zero-extends. For example, int -1 fills all 64 bits, but uint
            // 4294967295 fills only the low 32.
            if (value is sbyte sbyteValue)
                return new InputArgument((IntPtr)sbyteValue);

            if (value is short shortValue)
                return new InputArgument((IntPtr)shortValue);

            if (value is ushort ushortValue)
                return new InputArgument((ulong)ushortValue);

            if (value is int intValue)
                return new InputArgument((IntPtr)intValue);

            if (value is uint uintValue)
                return new InputArgument((ulong)uintValue);

            if (value is long longValue)
                return new InputArgument((IntPtr)longValue);

            if (value is ulong ulongValue)
                return new InputArgument(ulongValue);

            // float and double use InputArgument's implicit conversions.
            if (value is float floatValue)
                return floatValue;

            if (value is double doubleValue)
                return doubleValue;

            // Enums backed by a signed type are sign-extended like the signed integers above.
            if (value is Enum enumValue)
                return enumValue.GetTypeCode() == TypeCode.UInt64
                    ? new InputArgument(Convert.ToUInt64(enumValue))
                    : new InputArgument(unchecked((ulong)Convert.ToInt64(enumValue)));

            // Strings rely on InputArgument's implicit string conversion.
            if (value is string stringValue)
                return stringValue;

            if (value is IntPtr intPtrValue)
                return new InputArgument(intPtrValue);

            // Any other type goes to the InputArgument constructor that takes an object.
            return new InputArgument(value);
        }
    }
}
