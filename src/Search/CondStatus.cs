namespace Velnefen.Search
{
    /// <summary>
    /// What a search condition searches by.
    /// </summary>
    public enum CondStatus
    {
        CondCategory,
        CondKeys
    }
}
