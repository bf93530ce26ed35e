/*
 * Turns an original T into a transformed T, without extra arguments.
 */
namespace CysaRio.Helpers.PortalLogic.Rules;

public interface ITransformer<T>
where T : class
{
    T Transform(T original);
}
