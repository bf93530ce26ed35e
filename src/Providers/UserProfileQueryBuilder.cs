/*
 * Supplies the T-SQL for user accounts in Portal.ApplicationUsers and reset tokens in
 * Portal.PasswordResetTokens; callers bind the @-named parameters and run the text. Each method
 * builds its statement with a StringBuilder on its first call and stores it in the matching static
 * field. Later calls return the stored text once that field is non-blank, so every instance shares
 * it. Every statement that writes or compares a password passes @Password or @NewPassword through
 * HASHBYTES('SHA2_512', ...) on the server, so both sides of a comparison are hashed the same way.
 */
using System.Linq;
using System.Text;

namespace CysaRio.Helpers.PortalLogic.Providers
{
    internal class UserProfileQueryBuilder
    {
        /// <summary>
        /// These are per-statement caches shared by all instances. Once a field holds non-blank
        /// text it is returned as is, so an override or edit of the SQL only affects text not yet
        /// built in the running process.
        /// </summary>
        private static string InsertApplicationUserQuery = "";
        private static string UpdateApplicationUserQuery = "";
        private static string SelectApplicationUserQuery = "";
        private static string SelectApplicationUserByEmailQuery = "";
        private static string LoginApplicationUserQuery = "";
        private static string PageApplicationUsersQuery = "";
        private static string UpdateUserPasswordQuery = "";
        private static string RequestPasswordTokenQuery = "";
        private static string ProcessPasswordTokenQuery = "";
        private static string SelectPasswordResetTokenQuery = "";
        private static string GetUserCountQuery = "";
        private static string DeleteUserQuery = "";
        private static string CheckForDuplicateLoginQuery = "";
        private static string LoginApplicationUserWithLockoutQuery = "";
        private static string ClearLockoutQuery = "";

