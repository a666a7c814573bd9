using Xunit;

namespace Desktop.AdvanceCA.Tests
{
    public class ProductIdTransformerTests
    {
        [Fact]
        public void Packed_product_code_becomes_the_braced_guid_of_its_uninstall_key()
        {
            Assert.Equal("{8726D17B-5411-4E3E-AAA6-074F98018381}",
                ProductIdTransformer.TransformProductIdToUninstallId("B71D62781145E3E4AA6A70F489103818"));
        }

        [Fact]
        public void Value_name_that_is_not_a_packed_product_code_gives_null()
        {
            Assert.Null(ProductIdTransformer.TransformProductIdToUninstallId("B71D62781145E3E4AA6A70F48910381"));
        }
    }
}
