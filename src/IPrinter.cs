namespace Ivy
{
    /// <summary>
    /// A fiscal printer (FiscalPrinter).
    /// </summary>
    public interface IPrinter
    {
    }
}
