/*
 * Keeps validation errors per property name and exposes them through INotifyDataErrorInfo. Every
 * Validate method except ValidatePassword goes through Check. On success Check drops all of the
 * property's errors; on failure it adds one message. Any change to a property's errors raises
 * ErrorsChanged for that property and PropertyChanged for HasErrors. ValidatePassword leaves the
 * dictionary alone and hands its message back through an out parameter.
 */
using GalaSoft.MvvmLight;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    /// <summary>
    /// Base of the client's models and view models: property change notification (MVVM Light) and
    /// per-property validation errors (INotifyDataErrorInfo). Each Validate method records or clears
    /// the error of its property and returns whether the value is valid.
    /// </summary>
    public class ModelBase : ViewModelBase, INotifyDataErrorInfo
    {
        /// <summary>
        /// A property with no errors has no key here: RemoveError deletes the whole entry, and
        /// AddError only creates one while adding a message. So every list is non-empty, and Count
        /// &gt; 0 means at least one error exists.
        /// </summary>
        private readonly Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public bool HasErrors => errors.Count > 0;

        public bool IsValid => !HasErrors;

        /// <summary>All error messages, one per line.</summary>
        public string Errors => string.Join(Environment.NewLine, errors.Values.SelectMany(e => e));

        public IEnumerable GetErrors(string propertyName)
        {
            // A null or unknown property name yields null; errors for the whole object are never
            // reported.
            return propertyName != null && errors.TryGetValue(propertyName, out var list) ? list : null;
        }

        public void AddError(string propertyName, string error)
        {
            // The list is created on the first error. A repeated message is not stored twice, but
            // the change events are raised again anyway.
            if (!errors.TryGetValue(propertyName, out var list)) errors[propertyName] = list = new List<string>();
            if (!list.Contains(error)) list.Add(error);
            OnErrorsChanged(propertyName);
        }

        public bool RemoveError(string propertyName)
        {
            // Removes every message of the property at once. Events are raised only if something
            // was actually removed.
            bool removed = errors.Remove(propertyName);
            if (removed) OnErrorsChanged(propertyName);
            return removed;
        }

        public void ClearErrors()
        {
            // The keys are copied first because RemoveError changes the dictionary; removing while
            // enumerating it directly would throw InvalidOperationException.
            foreach (var propertyName in errors.Keys.ToList()) RemoveError(propertyName);
        }

        protected void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            RaisePropertyChanged(nameof(HasErrors));
        }

        private bool Check(string propertyName, bool ok, string error)
        {
            // Success clears every message of the property, not only this one. Two validators that
            // use the same property name therefore replace each other's result.
            if (ok) RemoveError(propertyName); else AddError(propertyName, error);
            return ok;
        }

        /// <summary>A value is required (names and phone numbers may hold spaces).</summary>
        public bool ValidateString(string propertyName, string value, bool isWhitespaceAllowed = false)
        {
            // Null, empty and whitespace-only values fail: "  " fails, while " a " passes.
            return Check(propertyName, !string.IsNullOrWhiteSpace(value), "A value is required");
        }

        public bool ValidateInt(string propertyName, string value, bool allowNull = false)
        {
            // allowNull excuses only null or empty text; "  " still fails. Parsing uses the
            // current culture, so "-3" passes and "12.5" fails.
            return Check(propertyName, (allowNull && string.IsNullOrEmpty(value)) || int.TryParse(value, out _), "Invalid whole number");
        }

        public bool ValidateSingle(string propertyName, string value, bool allowNull = false)
        {
            // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
            // separator. Under en-US, "1e3" passes and "1,000" fails; under a culture with a
            // decimal comma, "1,5" passes.
            return Check(propertyName, (allowNull && string.IsNullOrEmpty(value)) || float.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out _), "Invalid numeric value");
        }

        public bool ValidateDouble(string propertyName, object value, bool allowNull = false)
        {
            // Convert.ToString gives "" for null, so null passes when allowNull is set and fails
            // otherwise. A double value is formatted and re-parsed in the same culture, so it
            // passes.
            string s = Convert.ToString(value, CultureInfo.CurrentCulture);
            return Check(propertyName, (allowNull && string.IsNullOrEmpty(s)) || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out _), "Invalid numeric value");
        }

        public bool ValidateEmail(string propertyName, string value, bool allowEmpty = false)
        {
            return Check(propertyName, (allowEmpty && string.IsNullOrWhiteSpace(value)) || IsEmail(value), "Invalid e-mail address");
        }

        /// <summary>A list of e-mail addresses separated by ';' or ','.</summary>
        public bool ValidateEmails(string propertyName, string value, bool required)
        {
            var list = (value ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).ToList();
            return Check(propertyName, (!required || list.Any()) && list.All(IsEmail), "Invalid e-mail address list");
        }

        public bool ValidateEmailInDb(string propertyName, string value, List<UserAccountData> accounts, bool isNew)
        {
            // Only new accounts are checked, against LoginName ignoring case; a null account list
            // counts as no conflict.
            bool used = isNew && accounts != null && accounts.Any(a => string.Equals(a.LoginName, value, StringComparison.OrdinalIgnoreCase));
            return Check(propertyName, !used, "This login is already in use");
        }

        public bool ValidatePath(string propertyName, string value)
        {
            // Directory.Exists is also false for a malformed path or one the process may not read.
            return Check(propertyName, !string.IsNullOrWhiteSpace(value) && Directory.Exists(value), "The folder does not exist");
        }

        public bool ValidateRole(string propertyName, UserGroup role)
        {
            return Check(propertyName, role != null, "A role is required");
        }

        /// <summary>The value must fit maxsize and match the pattern as the label masks do.</summary>
        public bool ValidateStringVsPattern(string propertyName, string value, string pattern, int maxsize)
        {
            // maxsize limits the unpadded value. The value is then right-padded with spaces to the
            // length of the pattern string before matching, and an empty pattern skips the match.
            bool ok = !string.IsNullOrWhiteSpace(value) && value.Length <= maxsize
                && (string.IsNullOrEmpty(pattern) || Regex.IsMatch(value.PadRight(pattern.Length, ' '), pattern));
            return Check(propertyName, ok, "The value does not match the mask " + pattern);
        }

        public bool ValidatePassword(string password, string confirmPassword, out string error)
        {
            // A missing password is reported before a mismatch; a non-empty password with a null
            // confirmation counts as a mismatch.
            error = string.IsNullOrEmpty(password) ? "A password is required"
                : password != confirmPassword ? "The passwords do not match" : "";
            return error.Length == 0;
        }

        private static bool IsEmail(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && MailAddress.TryCreate(value, out var a) && a.Address == value;
        }
    }
}
