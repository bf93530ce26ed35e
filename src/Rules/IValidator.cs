/*
 * Validates a T, then exposes IsValid and the collected messages.
 */
namespace CysaRio.Helpers.PortalLogic.Rules;

public interface IValidator<T>
where T : class
{
    bool IsValid { get; }
    List<string> GetMessages();
    bool Validate(T subject, params object[] additionalParameters);
}
