/*
 * Validation attribute that fails on null and on an int equal to zero, with a separate message for
 * each. Values of any other type pass unchecked, so a long or decimal zero is accepted.
 */
using System.ComponentModel.DataAnnotations;

namespace CysaRio.Helpers.PortalLogic.ValidationAttributes
{
    public class NonZeroAttribute : ValidationAttribute
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            var displayName = validationContext.DisplayName;

            if (value == null)
            {
                return new ValidationResult(@$"The {displayName} field is required.");
            }

            if (value is int intValue)
            {
                if (intValue == 0)
                {
                    return new ValidationResult(@$"The {displayName} cannot be empty.");
                }
            }

            return ValidationResult.Success;
        }
    }
}
