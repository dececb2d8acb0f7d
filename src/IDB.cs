namespace Ivy
{
    /// <summary>
    /// A database of records (DB).
    /// </summary>
    public interface IDB
    {
    }
}
