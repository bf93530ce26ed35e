namespace CysaRio.Helpers.PortalLogic.Enums;

/// <summary>
/// The paging query reads the integer value: positive sorts ascending, negative descending, and any
/// other value orders by ClientId.
/// </summary>
public enum SortByType
{
    None = 0,
    FirstName = 1,
    LastName = 2,
    Login = 3,
    DisplayName = 4,
    FirstNameDescending = -1,
    LastNameDescending = -2,
    LoginDescending = -3,
    DisplayNameDescending = -4,
}