        public virtual string LoginApplicationWithLockout()
        {
            if (!string.IsNullOrWhiteSpace(LoginApplicationUserWithLockoutQuery))
                return LoginApplicationUserWithLockoutQuery;

            StringBuilder q = new StringBuilder();

            q.AppendLine("--First we attempt to login like normal, assuming the user is not locked out");
            q.AppendLine("IF EXISTS(SELECT 1 FROM [Portal].[ApplicationUsers] WHERE [Login] = @Login AND [Password] = HASHBYTES('SHA2_512', @Password) ");
            // A lockout counts as expired once LockoutStart is older than now minus @LockoutPeriod
            // minutes. For example, with @LockoutPeriod 15, a lockout started 16 minutes ago no
            // longer blocks login.
            q.AppendLine("           AND (ISNULL([IsLockedOut], 0) = 0 OR [LockoutStart] < DATEADD(MINUTE,-1 * @LockoutPeriod, GETUTCDATE())))");
            q.AppendLine("	BEGIN;");
            q.AppendLine();
            q.AppendLine("	UPDATE     [Portal].[ApplicationUsers]");
            q.AppendLine("	SET        [LastLogin] = GETUTCDATE()");
            q.AppendLine("			   , [FailedLoginAttempts] = 0");
            q.AppendLine("			   , [LastFailedAttempt] = NULL");
            q.AppendLine("			   , [IsLockedOut] = 0");
            q.AppendLine("			   , [LockoutStart] = NULL");
            q.AppendLine("	OUTPUT     Inserted.UserId");
            q.AppendLine("				, Inserted.ContactId");
            q.AppendLine("				, Inserted.RoleId");
            q.AppendLine("				, Inserted.Email");
            q.AppendLine("				, Inserted.IsEnabled");
            q.AppendLine("				, Inserted.IsDeleted");
            q.AppendLine("				, Inserted.DisplayName");
            q.AppendLine("				, Inserted.TwoFactorEnabled");
            q.AppendLine("				, Inserted.CellPhone");
            q.AppendLine("				, Inserted.LastLogin");
            q.AppendLine("				, Inserted.DateAdded");
            q.AppendLine("				, Inserted.LastModified");
            q.AppendLine("				, Inserted.Login");
            q.AppendLine("				, Inserted.ClientId");
            q.AppendLine("             , Inserted.ResetRequired");
            q.AppendLine("	WHERE      [Login] = @Login");
            q.AppendLine("	AND        [Password] = HASHBYTES('SHA2_512', @Password)");
            q.AppendLine("	AND        [IsDeleted] = 0");
            q.AppendLine("	AND        [IsEnabled] = 1");
            q.AppendLine();
            q.AppendLine("	END;");
            q.AppendLine();
            q.AppendLine("ELSE ");
            q.AppendLine();
            q.AppendLine("	BEGIN;");
            q.AppendLine();
            q.AppendLine("    --there is only an else if we have determined to enforce lockouts");
            // When @LockoutEnabled is anything other than 1, a failed attempt changes nothing.
            q.AppendLine("    IF @LockoutEnabled = 1");
            q.AppendLine("		BEGIN;");
            q.AppendLine();
            q.AppendLine("			--all these steps only really matter if the login exists");
            // An unknown login changes no rows and returns nothing, just like a wrong password.
            q.AppendLine("			IF EXISTS(SELECT 1 FROM [Portal].[ApplicationUsers] WHERE [Login] = @Login)");
            q.AppendLine("			BEGIN;");
            q.AppendLine();
            // The three updates must run in this order: clear a stale count, add this failure,
            // then lock if the count is over the threshold. The window is measured from the last
            // failure, not the first. With @PollingPeriod 10 and @MaxAttempts 3, failures at
            // minutes 0, 2, 4 and 6 give counts 1 to 4, and the user is locked on the fourth
            // because the test is > rather than >=. A failure 11 minutes after the previous one
            // resets the count to 0 before adding 1.
            q.AppendLine("			--first, if the last attempt was longer than the polling period, we should reset it");
            q.AppendLine("			UPDATE [Portal].[ApplicationUsers] ");
            q.AppendLine("			SET    [FailedLoginAttempts] = 0");
            q.AppendLine("				   , [LastFailedAttempt] = NULL ");
            q.AppendLine("			WHERE [Login] = @Login ");
            q.AppendLine("			AND   [LastFailedAttempt] < DATEADD(MINUTE, @PollingPeriod * -1, GETUTCDATE())");
            q.AppendLine();
            q.AppendLine("			--next we increment the attempts (I know this sounds circular, but trust the logic)");
            q.AppendLine("			--this is what starts the polling. But we do not need to update if hte user is already ");
            q.AppendLine("			--locked out, unless that lockout period has passed");
            // While a lockout is still active the count is frozen, so attempts during the lockout
            // neither raise FailedLoginAttempts nor move LastFailedAttempt forward.
            q.AppendLine("			UPDATE [Portal].[ApplicationUsers]");
            q.AppendLine("			SET    [FailedLoginAttempts] = ISNULL([FailedLoginAttempts], 0) + 1");
            q.AppendLine("				   , [LastFailedAttempt] = GETUTCDATE() ");
            q.AppendLine("			WHERE  [Login] = @Login");
            q.AppendLine("			AND    (ISNULL([IsLockedOut], 0) = 0 OR [LockoutStart] < DATEADD(MINUTE,-1 * @LockoutPeriod, GETUTCDATE()))");
            q.AppendLine();
            q.AppendLine("			--now, if we are over the threshold, we can lock the user out, if they are not already locked out");
            q.AppendLine("			--or their lockout period has passed");
            // The same lockout filter keeps an active lockout from being restamped. Re-locking
            // after an expired lockout sets a fresh LockoutStart and begins a new period.
            q.AppendLine("			UPDATE [Portal].[ApplicationUsers]");
            q.AppendLine("			SET    [IsLockedOut] = 1");
            q.AppendLine("				   , [LockoutStart] = GETUTCDATE()");
            q.AppendLine("			WHERE  [Login] = @Login");
            q.AppendLine("			AND    (ISNULL([IslockedOut],0) = 0 OR [LockoutStart] < DATEADD(MINUTE,-1 * @LockoutPeriod, GETUTCDATE()))");
            q.AppendLine("			AND    [FailedLoginAttempts] > @MaxAttempts;");
            q.AppendLine();
            q.AppendLine("			END;");
            q.AppendLine("		END;");
            q.AppendLine();
            q.AppendLine("	END;");

            LoginApplicationUserWithLockoutQuery = q.ToString();
            return q.ToString();
        }

