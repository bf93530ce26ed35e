/*
 * Wraps the user-account queries of a portal in a SQL Server data provider: each public method
 * asks the query builder for a command text, opens a command through NewQuery, binds its arguments
 * as typed parameters and runs it through the inherited scalar, non-query or table-filling
 * helpers. The one piece of shared state is the inherited Connection, which NewQuery and NewSproc
 * create on first use from ConnectionString. Methods therefore need no setup call beyond the
 * constructor. The UpdateUserPassword overloads funnel into a single method that takes either an
 * id or a user name.
 */
using System;
using System.Data;
using CysaRio.Helpers.Data;
using Microsoft.Data.SqlClient;

namespace CysaRio.Helpers.PortalLogic.Providers
{
	public class UserProfileProvider : SqlDataHelper, IUserProfileProvider
	{
		/// <summary>
		/// Builds the command text for every query here; it is created with the provider and kept
		/// for its lifetime.
		/// </summary>
		internal readonly UserProfileQueryBuilder queryBuilder = new();
		public UserProfileProvider(string connectionString)
		{
			ConnectionString = connectionString;
		}

		/// <summary>
		/// Replaces the stored connection string before building the connection, so any connection
		/// created later, including a lazily created Connection, uses the new string.
		/// </summary>
		public override SqlConnection NewConnection(string connectionString)
		{
			ConnectionString = connectionString;
			return NewConnection();
		}

		/// <summary>
		/// Returns a fresh, unopened connection and does not assign it to Connection; callers own
		/// and dispose it.
		/// </summary>
		public override SqlConnection NewConnection()
		{
			return new SqlConnection(ConnectionString);
		}

		/// <summary>
		/// Fills in Connection only when it is still null, so one connection is shared by every
		/// command after the first, and the base class always receives a command source that has a
		/// connection.
		/// </summary>
		public override SqlCommand NewSproc(string text)
		{
			if (Connection == null)
			{
				Connection = NewConnection();
			}
			return base.NewSproc(text);
		}

		/// <summary>
		/// Same lazy setup as NewSproc; every query method below goes through this path.
		/// </summary>
		public override SqlCommand NewQuery(string text)
		{
			if (Connection == null)
			{
				Connection = NewConnection();
			}
			return base.NewQuery(text);
		}

		/// <summary>
		/// Returns the single scalar value of the insert, read as an int.
		/// </summary>
		public virtual int SaveNewApplicationUser(int clientId, int contactId, int roleId, string email, string password, string displayName, bool twoFactorEnabled, string cellPhone, string login, string firstName, string lastName, bool resetRequired)
		{
			using var cmd = NewQuery(queryBuilder.InsertApplicationUser());
			AddParameter(cmd, "@ClientId", SqlDbType.Int, clientId);
			AddParameter(cmd, "@ContactId", SqlDbType.Int, contactId);
			AddParameter(cmd, "@RoleId", SqlDbType.Int, roleId);
			AddParameter(cmd, "@Email", SqlDbType.VarChar, email);
			AddParameter(cmd, "@Password", SqlDbType.VarChar, password);
			AddParameter(cmd, "@DisplayName", SqlDbType.VarChar, displayName);
			AddParameter(cmd, "@TwoFactorEnabled", SqlDbType.Bit, twoFactorEnabled);
			AddParameter(cmd, "@CellPhone", SqlDbType.VarChar, cellPhone);
			AddParameter(cmd, "@Login", SqlDbType.VarChar, login);
			AddParameter(cmd, "@FirstName", SqlDbType.VarChar, firstName);
			AddParameter(cmd, "@LastName", SqlDbType.VarChar, lastName);
			AddParameter(cmd, "@ResetRequired", SqlDbType.Bit, resetRequired);
			return ExecuteScalar<int>(cmd);
		}

