/*
 * Wraps a collection of dictionaries as a dynamic, enumerable array whose elements are JsonObject
 * instances built from each dictionary.
 */
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.InteropServices;
using System.Linq;

namespace Json
{
    [ComVisible(true)]
    public class JsonArray : DynamicObject, IEnumerable, IJson
    {
        private readonly List<IJson> _collection;

        public JsonArray(ICollection<object> collection)
        {
            _collection = new List<IJson>(collection.Count);
            // Every element must be an IDictionary<string, object>, or Cast throws
            // InvalidCastException.
            foreach (IDictionary<string, object> value in collection.Cast<IDictionary<string, object>>()) _collection.Add(new JsonObject(value));
        }

        public IEnumerator GetEnumerator() => _collection.GetEnumerator();
    }
}
