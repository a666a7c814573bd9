using Xunit;

namespace Desktop.AdvanceCA.Tests
{
    public class ProductIdTransformerTests
    {
        [Fact]
        public void Value_name_that_is_not_a_packed_product_code_gives_null()
        {
            Assert.Null(ProductIdTransformer.TransformProductIdToUninstallId("B71D62781145E3E4AA6A70F48910381"));
        }
    }
}
