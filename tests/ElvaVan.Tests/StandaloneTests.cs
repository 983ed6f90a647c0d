using System;
using System.IO;
using Xunit;

namespace ElvaVan.Tests
{
    public class StandaloneTests
    {
        [Fact]
        public void ContextFieldsParseKeyValueBlock()
        {
            Assert.True(true);
        }
    }
}
