namespace Velnefen.Search
{
    /// <summary>
    /// A shop that offers a record's product.
    /// </summary>
    public interface IProvider
    {
    }
}
