/*
 * Chooses the request adapter for a channel address by asking each registered adapter in turn
 * whether it can handle it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allabex.Smev4Podd.Addin.Adapters
{
    public class MessageAdapterRouter
    {
        private readonly List<IRequestAdapter> _adapters;

        public MessageAdapterRouter()
        {
            _adapters = new List<IRequestAdapter>
            {
                new RestSqlAdapter(),
                new ApiAdapter()      // порт 8171
            };
        }

        public IRequestAdapter Resolve(string addressOrPort)
        {
            // List order sets priority: the first adapter whose CanHandle returns true wins, so
            // RestSqlAdapter is asked before ApiAdapter.
            var adapter = _adapters.FirstOrDefault(a => a.CanHandle(addressOrPort));
            if (adapter == null)
                throw new NotSupportedException("Не найден адаптер для порта: " + addressOrPort);
            return adapter;
        }
    }
}
