/*
 * Names two discount kinds; by declaration order, Percent is 0 and Amount is 1.
 */
namespace Ivy
{
    public enum DiscountType
    {
        Percent,
        Amount
    }
}
