/*
 * Checks that a string has the form "(XXX) XXX-XXXX", then rejects certain area codes and exchange
 * prefixes. Non-string values, including null, pass.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace CysaRio.Helpers.PortalLogic.ValidationAttributes
{
    public class ValidPhoneNumberAttribute : ValidationAttribute
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            if (value is not string phoneNumber)
            {
                return ValidationResult.Success;
            }

            // This checks only for too-short input. The pattern fixes the length at exactly 14, so
            // a longer string fails at the regex instead.
            if (phoneNumber.Length < 14)
            {
                return new ValidationResult("Phone number must have 10 digits.");
            }

            var regex = new Regex(@"^\(\d{3}\) \d{3}-\d{4}$");

            if (!regex.IsMatch(phoneNumber))
            {
                return new ValidationResult("Phone number must be in the format (XXX) XXX-XXXX.");
            }

            // Characters 1–3 hold the area code and characters 6–8 the prefix. For "(212)
            // 345-6789" these are "212" and "345".
            var areaCode = phoneNumber.Substring(1, 3);
            var prefix = phoneNumber.Substring(6, 3);

            if (areaCode == "800" || areaCode == "900" || areaCode == "888")
            {
                return new ValidationResult("Area code cannot be 800, 900, or 888.");
            }

            if (prefix == "555")
            {
                return new ValidationResult("Prefix cannot be 555.");
            }

            // The order only affects which message appears. For example, "(800) 155-1234" reports
            // the area code rule first, not the prefix rule.
            if (prefix.StartsWith("1") || prefix.StartsWith("0"))
            {
                return new ValidationResult("Prefix cannot start with 0 or 1");
            }

            if (areaCode.StartsWith("1") || areaCode.StartsWith("0"))
            {
                return new ValidationResult("Area Code cannot start with 0 or 1.");
            }

            return ValidationResult.Success;
        }
    }
}
