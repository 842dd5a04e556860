using Newtonsoft.Json;

namespace Allabex.Smev4Podd.Addin.Exchanges
{
    /// <summary>
    /// Body of a RestSql request: the query under the "query" key.
    /// </summary>
    public class Query<T>
    {
        public Query(T value)
        {
            Value = value;
        }

        [JsonProperty("query")]
        public T Value { get; }
    }
}
