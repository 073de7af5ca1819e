using System.Collections.Generic;
using OblaLio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OblaLio.Tests
{
    public class CustomObjectTests
    {
        [Fact]
        public void CreateOnPartKeepsFields()
        {
            var doc = new Document();
            var part = doc.MainPart.GetEvaluation(doc.Context);

            var custom = CustomObject.Create(part, "gear");
            custom.Fields = new Dictionary<string, object> { { "teeth", 12 } };

            Assert.IsType<CustomObject>(custom);
            Assert.Same(part, ((CustomObject)custom).Parent);
            Assert.Equal(12, custom.Fields["teeth"]);
        }
    }
}
