namespace Velnefen.Search
{
    /// <summary>
    /// Whether a search engine is running a job.
    /// </summary>
    public enum SearchStats
    {
        Idle,
        Busy
    }
}
