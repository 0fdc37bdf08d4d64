using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.InteropServices;

namespace Json
{
    /// <summary>
    /// One JSON object; its members read the dictionary it was made from.
    /// </summary>
    [ComVisible(true)]
    public class JsonObject : DynamicObject, IJson
    {
        private readonly IDictionary<string, object> _dictionary;

        public JsonObject(IDictionary<string, object> dictionary)
        {
            _dictionary = dictionary;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            return _dictionary.TryGetValue(binder.Name, out result);
        }
    }
}
