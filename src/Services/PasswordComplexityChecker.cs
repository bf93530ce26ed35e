/*
 * Decides whether a password meets the configured PasswordComplexity rules. An empty password
 * always fails. Null or disabled settings accept any other password. Otherwise the rules run in
 * order: minimum length, a count of character classes, then each specific class requirement. The
 * first rule that fails returns false.
 */
using CysaRio.Helpers.Extensions;

namespace CysaRio.Helpers.PortalLogic.Services
{
    using Options;

    internal class PasswordComplexityChecker(PasswordComplexity complexity)
    {
        private PasswordComplexity Complexity { get; set; } = complexity;

        public bool CheckPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return false;
            }

            if (Complexity == null)
            {
                return true;
            }

            if (!Complexity.Enabled)
            {
                return true;
            }

            // A MinimumCharacters value of zero or less turns the length rule off.
            if (Complexity.MinimumCharacters > 0)
            {
                if (password.Length < Complexity.MinimumCharacters)
                {
                    return false;
                }
            }

            // Each of the four tests adds at most one, so count ranges from 0 to 4, and a
            // RequiredCharacterTypes above 4 can never be met.
            if (Complexity.RequiredCharacterTypes > 0)
            {
                int count = 0;

                if (password.Test("[A-Z]"))
                {
                    count++;
                }

                if (password.Test("[a-z]"))
                {
                    count++;
                }

                if (password.Test("[0-9]"))
                {
                    count++;
                }

                if (password.Test("[^A-Z0-9]", true))
                {
                    count++;
                }

                if (count < Complexity.RequiredCharacterTypes)
                {
                    return false;
                }

            }

            // These checks apply on top of the count rule, so a password that reaches
            // RequiredCharacterTypes can still fail when one named class is missing.
            if (Complexity.RequireLowercase && !password.Test("[a-z]"))
            {
                return false;
            }

            if (Complexity.RequireUppercase && !password.Test("[A-Z]"))
            {
                return false;
            }

            if (Complexity.RequireNumbers && !password.Test("[0-9]"))
            {
                return false;
            }

            if (Complexity.RequireSpecialCharacters && !password.Test("[^A-Z0-9]", true))
            {
                return false;
            }

            return true;
        }
    }
}
