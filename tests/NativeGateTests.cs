/*
 * Tests UnifiedNative, which maps declared Unified64 values to native hashes and refuses
 * undeclared values, or game builds outside its catalog, with an exception that gives the reason.
 * Game.FileVersion is a static that the build theory changes, so it is captured per instance and
 * restored in Dispose.
 */
using System;
using GTA;
using PrivaZa;
using Xunit;

namespace WorkingCharacterSwitch.Tests
{
    public class NativeGateTests : IDisposable
    {
        private readonly Version _version = Game.FileVersion;

        public void Dispose()
        {
            Game.FileVersion = _version;
        }

        [Fact]
        public void DeclaredNativeReachesFunctionCallUnderItsHash()
        {
            Assert.True(UnifiedNative.CanUse(Unified64.GET_HASH_KEY));
            Assert.Equal((GTA.Native.Hash)0xD24D37CC275948CCUL, UnifiedNative.ToHash(Unified64.GET_HASH_KEY));
            // The call must return the same value as HashOf("adder") cast unchecked to int.
            Assert.Equal(unchecked((int)UnifiedNative.HashOf("adder")), UnifiedNative.Call<int>(Unified64.GET_HASH_KEY, "adder"));
        }

        [Fact]
        public void UndeclaredValueIsRefusedWithItsReason()
        {
            // 0x1234 is not a declared Unified64 member, so Inspect, TryCall and Call must all
            // refuse it.
            var result = UnifiedNative.Inspect((Unified64)0x1234UL);

            Assert.False(result.Declared);
            Assert.False(UnifiedNative.TryCall((Unified64)0x1234UL));
            var ex = Assert.Throws<InvalidOperationException>(() => UnifiedNative.Call((Unified64)0x1234UL));
            Assert.Contains("not declared", ex.Message);
        }

        /// <summary>
        /// A local enum with the value -1 is used as the seat argument.
        /// </summary>
        private enum Seat { Driver = -1 }

        [Fact]
        public void NegativeEnumArgumentReachesTheNativeSignExtended()
        {
            int ped = HostWorld.Reset(new GTA.Math.Vector3(0f, 0f, 1f)).Handle;
            int car = HostWorld.SpawnVehicle("baller", new GTA.Math.Vector3(2f, 0f, 0f)).Handle;

            // The enum argument must reach the native as -1, not as a large unsigned value, as the
            // Seat check shows.
            UnifiedNative.Call(Unified64.SET_PED_INTO_VEHICLE, ped, car, Seat.Driver);

            Assert.Equal(-1, HostWorld.Get(ped).Seat);
            Assert.Equal(car, HostWorld.Get(ped).Vehicle);
        }

        [Theory]
        [InlineData(1, 9999, "is outside")]
        [InlineData(2, 2000, "is outside")]
        [InlineData(3, 100, "family is unknown")]
        public void BuildOutsideTheCatalogIsRefused(int major, int build, string reason)
        {
            // The build sits in the third Version component. The cases cover builds outside the
            // catalog's range and a major version with no known family.
            Game.FileVersion = new Version(major, 0, build, 0);

            Assert.False(UnifiedNative.CanUse(Unified64.GET_HASH_KEY));
            var ex = Assert.Throws<InvalidOperationException>(() => UnifiedNative.Call<int>(Unified64.GET_HASH_KEY, "adder"));
            Assert.Contains(reason, ex.Message);
        }
    }
}
