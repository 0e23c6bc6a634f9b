/*
 * Compares a value of one type against a value of another type.
 */
namespace OBNELIX.Clients.CalDav.Helpers
{
	internal interface IEqualityComparer<in TDestElem, in TSource>
    {
        bool Equals(TDestElem a, TSource b);
    }
}
