namespace Json
{
    /// <summary>
    /// A JSON value: an object or an array.
    /// </summary>
    public interface IJson
    {
    }
}