        /// <summary>
        /// IsEnabled, IsDeleted, DateAdded and LastModified are not listed, so they take the column
        /// defaults. The batch ends by selecting SCOPE_IDENTITY(), the identity this INSERT
        /// generated in this scope, converted to INT and named UserId for the caller to read as the
        /// new id.
        /// </summary>
        public virtual string InsertApplicationUser()
        {
            if (!string.IsNullOrWhiteSpace(InsertApplicationUserQuery))
                return InsertApplicationUserQuery;

            StringBuilder q = new StringBuilder();
            q.AppendLine("INSERT INTO[Portal].[ApplicationUsers] (");
            q.AppendLine(" ClientId");
            q.AppendLine(", ContactId");
            q.AppendLine(", RoleId");
            q.AppendLine(", Email");
            q.AppendLine(", [Password]");
            q.AppendLine(", DisplayName");
            q.AppendLine(", TwoFactorEnabled");
            q.AppendLine(", CellPhone");
            q.AppendLine(", [Login]");
            q.AppendLine(", [FirstName]");
            q.AppendLine(", [LastName]");
            q.AppendLine(", [ResetRequired]");
            q.AppendLine(") VALUES(");
            q.AppendLine("@ClientId");
            q.AppendLine(", @ContactId");
            q.AppendLine(", @RoleId");
            q.AppendLine(", @Email");
            q.AppendLine(", HASHBYTES('SHA2_512', @Password)");
            q.AppendLine(", @DisplayName");
            q.AppendLine(", @TwoFactorEnabled");
            q.AppendLine(", @CellPhone");
            q.AppendLine(", @Login");
            q.AppendLine(", @FirstName");
            q.AppendLine(", @LastName");
            q.AppendLine(", @ResetRequired");
            q.AppendLine(");");
            q.AppendLine();
            q.AppendLine("SELECT CONVERT(INT, SCOPE_IDENTITY()) AS UserId;");

            InsertApplicationUserQuery = q.ToString();
            return InsertApplicationUserQuery;
        }

        public virtual string UpdateApplicationUser()
        {
            if (!string.IsNullOrWhiteSpace(UpdateApplicationUserQuery))
                return UpdateApplicationUserQuery;

            StringBuilder q = new StringBuilder();
            q.AppendLine("UPDATE      [Portal].[ApplicationUsers]");
            q.AppendLine("SET         ClientId = @ClientId");
            q.AppendLine("           , ContactId = @ContactId");
            q.AppendLine("           , RoleId = @RoleId");
            q.AppendLine("           , Email = @Email");
            q.AppendLine("           , IsEnabled = @IsEnabled");
            q.AppendLine("           , IsDeleted = @IsDeleted");
            q.AppendLine("           , DisplayName = @DisplayName");
            q.AppendLine("           , TwoFactorEnabled = @TwoFactorEnabled");
            q.AppendLine("           , CellPhone = @CellPhone");
            q.AppendLine("           , [Login] = @Login");
            q.AppendLine("           , [FirstName] = @FirstName");
            q.AppendLine("           , [LastName] = @LastName");
            q.AppendLine("           , [ResetRequired] = @ResetRequired");
            q.AppendLine("           , LastModified = GETUTCDATE()");
            q.AppendLine("WHERE      UserId = @UserId;");

            UpdateApplicationUserQuery = q.ToString();
            return UpdateApplicationUserQuery;
        }

