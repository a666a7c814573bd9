using Microsoft.Win32;
using Ralsalia.Desktop.Common;
using Xunit;

namespace Ralsalia.Desktop.Tests
{
    public class NativeRegistryValueTests
    {
        // The registry wrappers cast the stored type straight to RegistryValueKind, and the
        // volatile configuration and value backup read back what they wrote.
        [Fact]
        public void ValuesReadBackAsWrittenAndCarryTheMatchingRegistryKind()
        {
            var sz = NativeRegistryValue.FromString("s", "text");
            Assert.Equal(RegistryValueKind.String, (RegistryValueKind)sz.type);
            Assert.Equal("text", NativeRegistryValue.AsString(sz));

            var expand = NativeRegistryValue.FromExpandString("e", @"%windir%\x");
            Assert.Equal(RegistryValueKind.ExpandString, (RegistryValueKind)expand.type);
            Assert.Equal(@"%windir%\x", NativeRegistryValue.AsString(expand));

            var dword = NativeRegistryValue.FromDword("d", 0xDEADBEEF);
            Assert.Equal(RegistryValueKind.DWord, (RegistryValueKind)dword.type);
            Assert.Equal(0xDEADBEEF, NativeRegistryValue.AsDword(dword));

            var binary = NativeRegistryValue.FromBinary("b", new byte[] { 1, 2, 3 });
            Assert.Equal(RegistryValueKind.Binary, (RegistryValueKind)binary.type);
            Assert.Equal(new byte[] { 1, 2, 3 }, NativeRegistryValue.AsBinary(binary));

            var multi = NativeRegistryValue.FromMultiString("m", new[] { "a", "bc" });
            Assert.Equal(RegistryValueKind.MultiString, (RegistryValueKind)multi.type);
            Assert.Equal(new[] { "a", "bc" }, NativeRegistryValue.AsMultiString(multi));
            Assert.Empty(NativeRegistryValue.AsMultiString(NativeRegistryValue.FromMultiString("m", new string[0])));

            Assert.Null(NativeRegistryValue.AsString(null));
        }
    }
}
