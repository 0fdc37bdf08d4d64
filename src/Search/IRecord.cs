namespace Velnefen.Search
{
    /// <summary>
    /// A product record of a search engine.
    /// </summary>
    public interface IRecord
    {
    }
}
