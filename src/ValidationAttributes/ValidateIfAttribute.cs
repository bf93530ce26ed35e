using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace CysaRio.Helpers.PortalLogic.ValidationAttributes
{

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ValidateIfAttribute : ValidationAttribute
    {
        /// <summary>
        /// Same condition rules as RequiredIf, but when the condition holds it defers to the base
        /// ValidationAttribute check.
        /// </summary>
        public string Property { get; set; } = string.Empty;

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

                // The model is passed as both target and argument. A non-bool result skips
                // validation.
                return (method.Invoke(validationContext.ObjectInstance, new[] { validationContext.ObjectInstance }) is bool isRequired && isRequired)
                    ? base.IsValid(value, validationContext) : ValidationResult.Success;
            }

            if (string.IsNullOrEmpty(Property))
            {
                return ValidationResult.Success;
            }

            // An unknown property name throws instead of failing validation.
            var property = validationContext.ObjectType.GetProperty(Property) ?? throw new ArgumentNullException(nameof(Property));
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

        // The base check that IsValid above defers to: a plain ValidateIf adds no rule of its own,
        // and a subclass overrides this with its rule.
        public override bool IsValid(object? value) => true;
    }
}
