using System.Linq;
using System.Security.Cryptography;

namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Helpers
{
    /// <summary>
    /// Passwords for the service account and the certificate's private key: random, and meeting
    /// the Windows complexity rules (upper and lower case letters, digits and symbols).
    /// </summary>
    public static class PasswordGenerator
    {
        private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        private const string Lower = "abcdefghijkmnopqrstuvwxyz";
        private const string Digits = "23456789";
        private const string Symbols = "!#$%&*+-=?@_";
        private static readonly string[] Classes = { Upper, Lower, Digits, Symbols };

        /// <summary>
        /// A password of the given length with at least one character of each class.
        /// </summary>
        public static string Generate(int length)
        {
            string all = string.Concat(Classes);
            char[] password = new char[length];
            for (int i = 0; i < length; i++)
            {
                // The first characters take one of each class in turn, the rest any class.
                string set = i < Classes.Length ? Classes[i] : all;
                password[i] = set[RandomNumberGenerator.GetInt32(set.Length)];
            }

            // Shuffle so the classes do not always stand in the same places.
            for (int i = length - 1; i > 0; i--)
            {
                int j = RandomNumberGenerator.GetInt32(i + 1);
                (password[i], password[j]) = (password[j], password[i]);
            }

            return new string(password);
        }

        /// <summary>
        /// True when the password has at least minimumLength characters and holds an upper case
        /// letter, a lower case letter, a digit and a symbol.
        /// </summary>
        public static bool ValidatePassword(string password, int minimumLength)
        {
            return password != null && password.Length >= minimumLength
                   && password.Any(char.IsUpper) && password.Any(char.IsLower)
                   && password.Any(char.IsDigit) && password.Any(c => !char.IsLetterOrDigit(c));
        }
    }
}