        public virtual string SelectApplicationUser()
        {
            if (!string.IsNullOrWhiteSpace(SelectApplicationUserQuery))
                return SelectApplicationUserQuery;

            StringBuilder q = new StringBuilder();
            q.AppendLine("IF ISNULL(@UserId, 0) = 0");
            q.AppendLine("    SELECT      TOP 1 @UserId = UserId");
            q.AppendLine("    FROM        Portal.ApplicationUsers");
            q.AppendLine("    WHERE       Login = @Login");
            q.AppendLine("    AND         IsDeleted = 0;");
            q.AppendLine();
            q.AppendLine("SELECT       UserId");
            q.AppendLine("            , ClientId");
            q.AppendLine("            , ContactId");
            q.AppendLine("            , RoleId");
            q.AppendLine("            , Email");
            q.AppendLine("            , IsEnabled");
            q.AppendLine("            , IsDeleted");
            q.AppendLine("            , DisplayName");
            q.AppendLine("            , TwoFactorEnabled");
            q.AppendLine("            , CellPhone");
            q.AppendLine("            , LastLogin");
            q.AppendLine("            , DateAdded");
            q.AppendLine("            , LastModified");
            q.AppendLine("            , [Login]");
            q.AppendLine("            , [FirstName]");
            q.AppendLine("            , [LastName]");
            q.AppendLine("            , [ResetRequired]");
            q.AppendLine("FROM       [Portal].[ApplicationUsers]");
            q.AppendLine("WHERE      UserId = @UserId");
            q.AppendLine("AND        IsDeleted = 0");
            q.AppendLine("ORDER BY   ClientId");
            q.AppendLine("           , DisplayName");

            SelectApplicationUserQuery = q.ToString();
            return SelectApplicationUserQuery;
        }

        /// <summary>
        /// Unlike the other selects this one returns every column via *, including Password and the
        /// lockout columns. It yields one row per non-deleted user with that email.
        /// </summary>
        public virtual string SelectApplicationUserByEmail()
        {
            if (!string.IsNullOrWhiteSpace(SelectApplicationUserByEmailQuery))
                return SelectApplicationUserByEmailQuery;

            SelectApplicationUserByEmailQuery = "Select * from Portal.ApplicationUsers where Email = @Email AND IsDeleted = 0;";
            return SelectApplicationUserByEmailQuery;
        }

        public virtual string LoginApplicationUser()
        {
            if (!string.IsNullOrWhiteSpace(LoginApplicationUserQuery))
                return LoginApplicationUserQuery;

            StringBuilder q = new StringBuilder();

            q.AppendLine("UPDATE     Portal.ApplicationUsers");
            q.AppendLine("SET        LastLogin = GETUTCDATE()");
            q.AppendLine("OUTPUT     Inserted.UserId");
            q.AppendLine("            , Inserted.ContactId");
            q.AppendLine("            , Inserted.RoleId");
            q.AppendLine("            , Inserted.Email");
            q.AppendLine("            , Inserted.IsEnabled");
            q.AppendLine("            , Inserted.IsDeleted");
            q.AppendLine("            , Inserted.DisplayName");
            q.AppendLine("            , Inserted.TwoFactorEnabled");
            q.AppendLine("            , Inserted.CellPhone");
            q.AppendLine("            , Inserted.LastLogin");
            q.AppendLine("            , Inserted.DateAdded");
            q.AppendLine("            , Inserted.LastModified");
            q.AppendLine("            , Inserted.Login");
            q.AppendLine("            , Inserted.ClientId");
            q.AppendLine("            , Inserted.ResetRequired");
            q.AppendLine("WHERE      [Login] = @Login");
            q.AppendLine("AND        Password = HASHBYTES('SHA2_512', @Password)");
            q.AppendLine("AND        IsDeleted = 0");
            q.AppendLine("AND        IsEnabled = 1");
            q.AppendLine(";");

            LoginApplicationUserQuery = q.ToString();
            return LoginApplicationUserQuery;
        }

