namespace CysaRio.Helpers.PortalLogic.Rules;
/// <summary>
///
/// </summary>
/// <typeparam name="T"></typeparam>
public abstract class AbstractValidationRule<T> : IValidationRule<T>
where T : class
{
    /// <summary>
    ///
    /// </summary>
    /// <param name="parent"></param>
    protected AbstractValidationRule(IValidator<T> parent)
    {
        // The parent validator is kept so a rule can reach the validator that runs it.
        Validator = parent;
    }
    /// <summary>
    ///
    /// </summary>
    public IValidator<T> Validator { get; protected set; }
    /// <summary>
    ///
    /// </summary>
    public abstract string Key { get; }
    /// <summary>
    ///
    /// </summary>
    public bool IsValid { get; private set; }
    /// <summary>
    ///
    /// </summary>
    public string ValidationMessage { get; protected set; }
    /// <summary>
    ///
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    public bool Fail(string message)
    {
        // Returns false so an override can write "return Fail(message);" in one step.
        IsValid = false;
        ValidationMessage = message;
        return false;
    }
    /// <summary>
    ///
    /// </summary>
    public void Reset()
    {
        IsValid = true;
        ValidationMessage = string.Empty;
    }
    /// <summary>
    ///
    /// </summary>
    /// <param name="subject"></param>
    /// <returns></returns>
    public bool Validate(T subject, params object[] additionalParameters)
    {
        // State is cleared first so a rule reused across subjects does not keep an earlier failure
        // or message.
        Reset();
        return ExecuteValidation(subject, additionalParameters);
    }
    /// <summary>
    /// 
    /// </summary>
    /// <param name="subject"></param>
    /// <param name="additionalParameters"></param>
    /// <returns></returns>
    public abstract bool ExecuteValidation(T subject, object[] additionalParameters);
}
