/*
 * A single rewrite step on T that takes extra context arguments and returns the result.
 */
namespace CysaRio.Helpers.PortalLogic.Rules;

public interface ITransformationRule<T>
where T : class
{
    T Transform(T source, params object[] additionalParameters);
}