        public virtual string PageApplicationUsers()
        {
            if (!string.IsNullOrWhiteSpace(PageApplicationUsersQuery))
                return PageApplicationUsersQuery;

            StringBuilder q = new StringBuilder();
            q.AppendLine("IF @ClientId < 1");
            q.AppendLine(" SET @ClientId = NULL;");
            q.AppendLine();
            q.AppendLine("SELECT      @RowCount = COUNT(1)");
            q.AppendLine("FROM        Portal.ApplicationUsers");
            q.AppendLine("WHERE       IsDeleted = 0");
            q.AppendLine("AND         [ClientId] = ISNULL(@ClientId, [ClientId])");
            q.AppendLine(";");
            q.AppendLine();
            q.AppendLine("SELECT       UserId");
            q.AppendLine("   , ClientId");
            q.AppendLine("   , ContactId");
            q.AppendLine("   , RoleId");
            q.AppendLine("   , Email");
            q.AppendLine("   , IsEnabled");
            q.AppendLine("   , IsDeleted");
            q.AppendLine("   , DisplayName");
            q.AppendLine("   , TwoFactorEnabled");
            q.AppendLine("   , CellPhone");
            q.AppendLine("   , LastLogin");
            q.AppendLine("   , DateAdded");
            q.AppendLine("   , LastModified");
            q.AppendLine("   , [Login]");
            q.AppendLine("   , [FirstName]");
            q.AppendLine("   , [LastName]");
            q.AppendLine("   , [ResetRequired]");
            q.AppendLine("FROM        [Portal].[ApplicationUsers]");
            q.AppendLine("WHERE       IsDeleted = 0");
            q.AppendLine("AND         [ClientId] = ISNULL(@ClientId, [ClientId])");
            // Every branch yields a number, so the CASE has one type alongside the ELSE ClientId.
            // Rows that tie on ClientId come back in no fixed order.
            q.AppendLine("ORDER BY    CASE @SortBy");
            q.AppendLine("              WHEN 1 THEN ROW_NUMBER() OVER(ORDER BY [FirstName] ASC)");
            q.AppendLine("              WHEN 2 THEN ROW_NUMBER() OVER(ORDER BY [LastName] ASC)");
            q.AppendLine("              WHEN 3 THEN ROW_NUMBER() OVER(ORDER BY [Login] ASC)");
            q.AppendLine("              WHEN 4 THEN ROW_NUMBER() OVER(ORDER BY [DisplayName] ASC)");
            q.AppendLine("              WHEN -1 THEN ROW_NUMBER() OVER(ORDER BY [FirstName] DESC)");
            q.AppendLine("              WHEN -2 THEN ROW_NUMBER() OVER(ORDER BY [LastName] DESC)");
            q.AppendLine("              WHEN -3 THEN ROW_NUMBER() OVER(ORDER BY [Login] DESC)");
            q.AppendLine("              WHEN -4 THEN ROW_NUMBER() OVER(ORDER BY [DisplayName] DESC)");
            q.AppendLine("              ELSE ClientId");
            q.AppendLine("            END ASC");
            q.AppendLine("OFFSET      (@Page -1) * @PageSize ROWS");
            q.AppendLine("FETCH NEXT  @PageSize ROWS ONLY;");

            PageApplicationUsersQuery = q.ToString();
            return PageApplicationUsersQuery;
        }

