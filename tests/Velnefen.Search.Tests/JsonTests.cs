/*
 * Checks that enumerating a JsonArray of dictionaries yields dynamic objects whose members read
 * the dictionary keys, and that reading a key that is absent fails at run time.
 */
using System.Collections.Generic;
using System.Linq;
using Json;
using Xunit;

namespace Velnefen.Search.Tests
{
    public class JsonTests
    {
        [Fact]
        public void JsonArrayEnumeratesObjectsReadingTheDictionaries()
        {
            JsonArray array = new JsonArray(new List<object> {
                new Dictionary<string, object> { { "name", "watch" }, { "price", 12.5 } },
                new Dictionary<string, object> { { "name", "clock" } } });

            dynamic[] items = array.Cast<dynamic>().ToArray();
            Assert.Equal(2, items.Length);
            Assert.Equal("watch", (string)items[0].name);
            // The number keeps its double type through the dynamic read.
            Assert.Equal(12.5, (double)items[0].price);
            Assert.Equal("clock", (string)items[1].name);
            // A key absent from the second dictionary gives no null; the dynamic member access
            // throws RuntimeBinderException.
            Assert.Throws<Microsoft.CSharp.RuntimeBinder.RuntimeBinderException>(() => items[1].price);
        }
    }
}
