/*
 * Makes a property required only when a condition holds, then defers to RequiredAttribute's check.
 * The condition can be a method named by ConditionMethod, which is found by reflection on the
 * validated object's type and takes priority. Otherwise it is a match between another property's
 * value and PropertyValue. With neither set, the value always passes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace CysaRio.Helpers.PortalLogic.ValidationAttributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class RequiredIfAttribute : RequiredAttribute
    {
        public string? Property { get; set; }

        public object? PropertyValue { get; set; }

        public string? ConditionMethod { get; set; }

        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            if (!string.IsNullOrEmpty(ConditionMethod))
            {
                // get the method from the ObjectInstance
                var method = validationContext.ObjectType.GetMethod(ConditionMethod, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);

                if (method == null)
                {
                    throw new ArgumentException($"Method '{ConditionMethod}' not found on type '{validationContext.ObjectType.Name}'.");
                }

                // The object is passed as both the target and the single argument, so the method
                // must take one parameter. Any result other than true, including a non-bool, skips
                // the check.
                return (method.Invoke(validationContext.ObjectInstance, new[] { validationContext.ObjectInstance }) is bool isRequired && isRequired)
                    ? base.IsValid(value, validationContext) : ValidationResult.Success;
            }

            if (string.IsNullOrEmpty(Property))
            {
                return ValidationResult.Success;
            }

            // A missing property throws ArgumentNullException with Property as the parameter name.
            var property = validationContext.ObjectType.GetProperty(Property!) ?? throw new ArgumentNullException(nameof(Property));
            var propertyValue = property.GetValue(validationContext.ObjectInstance);

            // if we can't determine the propertValue, we'll not process further
            if (propertyValue == null)
            {
                return ValidationResult.Success;
            }

            // check if the propertyValue matches the required value
            if (!propertyValue.Equals(PropertyValue))
            {
                return ValidationResult.Success;
            }

            return base.IsValid(value, validationContext);
        }
        public override bool IsValid(object? value)
        {
            return base.IsValid(value!);
        }
    }
}