		public virtual void UpdateApplicationUser(int userId, int clientId, int contactId, int roleId, string email, bool isEnabled, bool isDeleted, string displayName, bool twoFactorEnabled, string cellPhone, string login, string firstName, string lastName, bool resetRequired)
		{
			using var cmd = NewQuery(queryBuilder.UpdateApplicationUser());
			AddParameter(cmd, "@UserId", SqlDbType.Int, userId);
			AddParameter(cmd, "@ClientId", SqlDbType.Int, clientId);
			AddParameter(cmd, "@ContactId", SqlDbType.Int, contactId);
			AddParameter(cmd, "@RoleId", SqlDbType.Int, roleId);
			AddParameter(cmd, "@Email", SqlDbType.VarChar, email);
			AddParameter(cmd, "@IsEnabled", SqlDbType.Bit, isEnabled);
			AddParameter(cmd, "@IsDeleted", SqlDbType.Bit, isDeleted);
			AddParameter(cmd, "@DisplayName", SqlDbType.VarChar, displayName);
			AddParameter(cmd, "@TwoFactorEnabled", SqlDbType.Bit, twoFactorEnabled);
			AddParameter(cmd, "@Cellphone", SqlDbType.VarChar, cellPhone);
			AddParameter(cmd, "@Login", SqlDbType.VarChar, login);
			AddParameter(cmd, "@FirstName", SqlDbType.VarChar, firstName);
			AddParameter(cmd, "@LastName", SqlDbType.VarChar, lastName);
			AddParameter(cmd, "@ResetRequired", SqlDbType.Bit, resetRequired);
			ExecuteNonQuery(cmd);
		}

		public virtual DataTable SelectApplicationUser(int userId, string login = "")
		{
			using var cmd = NewQuery(queryBuilder.SelectApplicationUser());
			if (userId > 0)
			{
				AddParameter(cmd, "@UserId", SqlDbType.Int, userId);
			}
			else
			{
				AddParameter(cmd, "@UserId", SqlDbType.Int, null);
			}
			if (!string.IsNullOrEmpty(login))
			{
				AddParameter(cmd, "@Login", SqlDbType.VarChar, login);
			}
			else
			{
				AddParameter(cmd, "@Login", SqlDbType.VarChar, null);
			}
			return FillTable(cmd);
		}

		public virtual DataTable SelectApplicationUserByEmail(string Email)
		{
			using var cmd = NewQuery(queryBuilder.SelectApplicationUserByEmail());
			AddParameter(cmd, "@Email", SqlDbType.VarChar, Email);
			return FillTable(cmd);
		}

		public virtual DataTable SelectApplicationUserByCredentials(string login, string password)
		{
			using var cmd = NewQuery(queryBuilder.LoginApplicationUser());
			AddParameter(cmd, "@Login", SqlDbType.VarChar, login);
			AddParameter(cmd, "@Password", SqlDbType.VarChar, password);
			return FillTable(cmd);
		}

		/// <summary>
		/// The lockout switch is always bound as true here; the three integers are bound under the
		/// names MaxAttempts, PollingPeriod and LockoutPeriod, in an order that differs from the
		/// argument order.
		/// </summary>
		public virtual DataTable SelectApplicationUserByCredentialsWithLockout(string login, string password, int lockoutPeriod, int maxFailedAttempts, int pollingPeriod)
		{
			using var cmd = NewQuery(queryBuilder.LoginApplicationWithLockout());
			AddParameter(cmd, "@Login", SqlDbType.VarChar, login);
			AddParameter(cmd, "@Password", SqlDbType.VarChar, password);
			AddParameter(cmd, "@LockoutEnabled", SqlDbType.Bit, true);
			AddParameter(cmd, "@MaxAttempts", SqlDbType.Int, maxFailedAttempts);
			AddParameter(cmd, "@PollingPeriod", SqlDbType.Int, pollingPeriod);
			AddParameter(cmd, "@LockoutPeriod", SqlDbType.Int, lockoutPeriod);
			return FillTable(cmd);
		}

		public virtual DataTable PageApplicationUsers(int page, int pageSize, int clientId, bool isAdmin, int sortBy, out int rowCount)
		{
			using var cmd = NewQuery(queryBuilder.PageApplicationUsers());
			AddParameter(cmd, "@Page", SqlDbType.Int, page);
			AddParameter(cmd, "@PageSize", SqlDbType.Int, pageSize);
			// Declared as an output parameter with no input value, so the query is expected to set
			// the total row count.
			AddParameter(cmd, "@RowCount", SqlDbType.Int, null, ParameterDirection.Output);
			AddParameter(cmd, "@ClientId", SqlDbType.Int, clientId);
			AddParameter(cmd, "@SortBy", SqlDbType.Int, sortBy);
			AddParameter(cmd, "@IsAdmin", SqlDbType.Bit, isAdmin);
			var result = FillTable(cmd);
			// Read only after FillTable has run, because output parameter values are filled in
			// when the command executes. If the query leaves @RowCount unset, its DBNull value
			// makes Convert.ToInt32 throw.
			rowCount = Convert.ToInt32(cmd.Parameters["@RowCount"].Value);
			return result;
		}

