namespace Velnefen.Search
{
    /// <summary>
    /// Geographical area of a search engine's site.
    /// </summary>
    public enum Nation
    {
        JP,
        US
    }
}
