using System;
using Allabex.Smev4Podd.Addin.Adapters;
using Xunit;

namespace Smev4Podd.Tests
{
    public class AdapterTests
    {
        [Fact]
        public void RouterPicksTheAdapterByPort()
        {
            var router = new MessageAdapterRouter();
            Assert.IsType<ApiAdapter>(router.Resolve("8171"));
            Assert.IsType<RestSqlAdapter>(router.Resolve("8192"));
            Assert.Throws<NotSupportedException>(() => router.Resolve("7500"));
        }

        [Fact]
        public void ApiAdapterTurnsXmlIntoJsonAndPassesJsonThrough()
        {
            var adapter = new ApiAdapter();
            const string xml = "<Request><Service>passport</Service><Number>1</Number></Request>";
            Assert.Equal("{\"Request\":{\"Service\":\"passport\",\"Number\":\"1\"}}", adapter.AdaptContent(xml, false));
            Assert.Equal("{\"Service\":\"passport\",\"Number\":\"1\"}", adapter.AdaptContent(xml, true));
            Assert.Equal("{\"a\": [1, 2]}", adapter.AdaptContent("{\"a\": [1, 2]}", false));
            Assert.Throws<InvalidOperationException>(() => adapter.AdaptContent("not xml", false));
        }

        [Fact]
        public void RestSqlAdapterWrapsSqlInAQueryAndPassesJsonThrough()
        {
            var adapter = new RestSqlAdapter();
            Assert.Equal("{\"query\":{\"query\":\"select 1\"}}", adapter.AdaptContent("  select 1 ", false));
            Assert.Equal("{\"query\": \"x\"}", adapter.AdaptContent(" {\"query\": \"x\"} ", false));
        }
    }
}
