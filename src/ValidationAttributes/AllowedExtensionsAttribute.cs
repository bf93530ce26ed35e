/*
 * Validates that uploaded files carry one of a configured set of extensions. It accepts a single
 * IFormFile, a List<IFormFile> or an IFormFile array, and stops at the first failing file. A null
 * value passes, and any other type fails with a message naming the field.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CysaRio.Helpers.PortalLogic.ValidationAttributes
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
	public class AllowedExtensionsAttribute : ValidationAttribute
	{
		private readonly string[] _extensions;
		public AllowedExtensionsAttribute(string[] extensions)
		{
			_extensions = extensions;
		}

		protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
		{
			if (value == null)
			{
				return ValidationResult.Success;
			}

			// Handle single file upload
			if (value is IFormFile singleFile)
			{
				return ValidateFile(singleFile);
			}

			// Handle multiple file upload (List<IFormFile> or IFormFile[])
			if (value is List<IFormFile> multipleFiles)
			{
				foreach (var file in multipleFiles)
				{
					var result = ValidateFile(file);
					// ValidationResult.Success is null, so any non-null result is a failure and is
					// returned at once.
					if (result != ValidationResult.Success)
						return result;
				}
				return ValidationResult.Success;
			}

			if (value is IFormFile[] formFilesArray)
			{
				foreach (var file in formFilesArray)
				{
					var result = ValidateFile(file);
					if (result != ValidationResult.Success)
						return result;
				}
				return ValidationResult.Success;
			}

			// If it's not any of the valid types, return an error
			return new ValidationResult("The " + validationContext.DisplayName + " field is not a valid file upload");
		}

		private ValidationResult? ValidateFile(IFormFile? file)
		{
			// Null or zero-length files skip the extension check and count as valid.
			if (file != null && file.Length > 0)
			{
				// GetExtension keeps the leading dot and the lookup is case-sensitive, so list
				// entries must be lowercase with a dot. For example, "Report.PDF" gives ".pdf",
				// which matches ".pdf" but not "PDF" or ".PDF". A name with no extension fails.
				var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
				if (string.IsNullOrEmpty(extension) || !_extensions.Contains(extension.ToLowerInvariant()))
				{
					return new ValidationResult(GetErrorMessage());
				}
			}
			return ValidationResult.Success;
		}

		private string GetErrorMessage()
		{
			// Lists the extensions exactly as configured, for example ".jpg, .png".
			return $"Allowed file extensions are: {string.Join(", ", _extensions)}";
		}
	}
}