        public virtual string UpdateUserPassword()
        {
            if (!string.IsNullOrWhiteSpace(UpdateUserPasswordQuery))
                return UpdateUserPasswordQuery;

            StringBuilder q = new StringBuilder();

            q.AppendLine(" IF @UserId IS NULL   ");
            q.AppendLine("  IF @Username IS NULL");
            q.AppendLine("   THROW 51000, 'User identification is mising', 1;");
            q.AppendLine("  ELSE  ");
            q.AppendLine("   SELECT @UserId = UserId   ");
            q.AppendLine("   FROM   Portal.ApplicationUsers WITH (NOLOCK)  ");
            q.AppendLine("   WHERE  [Login] = @Username  ");
            q.AppendLine("   AND    [IsDeleted] = 0;  ");
            q.AppendLine("  ");
            q.AppendLine(" IF @UserId IS NULL  ");
            q.AppendLine("  THROW 51000, 'Unable to locate user', 1;  ");
            q.AppendLine("  ");
            q.AppendLine(" UPDATE      [Portal].[ApplicationUsers]  ");
            q.AppendLine(" SET         [Password] = HASHBYTES('SHA2_512', @NewPassword)  ");
            q.AppendLine(" WHERE       [UserId]   = @UserId;  ");
            q.AppendLine();
            q.AppendLine(" UPDATE      [Portal].[ApplicationUsers] ");
            q.AppendLine(" SET         [ResetRequired] = @RequireReset");
            q.AppendLine(" WHERE       [UserId] = @UserId;");

            UpdateUserPasswordQuery = q.ToString();
            return UpdateUserPasswordQuery;
        }

        public virtual string RequestPasswordToken()
        {
            if (!string.IsNullOrWhiteSpace(RequestPasswordTokenQuery))
                return RequestPasswordTokenQuery;

            StringBuilder q = new StringBuilder();

            q.AppendLine("DECLARE @Xpiry INT = -20;");
            q.AppendLine(" ");
            q.AppendLine("IF EXISTS(SELECT 1 FROM [Portal].[ApplicationUsers] WHERE [Login] = @Username AND [IsDeleted] = 0 AND [IsEnabled] = 1)  ");
            q.AppendLine("	IF EXISTS(SELECT 1 FROM [Portal].[PasswordResetTokens] WHERE [Username] = @Username AND [Processed] = 0 AND [DateAdded] > DATEADD(MINUTE, @Xpiry, GETUTCDATE()))  ");
            q.AppendLine("		SELECT      [Token]  ");
            q.AppendLine("					, [Username]");
            q.AppendLine("					, [DateAdded]  ");
            q.AppendLine("					, [Processed]  ");
            q.AppendLine("					, [DateProcessed] ");
            q.AppendLine("					, [RequestingAddress]");
            q.AppendLine("					, [ProcessingAddress]  ");
            q.AppendLine("		FROM        [Portal].[PasswordResetTokens]  ");
            q.AppendLine("		WHERE       [Username]  = @Username  ");
            q.AppendLine("		AND         [Processed] = 0  ");
            q.AppendLine("		AND         [DateAdded] > DATEADD(MINUTE, @Xpiry, GETUTCDATE());  ");
            q.AppendLine("	ELSE  ");
            q.AppendLine("		INSERT INTO [Portal].[PasswordResetTokens] ([Username], [RequestingAddress])  ");
            q.AppendLine("		OUTPUT INSERTED.[Token], inserted.[Username], inserted.DateAdded, inserted.RequestingAddress  ");
            q.AppendLine("		VALUES (@Username, @RequestingAddress);  ");

            RequestPasswordTokenQuery = q.ToString();

            return RequestPasswordTokenQuery;
        }

        /// <summary>
        /// Updates the row whatever its Processed flag or age. Calling it twice restamps
        /// DateProcessed and ProcessingAddress.
        /// </summary>
        public virtual string ProcessPasswordToken()
        {
            if (!string.IsNullOrWhiteSpace(ProcessPasswordTokenQuery))
                return ProcessPasswordTokenQuery;

            StringBuilder q = new StringBuilder();

            q.AppendLine("UPDATE[Portal].[PasswordResetTokens]");
            q.AppendLine("SET Processed = 1");
            q.AppendLine(", DateProcessed = GETUTCDATE()");
            q.AppendLine(", ProcessingAddress = @ProcessingAddress");
            q.AppendLine("WHERE Token = @token;");

            ProcessPasswordTokenQuery = q.ToString();
            return ProcessPasswordTokenQuery;
        }

