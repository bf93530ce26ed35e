/*
 * Applies an ordered list of rules to a copy of an object, with each rule's result going into the
 * next and the last result returned. Subject holds the working value and keeps the final result
 * after Transform returns.
 */
using CysaRio.Helpers.Extensions;

namespace CysaRio.Helpers.PortalLogic.Rules;
/// <summary>
///
/// </summary>
/// <typeparam name="T"></typeparam>
public abstract class AbstractTransformer<T> : ITransformer<T>
where T : class
{
    /// <summary>
    ///
    /// </summary>
    public List<ITransformationRule<T>> Rules { get; set; } = new List<ITransformationRule<T>>();
    /// <summary>
    ///
    /// </summary>
    public T? Subject { get; set; }
    /// <summary>
    ///
    /// </summary>
    public T Transform(T original)
    {
        LoadSubject(original);
        foreach (var rule in Rules)
        {
            Subject = rule.Transform(Subject!);
        }
        return Subject!;
    }
    /// <summary>
    ///
    /// </summary>
    /// <param name="original"></param>
    protected virtual void LoadSubject(T original)
    {
        Subject = original.Copy();
    }
}
