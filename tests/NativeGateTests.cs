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
            Assert.Equal(unchecked((int)UnifiedNative.HashOf("adder")), UnifiedNative.Call<int>(Unified64.GET_HASH_KEY, "adder"));
        }

        [Fact]
        public void UndeclaredValueIsRefusedWithItsReason()
        {
            var result = UnifiedNative.Inspect((Unified64)0x1234UL);

            Assert.False(result.Declared);
            Assert.False(UnifiedNative.TryCall((Unified64)0x1234UL));
            var ex = Assert.Throws<InvalidOperationException>(() => UnifiedNative.Call((Unified64)0x1234UL));
            Assert.Contains("not declared", ex.Message);
        }

        [Theory]
        [InlineData(1, 9999, "is outside")]
        [InlineData(2, 2000, "is outside")]
        [InlineData(3, 100, "family is unknown")]
        public void BuildOutsideTheCatalogIsRefused(int major, int build, string reason)
        {
            Game.FileVersion = new Version(major, 0, build, 0);

            Assert.False(UnifiedNative.CanUse(Unified64.GET_HASH_KEY));
            var ex = Assert.Throws<InvalidOperationException>(() => UnifiedNative.Call<int>(Unified64.GET_HASH_KEY, "adder"));
            Assert.Contains(reason, ex.Message);
        }
    }
}
