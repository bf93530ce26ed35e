/*
 * One check on T, identified by Key, with a message and a Reset method.
 */
namespace CysaRio.Helpers.PortalLogic.Rules;

public interface IValidationRule<T>
where T : class
{
    string Key { get; }
    string ValidationMessage { get; }
    void Reset();
    bool Validate(T subject, params object[] additionalParameters);
}