        /// <summary>
        /// Returns the token row regardless of Processed or age, so the caller decides validity
        /// from those columns. The 20-minute window used in RequestPasswordToken is not applied
        /// here.
        /// </summary>
        public virtual string SelectPasswordResestToken()
        {
            if (!string.IsNullOrWhiteSpace(SelectPasswordResetTokenQuery))
                return SelectPasswordResetTokenQuery;

            StringBuilder q = new StringBuilder();
            q.AppendLine("SELECT      [Token]  ");
            q.AppendLine("           , [Username]  ");
            q.AppendLine("           , [DateAdded]  ");
            q.AppendLine("           , [Processed]  ");
            q.AppendLine("           , [DateProcessed] ");
            q.AppendLine("           , [RequestingAddress]  ");
            q.AppendLine("           , [ProcessingAddress]  ");
            q.AppendLine("FROM       [Portal].[PasswordResetTokens]  ");
            q.AppendLine("WHERE      [Token] = @token;  ");

            SelectPasswordResetTokenQuery = q.ToString();
            return SelectPasswordResetTokenQuery;
        }

        public virtual string GetUserCount()
        {
            if (!string.IsNullOrWhiteSpace(GetUserCountQuery))
                return GetUserCountQuery;
            StringBuilder q = new StringBuilder();
            q.AppendLine("SELECT COUNT(1) as UserCount");
            q.AppendLine("FROM[Portal].[ApplicationUsers]");
            q.AppendLine("WHERE[ClientId] = @ClientId");
            q.AppendLine("AND[IsDeleted] = 0");
            q.AppendLine(";");

            GetUserCountQuery = q.ToString();
            return GetUserCountQuery;
        }

        /// <summary>
        /// This is a soft delete: the row stays, and IsDeleted hides it from the lookups here that
        /// filter on IsDeleted = 0. The ISNULL guard makes a repeat call affect zero rows, leaving
        /// the first LastModified in place.
        /// </summary>
        public virtual string DeleteUser()
        {
            if (!string.IsNullOrWhiteSpace(DeleteUserQuery))
                return DeleteUserQuery;
            StringBuilder q = new StringBuilder();

            q.AppendLine("UPDATE [Portal].[ApplicationUsers]");
            q.AppendLine("SET    [LastModified] = GETUTCDATE()");
            q.AppendLine("       , [IsDeleted] = 1");
            q.AppendLine("WHERE  [UserId]  = @UserId");
            q.AppendLine("AND    ISNULL([IsDeleted], 0) = 0;");

            DeleteUserQuery = q.ToString();
            return DeleteUserQuery;
        }

        public virtual string CheckForDuplicateLogin()
        {
            if (!string.IsNullOrWhiteSpace(CheckForDuplicateLoginQuery))
                return CheckForDuplicateLoginQuery;

            StringBuilder q = new StringBuilder();
            q.AppendLine("SELECT TOP 1 ISNULL([UserId], 0) as UserId ");
            q.AppendLine("FROM   [Portal].[ApplicationUsers]");
            q.AppendLine("WHERE  ISNULL([IsDeleted], 0) = 0 ");
            q.AppendLine("AND    [UserId] != ISNULL(@UserId, 0)");
            q.AppendLine("AND    [Login] = @Login;");

            CheckForDuplicateLoginQuery = q.ToString();
            return CheckForDuplicateLoginQuery;
        }

        public virtual string ClearLockout()
        {
            if (!string.IsNullOrWhiteSpace(ClearLockoutQuery))
                return ClearLockoutQuery;

            StringBuilder q = new StringBuilder();

            q.AppendLine("UPDATE [Portal].[ApplicationUsers] SET [IsLockedOut] = 0, [LockoutStart] = NULL ");
            q.AppendLine("WHERE  ([Login] = ISNULL(@Login, [Login]) AND [UserId] = ISNULL(@UserId, [UserId]))");

            ClearLockoutQuery = q.ToString();
            return ClearLockoutQuery;
        }
    }
}