		/// <summary>
		/// Takes a nullable userId together with a username; the two overloads at the end of the
		/// class call this one with exactly one of them set and the other null.
		/// </summary>
		public virtual void UpdateUserPassword(string newPassword, int? userId, string username, bool requireReset)
		{
			using var cmd = NewQuery(queryBuilder.UpdateUserPassword());
			AddParameter(cmd, "@UserId", SqlDbType.Int, userId);
			AddParameter(cmd, "@Username", SqlDbType.VarChar, username);
			AddParameter(cmd, "@NewPassword", SqlDbType.VarChar, newPassword);
			AddParameter(cmd, "@RequireReset", SqlDbType.Bit, requireReset);
			ExecuteNonQuery(cmd);
		}

		public virtual DataTable RequestPasswordToken(string userName, string remoteAddress)
		{
			using var cmd = NewQuery(queryBuilder.RequestPasswordToken());
			AddParameter(cmd, "@Username", SqlDbType.VarChar, userName);
			AddParameter(cmd, "@RequestingAddress", SqlDbType.VarChar, remoteAddress);
			return FillTable(cmd);
		}

		/// <summary>
		/// Binds the token as a uniqueidentifier and records the processing address alongside it;
		/// nothing is returned.
		/// </summary>
		public virtual void ProcessPasswordToken(Guid token, string remoteAddres)
		{
			using var cmd = NewQuery(queryBuilder.ProcessPasswordToken());
			AddParameter(cmd, "@token", SqlDbType.UniqueIdentifier, token);
			AddParameter(cmd, "@ProcessingAddress", SqlDbType.VarChar, remoteAddres);
			ExecuteNonQuery(cmd);
		}

		public virtual DataTable SelectPasswordToken(Guid token)
		{
			using var cmd = NewQuery(queryBuilder.SelectPasswordResestToken());
			AddParameter(cmd, "@token", SqlDbType.UniqueIdentifier, token);
			return FillTable(cmd);
		}

		public virtual int GetUserCount(int clientId)
		{
			using var cmd = NewQuery(queryBuilder.GetUserCount());
			AddParameter(cmd, "@ClientId", SqlDbType.Int, clientId);
			return ExecuteScalar<int>(cmd);
		}

		public virtual void DeleteUser(int userId)
		{
			using var cmd = NewQuery(queryBuilder.DeleteUser());
			AddParameter(cmd, "@UserId", SqlDbType.Int, userId);
			ExecuteNonQuery(cmd);
		}

		/// <summary>
		/// The nullable userId is passed to the query unchanged, so a null id is bound as a
		/// parameter rather than being omitted.
		/// </summary>
		public int CheckForDuplicateLogin(string login, int? userId)
		{
			using var cmd = NewQuery(queryBuilder.CheckForDuplicateLogin());
			AddParameter(cmd, "@Login", SqlDbType.VarChar, login);
			AddParameter(cmd, "@UserId", SqlDbType.Int, userId);
			return ExecuteScalar<int>(cmd);
		}

		/// <summary>
		/// Both arguments default to null and are always bound, so a caller may identify the
		/// account by login, by id, or by both.
		/// </summary>
		public void ClearLockout(string? login = null, int? userId = null)
		{
			using var cmd = NewQuery(queryBuilder.ClearLockout());
			AddParameter(cmd, "@Login", SqlDbType.VarChar, login);
			AddParameter(cmd, "@UserId", SqlDbType.Int, userId);
			ExecuteNonQuery(cmd);
		}

		/// <summary>
		/// Resolves to the nullable-id overload with a null username.
		/// </summary>
		public void UpdateUserPassword(string newPassword, int userId, bool requireReset)
		{
			UpdateUserPassword(newPassword, userId, null, requireReset);
		}

		/// <summary>
		/// Resolves to the nullable-id overload with a null id, so the user is identified by name
		/// only.
		/// </summary>
		public void UpdateUserPassword(string newPassword, string userName, bool requireReset)
		{
			UpdateUserPassword(newPassword, null, userName, requireReset);
		}
	}
}
