namespace CysaRio.Helpers.PortalLogic.Rules;
/// <summary>
///
/// </summary>
/// <typeparam name="T"></typeparam>
public abstract class AbstractTransformationRule<T> : ITransformationRule<T>
where T : class
{
    /// <summary>
    ///
    /// </summary>
    /// <param name="source"></param>
    /// <param name="additionalParameters"></param>
    /// <returns></returns>
    public abstract T Transform(T source, params object[] additionalParameters);

    /// <summary>
    ///
    /// </summary>
    /// <param name="parent"></param>
    protected AbstractTransformationRule(ITransformer<T> parent)
    {
        // The parent transformer is kept so a rule can reach the transformer that runs it.
        Transformer = parent;
    }
    /// <summary>
    ///
    /// </summary>
    public virtual ITransformer<T> Transformer { get; protected set; }
}
