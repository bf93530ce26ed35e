/*
 * Runs a list of validation rules against one subject and reports the combined result, with each
 * rule's key and message available afterwards. IsValid stays false until Validate first runs.
 */
namespace CysaRio.Helpers.PortalLogic.Rules;
/// <summary>
///
/// </summary>
/// <typeparam name="T"></typeparam>
public abstract class AbstractValidator<T> : IValidator<T>
where T : class
{
    /// <summary>
    ///
    /// </summary>
    protected readonly List<IValidationRule<T>> rules = new List<IValidationRule<T>>();
    /// <summary>
    ///
    /// </summary>
    public virtual List<IValidationRule<T>> Rules => rules;
    /// <summary>
    ///
    /// </summary>
    public virtual bool StopOnFirstError { get; set; } = false;
    /// <summary>
    ///
    /// </summary>
    public virtual bool IsValid { get; protected set; } = false;
    /// <summary>
    ///
    /// </summary>
    public virtual List<string> GetKeys()
    {
        return Rules.Select(X => X.Key).ToList();
    }
    /// <summary>
    ///
    /// </summary>
    public virtual List<string> GetMessages()
    {
        return Rules.Where(X => !string.IsNullOrWhiteSpace(X.ValidationMessage)).Select(X => X.ValidationMessage).ToList();
    }
    /// <summary>
    ///
    /// </summary>
    /// <param name="subject"></param>
    /// <param name="additionalParameters"></param>
    /// <returns></returns>
    public virtual bool Validate(T subject, params object[] additionalParameters)
    {
        IsValid = true;
        // Every rule is reset before any rule runs, so rules skipped by an early stop report no
        // message left over from an earlier call.
        foreach (var rule in Rules)
        {
            rule.Reset();
        }
        foreach (var rule in Rules)
        {
            if (!rule.Validate(subject, additionalParameters))
            {
                IsValid = false;
                // Without StopOnFirstError all rules run and GetMessages can return several
                // messages; with it set, the loop stops at the first failure.
                if (StopOnFirstError)
                {
                    return IsValid;
                }
            }
        }
        return IsValid;
    }
}
