/*
 * Unit tests that drive the portal helpers with plain in-memory objects and need no database. A
 * small Signup model carries every data-annotation attribute, and each case runs through Validator
 * with all properties checked. The claims extensions are read from hand-built principals. A
 * two-rule validator and a one-rule transformer on Person exercise the rule framework. Hydrate is
 * run twice over one DataTable to show that NULL columns keep the earlier values.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Security.Claims;
using CysaRio.Helpers.PortalLogic.Entities;
using CysaRio.Helpers.PortalLogic.Enums;
using CysaRio.Helpers.PortalLogic.Extensions;
using CysaRio.Helpers.PortalLogic.Rules;
using CysaRio.Helpers.PortalLogic.ValidationAttributes;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace CysaRio.Helpers.PortalLogic.Tests;

public class HelperTests
{
    /// <summary>ValidateIf defers to the rule of the attribute built on it, as a caller writes one.</summary>
    private sealed class UpperCaseIfAttribute : ValidateIfAttribute
    {
        /// <summary>
        /// Returns true for null and for non-strings, so only a string with a lowercase letter
        /// fails. Test 50 shows the check only runs when Business is true: Code "lower" passes
        /// there because Business is false.
        /// </summary>
        public override bool IsValid(object? value) => value is not string text || text == text.ToUpperInvariant();
    }

    /// <summary>
    /// Test model in which each property trips exactly one attribute, so the error count in the
    /// tests maps one to one onto broken rules.
    /// </summary>
    private sealed class Signup
    {
        [AllowedExtensions(new[] { ".pdf", ".png" })] public IFormFile? Upload { get; set; }
        [NonZero] public int? Seats { get; set; }
        public bool Business { get; set; }
        [RequiredIf(Property = nameof(Business), PropertyValue = true)] public string? Company { get; set; }
        /// <summary>
        /// The condition method is looked up by name. It takes the whole model and returns whether
        /// TaxId is required.
        /// </summary>
        [RequiredIf(ConditionMethod = nameof(NeedsTaxId))] public string? TaxId { get; set; }
        [UpperCaseIf(Property = nameof(Business), PropertyValue = true)] public string? Code { get; set; }
        [ValidateIf(Property = nameof(Business), PropertyValue = true)] public string? Note { get; set; }
        [ValidPhoneNumber] public string? Phone { get; set; }

        /// <summary>
        /// Seats is int?, so a null Seats makes the lifted comparison false and TaxId is not
        /// required. Seats = 11 gives true, which test 65 relies on.
        /// </summary>
        private static bool NeedsTaxId(Signup signup) => signup.Seats > 10;
    }

    /// <summary>
    /// A three-byte FormFile. Only the file name matters to AllowedExtensions, and "Report.PDF"
    /// passing shows the extension compare ignores case.
    /// </summary>
    private static IFormFile File(string name) => new FormFile(new MemoryStream([1, 2, 3]), 0, 3, "Upload", name);

    private static List<string?> Validate(Signup model)
    {
        var results = new List<ValidationResult>();
        // validateAllProperties must be true. Otherwise Validator only evaluates RequiredAttribute
        // and every custom attribute here would be skipped.
        Validator.TryValidateObject(model, new ValidationContext(model), results, validateAllProperties: true);
        // Only the messages are kept, so tests compare exact texts and not member names.
        return results.Select(r => r.ErrorMessage).ToList();
    }

    [Fact]
    public void ValidationAttributes_AcceptAValidModel()
    {
        Assert.Empty(Validate(new Signup { Upload = File("Report.PDF"), Seats = 3, Business = true, Company = "Acme", Code = "AB", Phone = "(212) 345-6789" }));
        // Business is false here, so Company, Code and Note are not checked, and null Upload and
        // Phone are accepted.
        Assert.Empty(Validate(new Signup { Seats = 2, Code = "lower" }));
    }

    [Fact]
    public void ValidationAttributes_ReportEachBrokenRule()
    {
        // One broken rule per property: a .exe upload, zero Seats, Business without Company,
        // lowercase Code, and the 800 area code.
        var errors = Validate(new Signup { Upload = File("run.exe"), Seats = 0, Business = true, Code = "ab", Phone = "(800) 345-6789" });
        Assert.Equal(5, errors.Count);
        Assert.Contains("Allowed file extensions are: .pdf, .png", errors);
        Assert.Contains("The Seats cannot be empty.", errors);
        Assert.Contains("The Company field is required.", errors);
        Assert.Contains("The field Code is invalid.", errors);
        Assert.Contains("Area code cannot be 800, 900, or 888.", errors);

        // A default Signup breaks only one rule. NonZero reports a null Seats as "required", while
        // zero gets the "cannot be empty" text of test 59.
        Assert.Equal(["The Seats field is required."], Validate(new Signup()));
        Assert.Equal(["The TaxId field is required."], Validate(new Signup { Seats = 11 }));
        // "555-1234" has seven digits, so the length check fires before any area-code or prefix
        // check.
        Assert.Equal(["Phone number must have 10 digits."], Validate(new Signup { Seats = 1, Phone = "555-1234" }));
        Assert.Equal(["Prefix cannot be 555."], Validate(new Signup { Seats = 1, Phone = "(212) 555-1234" }));
    }

    [Fact]
    public void ClaimsPrincipleHelper_ReadsClaimsWithFallbacks()
    {
        var user = new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, "42"), new Claim("ClientId", "7"), new Claim(ClaimTypes.Role, "1")], "test"));
        // The role claim holds the text "1". It counts as Administrator but not as User, so
        // IsInRole compares against the claim's stored value.
        Assert.Equal((42, 7, true, false), (user.UserId(), user.ClientId(), user.IsInRole(ApplicationRole.Administrator), user.IsInRole(ApplicationRole.User)));

        // NameIdentifier "x" does not parse, so UserId falls back to 0. With no ClientId claim,
        // ClientId falls back to -1.
        var anonymous = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, "x")]));
        Assert.Equal((0, -1, false), (anonymous.UserId(), anonymous.ClientId(), anonymous.IsInRole(ApplicationRole.Administrator)));
        // A null principal gets the same fallbacks instead of throwing.
        Assert.Equal((0, -1, false), (((ClaimsPrincipal)null!).UserId(), ((ClaimsPrincipal)null!).ClientId(), ((ClaimsPrincipal)null!).IsInRole(ApplicationRole.User)));
    }

    private sealed class Person
    {
        public string Name { get; set; } = "";
        public int Age { get; set; }
    }

    private sealed class NameRule(IValidator<Person> parent) : AbstractValidationRule<Person>(parent)
    {
        public override string Key => "Name";
        /// <summary>
        /// Fail records the message and Key on the parent and evaluates to false, so the
        /// short-circuit reads "valid, or record why not".
        /// </summary>
        public override bool ExecuteValidation(Person subject, object[] additionalParameters) => subject.Name.Length > 0 || Fail("Name is required");
    }

    private sealed class AgeRule(IValidator<Person> parent) : AbstractValidationRule<Person>(parent)
    {
        public override string Key => "Age";
        /// <summary>
        /// additionalParameters[0] is the minimum age, passed as the trailing argument of Validate.
        /// Validate(person, 18) with Age 3 fails.
        /// </summary>
        public override bool ExecuteValidation(Person subject, object[] additionalParameters) => subject.Age >= (int)additionalParameters[0] || Fail("Too young");
    }

    private sealed class PersonValidator : AbstractValidator<Person>
    {
        /// <summary>
        /// Rules run in list order, which fixes the message order in test 124 and decides which
        /// rule StopOnFirstError leaves unrun.
        /// </summary>
        public PersonValidator() => rules.AddRange([new NameRule(this), new AgeRule(this)]);
    }

    private sealed class UpperName(ITransformer<Person> parent) : AbstractTransformationRule<Person>(parent)
    {
        public override Person Transform(Person source, params object[] additionalParameters)
        {
            // Mutates its argument in place. Test 136 shows the transformer hands its rules a
            // copy, so the caller's object keeps "ann".
            source.Name = source.Name.ToUpperInvariant();
            return source;
        }
    }

    private sealed class PersonTransformer : AbstractTransformer<Person>
    {
        public PersonTransformer() => Rules.Add(new UpperName(this));
    }

    [Fact]
    public void Rules_ValidatorCollectsMessagesOrStopsAtFirstAndTransformerWorksOnACopy()
    {
        var validator = new PersonValidator();
        // Both rules run and both fail: Name is empty and 3 is below 18.
        Assert.False(validator.Validate(new Person { Age = 3 }, 18));
        Assert.Equal(["Name is required", "Too young"], validator.GetMessages());
        Assert.Equal(["Name", "Age"], validator.GetKeys());

        validator.StopOnFirstError = true;
        Assert.False(validator.Validate(new Person { Age = 3 }, 18));
        // With StopOnFirstError, AgeRule never runs once NameRule fails. The messages from the
        // previous call are gone, so each Validate starts with an empty list.
        Assert.Equal(["Name is required"], validator.GetMessages());
        Assert.True(validator.Validate(new Person { Name = "Ann", Age = 30 }, 18));
        Assert.Empty(validator.GetMessages());

        var original = new Person { Name = "ann", Age = 30 };
        var transformed = new PersonTransformer().Transform(original);
        Assert.Equal(("ANN", 30), (transformed.Name, transformed.Age));
        Assert.Equal("ann", original.Name);
    }

    /// <summary>
    /// Adds no members, so everything asserted below comes from the base AbstractDbObject.
    /// </summary>
    private sealed class Record : AbstractDbObject;

    [Fact]
    public void Hydrate_SetsPresentColumnsAndKeepsTheRest()
    {
        var table = new DataTable();
        table.Columns.Add("ClientId", typeof(int));
        table.Columns.Add("Uuid", typeof(string));
        table.Columns.Add("IsDeleted", typeof(bool));
        table.Columns.Add("DateAdded", typeof(DateTimeOffset));
        var added = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        table.Rows.Add(5, "u-1", true, added);
        // The second row is NULL in every column except ClientId.
        table.Rows.Add(6, DBNull.Value, DBNull.Value, DBNull.Value);

        var record = new Record { LastModified = added };
        record.Hydrate(table.Rows[0]);
        // LastModified has no column in the table, so Hydrate leaves the value set in the
        // initializer.
        Assert.Equal((5, "u-1", true, added, added), (record.ClientId, record.Uuid, record.IsDeleted, record.DateAdded, record.LastModified));
        record.Hydrate(table.Rows[1]);
        // Only ClientId changes to 6. The DBNull columns keep the values from the first row
        // instead of being reset.
        Assert.Equal((6, "u-1", true, added), (record.ClientId, record.Uuid, record.IsDeleted, record.DateAdded));
    }
}
