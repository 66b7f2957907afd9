// Stand-in for the game's script host API (GTA.Native): natives are answered by the in-memory world.
using System;
using System.Collections.Generic;

namespace GTA.Native
{
    public interface INativeValue
    {
        ulong NativeValue { get; set; }
    }

    public enum Hash : ulong
    {
        GET_PLAYER_WANTED_LEVEL = 0xE28E54788CE8F12D,
    }

    public sealed class InputArgument
    {
        internal readonly object Value;

        public InputArgument(ulong value) { Value = value; }
        public InputArgument(IntPtr value) { Value = value; }
        public InputArgument(object value) { Value = value; }

        public static implicit operator InputArgument(float value) => new InputArgument((object)value);
        public static implicit operator InputArgument(double value) => new InputArgument((object)(float)value);
        public static implicit operator InputArgument(string value) => new InputArgument((object)value);
        public static implicit operator InputArgument(int value) => new InputArgument(new IntPtr(value));
        public static implicit operator InputArgument(OutputArgument value) => new InputArgument((object)value);
    }

    public class OutputArgument
    {
        internal object Result;

        public T GetResult<T>() => Result == null ? default(T) : (T)Convert.ChangeType(Result, typeof(T));
    }

    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            Invoke(hash, arguments);
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object result = Invoke(hash, arguments);
            if (result == null)
                return default(T);
            if (result is T typed)
                return typed;
            return (T)Convert.ChangeType(result, typeof(T));
        }

        private static object Invoke(Hash hash, InputArgument[] arguments)
        {
            throw new InvalidOperationException("Unknown native 0x" + ((ulong)hash).ToString("X16"));
        }
    }
}
