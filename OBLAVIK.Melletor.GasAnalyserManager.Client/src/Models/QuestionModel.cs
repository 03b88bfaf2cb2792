using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Common;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using GalaSoft.MvvmLight.Command;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using System.Globalization;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using System.Text;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    /// <summary>
    /// Stores the data in a single question along with companion values
    /// </summary>
    public class QuestionModel : ViewModelBase, INotifyDataErrorInfo
    {
        #region constants & properties

        private const char DotChar = '.';
        private const double epsilon = 0.0000001;
        /// <summary>
        /// Id of the current question
        /// </summary>
        private int QuestionId;
        private Question Q;
        private const string DoubleFormat = "0.#############################";
        private const string Minus = "-";
        private const string Plus = "+";
        private const char Sharp = '#';

        /// <summary>
        /// Specifies whether the minimum value is more than maximum value
        /// </summary>
        private bool minMoreThanMaxFound = false;


        /// <summary>
        /// Flag if this question was changed
        /// This flag tells part of the users to perform a save (either directly or by asking)
        /// </summary>
        private bool isDirty;
        public bool IsDirty
        {
            get
            {
                return isDirty;
            }
            private set
            {
                Set(ref isDirty, value);
            }
        }

        /// <summary>
        /// Is the question numerical
        /// </summary>
        private bool isNumericQuestion = false;
        public bool IsNumericQuestion
        {
            get { return isNumericQuestion; }
            set
            {
                if (isNumericQuestion != value)
                {
                    Set(() => IsNumericQuestion, ref isNumericQuestion, value);
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Is the question a choice question
        /// </summary>
        private bool isChoiceQuestion = false;
        public bool IsChoiceQuestion
        {
            get { return isChoiceQuestion; }
            set { 
                if (isChoiceQuestion != value)
                {
                    Set(() => IsChoiceQuestion, ref isChoiceQuestion, value);
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Type of the question
        /// </summary>
        private QuestionTypes questionType;
        public QuestionTypes QuestionType
        {
            get { return questionType; }
            set
            {
                if (!questionType.Equals(value))
                {
                    ChangeQuestionType(value);
                    Set(() => QuestionType, ref questionType, value);
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Goes to default - false value, if currently the user is not answering a question 
        /// or while editing an existing one
        /// Goes to - true, if the user is editing the inspection method 
        /// and the question editor needs to be enabled
        /// </summary>
        private bool _editorEnabled;
        public bool EditorEnabled
        {
            get { return _editorEnabled; }
            set
            {
                Set(() => EditorEnabled, ref _editorEnabled, value);
            }
        }

        /// <summary>
        /// A text relevant to any question (alphanumeric, numeric, singe, and multiple choice)
        /// It stores the prompt value
        /// </summary>
        private string prompText;
        public string PromptText
        {
            get { return prompText; }
            set
            {
                if (prompText != value)
                {
                    Set(() => PromptText, ref prompText, value);
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// A text specific to the format of the data - validation 
        /// and formatting purposes stores the format User has entered for the question
        /// </summary>
        private string formatText;
        public string FormatText
        {
            get { return formatText; }
            set
            {
                if (formatText != value)
                {
                    Set(() => FormatText, ref formatText, value);
                    CheckIsValid();
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// A text specific to the unit of measurement of numeric question
        /// stores the Unit stored for the question
        /// </summary>
        private string unit;
        public string Unit
        {
            get { return unit; }
            set
            {
                if (unit != value)
                {
                    IsDirty = true;
                    Set(() => Unit, ref unit, value);
                }
            }
        }

        /// <summary>
        /// A value specific to any numeric question
        /// stores the Minimum value of a question value
        /// </summary>
        private double? minimum;
        public double? Minimum
        {
            get { return minimum; }
            set
            {
                // Minimum only changes when the current value is null or differs from the new one
                // by more than epsilon, so 1.00000001 does not overwrite 1.0. While minimum is
                // non-null, assigning null is ignored, so Minimum cannot be cleared back to null
                // through this setter.
                if (minimum == null ||
                    (minimum != null && value != null && Math.Abs((double)minimum - (double)value) > epsilon))
                {
                    Set(() => Minimum, ref minimum, value);
                    IsDirty = true;

                    // The text form is rebuilt only when it differs from Minimum printed with the
                    // format's decimal places. With format "##.##", Minimum 3 gives "3.00".
                    if (formattedMinimum != Minimum?.ToString(string.Format("F{0}", GetDecimalPlacesFromFormat())))
                    {
                        this.UpdateFormattedMinimum();
                    }
                }
            }
        }

        /// <summary>
        /// A value specific to any numeric question
        /// stores the Minimum formatted value of a question value
        /// </summary>
        private string formattedMinimum;
        public string FormattedMinimum
        {
            get
            {
                return formattedMinimum;
            }
            set
            {
                if (formattedMinimum != value)
                {
                    Set(() => FormattedMinimum, ref formattedMinimum, value);

                    // Update the unformatted value
                    if (double.TryParse(value, out double constructedMinimum))
                    {
                        var shouldUpdateUnformattedValue = false;

                        // Minimum and FormattedMinimum update each other. The epsilon test and the
                        // string comparisons in both setters stop that loop after one round trip.
                        if (Minimum == null)
                        {
                            shouldUpdateUnformattedValue = true;
                        }
                        else if (Math.Abs((double)Minimum - constructedMinimum) > epsilon)
                        {
                            shouldUpdateUnformattedValue = true;
                        }

                        if (shouldUpdateUnformattedValue)
                        {
                            this.Minimum = constructedMinimum;
                        }
                    }
                }

                // Validation runs on every assignment, even an unchanged value, so the error state
                // follows the current FormatText and Maximum.
                this.CheckIsValid();
            }
        }

        /// <summary>
        /// A value specific to any numeric question
        /// stores the Maximum value of a question value
        /// </summary>
        private double? maximum;
        public double? Maximum
        {
            get { return maximum; }
            set
            {
                // This mirrors Minimum. Changes smaller than epsilon are ignored, and null cannot
                // replace a non-null Maximum here.
                if (maximum == null ||
                    (maximum != null && value != null && Math.Abs((double)maximum - (double)value) > epsilon))
                {
                    Set(() => Maximum, ref maximum, value);
                    IsDirty = true;

                    // The text form is rebuilt only when it differs from Maximum printed with the
                    // format's decimal places.
                    if (formattedMaximum != Maximum?.ToString(string.Format("F{0}", GetDecimalPlacesFromFormat())))
                    {
                        this.UpdateFormattedMaximum();
                    }
                }
            }
        }

        /// <summary>
        /// A value specific to any numeric question
        /// stores the Maximum value with format of a question value
        /// </summary>
        private string formattedMaximum;
        public string FormattedMaximum
        {
            get
            {
                return formattedMaximum;
            }
            set
            {
                if (formattedMaximum != value)
                {
                    Set(() => FormattedMaximum, ref formattedMaximum, value);
                    // Update the unformatted value
                    if (double.TryParse(value, out double constructedMaximum))
                    {
                        var shouldUpdateUnformattedValue = false;

                        if (Maximum == null)
                        {
                            shouldUpdateUnformattedValue = true;
                        }
                        else if (Math.Abs((double)Maximum - constructedMaximum) > epsilon)
                        {
                            shouldUpdateUnformattedValue = true;
                        }

                        if (shouldUpdateUnformattedValue)
                        {
                            this.Maximum = constructedMaximum;
                        }
                    }
                }

                // Validation runs even when the text did not change.
                this.CheckIsValid();
            }
        }

        /// <summary>
        /// Question's Level - either inspection or standards - readonly - for
        /// readonly for UI usage purposes for showing purpose of the question
        /// </summary>
        public QuestionLevel Type { get; private set; }

        private List<string> choicesList = new List<string>();

        /// <summary>
        /// A list of possible values associated with any choice question
        /// </summary>
        public List<string> ChoicesList
        {
            get { return choicesList; }
            set
            {
                // A null on either side is never assigned. Only a list with different content
                // replaces the current one and marks the question dirty.
                if (choicesList != null && value != null &&
                    !choicesList.SequenceEqual(value))
                {
                    Set(() => ChoicesList, ref choicesList, value);
                    CheckIsValid();
                    IsDirty = true;
                }
            }
        }

        private RelayCommand _removeQuestion;

        /// <summary>
        /// Performs removing of the current question
        /// </summary>
        public RelayCommand RemoveQuestion
        {
            get
            {
                // Using lazy loading
                if (_removeQuestion == null)
                {
                    // No complex condition yet, so we pass only a worker with no conditional logic
                    _removeQuestion = new RelayCommand(() =>
                    {
                        Messenger.Default.Send<QuestionModel>(this, MessengerTokens.RemoveQuestion);
                    },
                    false
                        );
                }

                return _removeQuestion;
            }
        }

        /// <summary>
        /// Performs full check of the question
        /// </summary>
        public bool IsValid => CheckIsValid();

        #region INotifyDataErrorInfo implementation

        /// <summary>
        /// All questions ErrorsChanged event handlers
        /// </summary>
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        private Dictionary<string, Func<object, string>> validationRules = new Dictionary<string, Func<object, string>>();
        /// <summary>
        /// QuestionType has no rule of its own. It is listed so that ShouldValidate still returns
        /// true for it, because a type change alters the results of other rules.
        /// </summary>
        private HashSet<string> indirectVialidationProperties = new HashSet<string>() { "QuestionType" };

        // List of errors by property
        private Dictionary<string, List<string>> _validationErrors = new Dictionary<string, List<string>>();

        /// <summary>
        /// Raises ErrorsChanged event for a particular property name
        /// </summary>
        /// <param name="propertyName"></param>
        private void RaiseErrorsChanged(string propertyName)
        {
            // HasErrors is recomputed from the dictionary on every call, so it stays true while
            // any property still holds an error.
            HasErrors = _validationErrors.Count > 0;
            if (ErrorsChanged != null)
                ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
            // Notifying the UI of a general change in errors
            RaisePropertyChanged("AllErrorsMessage");
        }

        /// <summary>
        /// For the given property name (all properties if it's empty)
        /// Return null if there are no properties, and a list of errors otherwise
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public IEnumerable GetErrors(string propertyName)
        {
            // A null or empty name returns null instead of every error. Callers that want all
            // messages use AllErrorsMessage.
            if (string.IsNullOrEmpty(propertyName) ||
                !_validationErrors.ContainsKey(propertyName))
                return null;
            else
                return _validationErrors[propertyName];
        }

        private bool hasErrors;
        /// <summary>
        /// Indicates if there are any errors
        /// Backed up with flag
        /// </summary>
        public bool HasErrors
        {
            get { return hasErrors; }
            set
            {
                hasErrors = value;
                RaisePropertyChanged("HasErrors");
            }
        }

        /// <summary>
        /// Returns all errors the user has made concatenated in one string
        /// Just for UI usage purposes (we can't use validation text block)
        /// </summary>
        public string AllErrorsMessage
        {
            get
            {
                try
                {
                    if (_validationErrors.Any())
                    {
                        var stringBuilder = new StringBuilder();
                        var first = true;
                        foreach (var property in _validationErrors.Values)
                        {
                            foreach (var error in property)
                            {
                                // Messages are joined with newlines, and the first one gets no
                                // leading separator.
                                stringBuilder.AppendFormat("{0}{1}", first ? string.Empty : Environment.NewLine, error);
                                if (first)
                                {
                                    first = false;
                                }
                            }
                        }
                        return stringBuilder.ToString();
                    }
                }
                catch
                {
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Returns true, if errors for a particular property
        /// are calculated automatically (in real time)
        /// and false - if it's better to wait until the field
        /// will lose focus
        /// The method is public and should be called before validation
        /// to determine, if validation should be performed
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public bool ShouldValidate(string propertyName)
        {
            return validationRules.ContainsKey(propertyName) || indirectVialidationProperties.Contains(propertyName);
        }

        #endregion

        #endregion

        #region methods

        public QuestionModel(int id, Question q, QuestionLevel l, bool addedFromUI = false)
        {
            QuestionId = id;
            Q = q;
            Type = l;

            // Same for all types of questions
            PromptText = q.Prompt;
            // QuestionType is set before the type-specific fields below, because the setter runs
            // ChangeQuestionType and the numeric setters read FormatText.
            QuestionType = q.QuestionType;

            switch (QuestionType)
            {
                case QuestionTypes.None:
                    IsChoiceQuestion = false;
                    IsNumericQuestion = false;
                    break;

                case QuestionTypes.Numeric:
                    IsNumericQuestion = true;
                    IsChoiceQuestion = !IsNumericQuestion;

                    // This cast assumes every Question with type Numeric is a NumericQuestion. Any
                    // other type throws InvalidCastException here.
                    var numeric = (NumericQuestion)q;

                    // FormatText is set before Minimum and Maximum, so their formatted strings use
                    // the format's decimal places.
                    FormatText = numeric.Format;
                    Unit = numeric.UoM;
                    if (numeric.Min != null)
                    {
                        Minimum = (double)numeric.Min;
                    }
                    if (numeric.Max != null)
                    {
                        Maximum = (double)numeric.Max;
                    }
                    break;


                case QuestionTypes.MultipleChoice:
                case QuestionTypes.SingleChoice:
                    IsChoiceQuestion = true;
                    IsNumericQuestion = !IsChoiceQuestion;

                    // Both choice types are expected to derive from ChoiceQuestion.
                    var multiple = (ChoiceQuestion)q;
                    ChoicesList = multiple.OptionList;

                    break;
            }

            // Each setter above marks the question dirty, so the flag is reset here. It stays true
            // only for questions added from the interface.
            IsDirty = addedFromUI;

            // The rules are registered last, so CheckIsValid calls made by the setters above find
            // no rules and record no errors during construction.
            validationRules.Add(nameof(PromptText), val => CheckPrompt(val));
            validationRules.Add(nameof(FormattedMinimum), val => CheckMin(val));
            validationRules.Add(nameof(FormattedMaximum), val => CheckMax(val));
            validationRules.Add(nameof(FormatText), val => CheckFormat(val));
            validationRules.Add(nameof(ChoicesList), val => CheckChoiceList(val));
        }

        /// <summary>
        /// Converts saved value depending on UoM System
        /// </summary>
        /// <param name="savedValue"></param>
        /// <param name="currentUnits"></param>
        /// <returns></returns>
        private string ConvertToCurrentUnits(string savedValue, GeneralUnitOfMeasurements currentUnits)
        {
            if (savedValue != null && UnitMappings.Mappings.TryGetValue(savedValue, out (string metricValue, string englishValue) cu))
            {
                return currentUnits == GeneralUnitOfMeasurements.Metric ? cu.metricValue : cu.englishValue;
            }
            return savedValue;
        }

        /// <summary>
        /// Updates boolean values associated with the question type
        /// </summary>
        /// <param name="value"></param>
        private void ChangeQuestionType(QuestionTypes value)
        {
            switch (value)
            {
                case QuestionTypes.None:
                    IsChoiceQuestion = false;
                    IsNumericQuestion = false;
                    break;

                case QuestionTypes.Numeric:
                    IsNumericQuestion = true;
                    IsChoiceQuestion = !IsNumericQuestion;
                    break;

                case QuestionTypes.MultipleChoice:
                case QuestionTypes.SingleChoice:
                    IsChoiceQuestion = true;
                    IsNumericQuestion = !IsChoiceQuestion;
                    break;
            }
        }

        /// <summary>
        /// Transfers all data to new format for saving and sets IsDirty flag to false
        /// </summary>
        /// <returns>A new copy of current question filled with all data</returns>
        public Question Save()
        {
            // The question counts as clean as soon as the copy is built, even though the caller
            // has not yet stored it.
            IsDirty = false;
            switch (QuestionType)
            {
                case QuestionTypes.None:
                    // We treat the new question as alphanumeric by default
                    var alphanumericQuestion = new AlphanumericQuestion
                    {
                        Prompt = PromptText
                    };
                    return alphanumericQuestion;

                case QuestionTypes.Numeric:
                    var numericQuestion = new NumericQuestion
                    {
                        Prompt = PromptText,
                        Format = FormatText,
                        UoM = Unit
                    };

                    // Minimum can be null - leave it null so that the conversion is not performed
                    if (Minimum != null)
                    {
                        numericQuestion.Min = Minimum;
                    }

                    // Maximum can be null - leave it null so that the conversion is not performed
                    if (Maximum != null)
                    {
                        numericQuestion.Max = Maximum;
                    }
                    return numericQuestion;

                case QuestionTypes.MultipleChoice:
                    var multipleChoiceQuestion = new MultipleChoiceQuestion
                    {
                        Prompt = PromptText,
                        OptionList = ChoicesList
                    };
                    return multipleChoiceQuestion;

                case QuestionTypes.SingleChoice:
                    var singleChoiceQuestion = new SingleChoiceQuestion
                    {
                        Prompt = PromptText,
                        OptionList = ChoicesList
                    };
                    return singleChoiceQuestion;
            }

            // We treat the new question as alphanumeric by default
            var alphanumeric = new AlphanumericQuestion
            {
                Prompt = PromptText
            };
            return alphanumeric;
        }

        public override string ToString()
        {
            return string.Format("Question {0}", QuestionId);
        }


        /// <summary>
        /// Performs full check of all question fields
        /// </summary>
        /// <returns></returns>
        private bool CheckIsValid()
        {
            Dictionary<string, Func<object>> modelProperties = new Dictionary<string, Func<object>>
            {
                { nameof(FormattedMinimum),  () => FormattedMinimum },
                { nameof(FormattedMaximum),  () => FormattedMaximum },
                { nameof(FormatText),  () => FormatText },
                { nameof(PromptText), () => PromptText },
                { nameof(Unit), () => Unit },
                { nameof(ChoicesList), () => ChoicesList }
            };

            // CheckMin sets this flag when Minimum exceeds Maximum. It is reset here so CheckMax
            // can skip the same error only within this single pass.
            minMoreThanMaxFound = false;

            // Rules run in the dictionary's insertion order, so FormattedMinimum runs before
            // FormattedMaximum. CheckMax relies on that order through minMoreThanMaxFound.
            foreach (var validationRuleValuePair in validationRules)
            {
                // Each value is read through the lambdas above, so a rule key with no matching
                // entry in modelProperties throws KeyNotFoundException.
                ValidateField(modelProperties[validationRuleValuePair.Key].Invoke(), validationRuleValuePair.Key);
            }

            return _validationErrors.Count == 0;
        }

        /// <summary>
        /// Checks the Minimum value - should not be empty, should match the format
        /// and should not be greater than the maximum
        /// </summary>
        /// <returns></returns>
        private string CheckMin(object checkingValue)
        {
            if (QuestionType == QuestionTypes.Numeric)
            {
                var (minimumFromFormat, _) = GetMinMaxFromFormatText();

                if (checkingValue == null)
                {
                    //properly handle null or empty string
                    return Resources.MinimumCantEmptyMessage;
                }

                // Unparseable text is rejected here. A parsed value of 0 still suppresses the
                // format error below.
                if (!double.TryParse(checkingValue.ToString(), out double dValue))
                {
                    return string.IsNullOrWhiteSpace(checkingValue.ToString())
                        ? Resources.MinimumCantEmptyMessage
                        : string.Format(Resources.MinimumShouldMatchFormatMessage, this.FormatText);
                }

                //don't check the value itself -
                //we need to check the number of digits after formatting
                //small values are checked for error anyway
                if (!CheckNumberFormat(checkingValue.ToString()) && dValue != 0)
                {
                    return string.Format(Resources.MinimumShouldMatchFormatMessage, this.FormatText);
                }

                // With format "-##.#", the smallest allowed value is -99.9.
                if (dValue < minimumFromFormat)
                {
                    return string.Format(Resources.MinimumShouldNotBeLessThanFormatMin, minimumFromFormat);
                }

                if (Maximum != null && dValue > Maximum)
                {
                    minMoreThanMaxFound = true;
                    return Resources.MinimumCantBeGreaterMaximum;
                }

                //if there's an error in format, adding it will help although
                //the message values won't be updated in real time
                string checkResult = CheckFormat(FormatText);
                if (!string.IsNullOrEmpty(checkResult))
                {
                    return checkResult;
                }
            }

            return string.Empty;
        }

        private bool CheckNumberFormat(string rawCheckingValue)
        {
            //make sure all number conform the invariant culture
            string checkingValue = rawCheckingValue.ToString(CultureInfo.InvariantCulture);

            // Remove sign in case it's present
            if (checkingValue.StartsWith(Minus, StringComparison.Ordinal) ||
                checkingValue.StartsWith(Plus, StringComparison.Ordinal))
            {
                checkingValue = checkingValue.Substring(1);
            }

            //string comparison with zero is different from floating point comparison
            var sharedFormat = this.FormatText ?? string.Empty;

            if (sharedFormat.StartsWith(Minus, StringComparison.Ordinal) ||
                sharedFormat.StartsWith(Plus, StringComparison.Ordinal))
            {
                sharedFormat = sharedFormat.Substring(1);
            }

            // Special check for a zero. 
            if (checkingValue == "0")
            {
                // # means that a digit is optional. Therefore both 0 and #.#### are fine
                if (sharedFormat.Contains(Sharp))
                {
                    return true;
                }

                //no comma means ok as well
                if (sharedFormat.Contains(DotChar))
                {
                    //##.###
                    return false;
                }

                //everything is ok
                return true;
            }

            // Checking the general lenght - we check it here to avoid unnecessary calculations
            // when the lenght could be already defined as incorrect
            if (checkingValue.Length > sharedFormat.Length)
            {
                return false;
            }

            // Checking decimal separator
            if (sharedFormat.Contains(DotChar))
            {
                // The position of the separator comes from the current culture, and the value
                // is split on the same separator below.
                var decimalSeparator = Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                var formatDecimalSeparator = sharedFormat.IndexOf(DotChar);     // Should be a fixed-point type format
                var valueDecimalSeparator = checkingValue.IndexOf(decimalSeparator);

                // First of all we check, that if the separators are in place
                if (valueDecimalSeparator > formatDecimalSeparator)
                {
                    return false;
                }
            }

            // Splitting the format to digit groups (as we have the separator position)
            var splittedFormat = sharedFormat.Split(DotChar);
            var splittedValue = checkingValue.Split(Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));

            // Checking the first group
            if (splittedValue[0].Length > splittedFormat[0].Length)
            {
                return false;
            }

            // Checking the second group - if exists
            if (splittedFormat.Length > 1 && splittedValue.Length > 1 &&
                    splittedValue[1].Length > splittedFormat[1].Length)
            {
                return false;
            }

            // Everything is fine - number complies to the format
            return true;
        }

        /// <summary>
        /// Checks the Maximum value - should not be empty, should match the format
        /// and should not be less than the minimum
        /// </summary>
        /// <returns></returns>
        private string CheckMax(object checkingValue)
        {
            if (QuestionType == QuestionTypes.Numeric)
            {
                var (_, maximumFromFormat) = GetMinMaxFromFormatText();

                if (checkingValue == null)
                {
                    //properly handle null or empty string
                    return Resources.MaximumCantEmptyMessage;
                }

                if (!double.TryParse(checkingValue.ToString(), out double dValue))
                {
                    return string.IsNullOrWhiteSpace(checkingValue.ToString())
                        ? Resources.MaximumCantEmptyMessage
                        : string.Format(Resources.MaximumShouldMatchFormatMessage, this.FormatText);
                }

                //don't check the value itself, but number of digits after formatting
                //small values are checked for error anyway
                if (!CheckNumberFormat(checkingValue.ToString()) && dValue != 0)
                {
                    return string.Format(Resources.MaximumShouldMatchFormatMessage, this.FormatText);
                }

                if (dValue > maximumFromFormat)
                {
                    return string.Format(Resources.MaximumShouldNotExceedFormatMax, maximumFromFormat);
                }

                // If CheckMin has already reported min > max, the duplicate message is not shown
                // under Maximum.
                if (Minimum != null && dValue < Minimum && !minMoreThanMaxFound)
                {
                    return Resources.MinimumCantBeGreaterMaximum;
                }

                //if there's an error in format, adding it will help although
                //the message values won't be updated in real time
                string str = CheckFormat(FormatText);
                if (!string.IsNullOrEmpty(str))
                {
                    return str;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets a tuple of minimum and maximum values from format text
        /// </summary>
        /// <returns></returns>
        private (double, double) GetMinMaxFromFormatText()
        {
            if (string.IsNullOrWhiteSpace(FormatText))
            {
                return (double.MinValue, double.MaxValue);
            }

            var val = FormatText.Trim();
            bool negSign = val.StartsWith(Minus, StringComparison.Ordinal);
            bool posSign = val.StartsWith(Plus, StringComparison.Ordinal);

            var truncFormat = negSign || posSign ? val.Substring(1) : val;

            var splittedFormat = truncFormat.Split(DotChar);
            var positiveLeft = splittedFormat[0].Length;
            var positiveRight = splittedFormat.Length > 1 ? splittedFormat[1].Length : 0;

            // This gives the largest value the format can hold. For "###.##", that is 10^3 - 10^-2
            // = 999.99.
            var max = Math.Pow(10.0, positiveLeft) - Math.Pow(10.0, -positiveRight);
            double min;
            if (negSign)
            {
                // A leading '-' allows only values from -max up to 0. A leading '+' allows only 0
                // up to max. With no sign, both are allowed.
                min = -max;
                max = 0;
            }
            else if (posSign)
            {
                min = 0;
            }
            else
            {
                min = -max;
            }

            return (min, max);
        }

        /// <summary>
        /// Checks the Format value - should be not empty and be valid numeric format string
        /// </summary>
        /// <returns></returns>
        private string CheckFormat(object valueForChecking)
        {
            if (QuestionType == QuestionTypes.Numeric)
            {
                var formatString = (string)valueForChecking;

                if (string.IsNullOrWhiteSpace(formatString))
                {
                    return Resources.FormatCantEmptyMessage;
                }

                //Now let's check is it a correct format or not
                bool negSign = formatString.StartsWith(Minus, StringComparison.Ordinal);
                bool posSign = formatString.StartsWith(Plus, StringComparison.Ordinal);

                string truncValue = negSign || posSign ? formatString.Substring(1) : formatString;

                if (string.IsNullOrEmpty(truncValue))
                {
                    return Resources.FormatContainsIncorrectMessage;
                }

                //general check of format string
                foreach (var typed in truncValue)
                {
                    //Valid sequence may consist of only '#' and only one '.'
                    if (typed != DotChar && char.ToUpperInvariant(typed) != Sharp)
                    {
                        //uh-oh, something is wrong
                        return Resources.FormatContainsIncorrectMessage;
                    }
                }

                //dots check
                int dotsCount = truncValue.Count(x => x == DotChar);
                if (dotsCount > 0)
                {
                    if (dotsCount > 1)
                    {
                        return Resources.FormatOnlyOneDotMessage;
                    }

                    if (truncValue.StartsWith(DotChar) || truncValue.EndsWith(DotChar))
                    {
                        return Resources.FormatDotCannotBeFirstOrLastMessage;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks the Prompt value - should be not empty
        /// </summary>
        /// <returns></returns>
        private string CheckPrompt(object valueForChecking)
        {
            if (!string.IsNullOrWhiteSpace(((string)valueForChecking)))
            {
                return string.Empty;
            }

            return Resources.PromptCantEmptyMessage;
        }

        /// <summary>
        /// Checks the options list value if not null its not empty
        /// </summary>
        /// <returns></returns>
        private string CheckChoiceList(object valueForChecking)
        {
            if (QuestionType == QuestionTypes.SingleChoice || QuestionType == QuestionTypes.MultipleChoice)
            {
                if (valueForChecking == null)
                {
                    return Resources.OptionsCantEmptyMessage;
                }

                // Null items are rejected along with empty ones. For example, {"a", " "} fails.
                if (valueForChecking is List<string> list && (
                    list == null || list.Count <= 0 || list.Any(x => string.IsNullOrWhiteSpace(x))))
                {
                    //either empty list, or list with empty value during datachanging
                    return Resources.OptionsCantEmptyMessage;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// A universal validation method for all questions
        /// for the case when no binding with Mode.OneWayToSource is used
        /// </summary>
        /// <param name="valueForChecking"></param>
        /// <param name="propertyKey">In most cases corresponds to function which is bound to relative propery in pair in dict</param>
        private void ValidateField(object valueForChecking, string propertyKey)
        {
            string validationResult = validationRules[propertyKey].Invoke(valueForChecking);
            bool hasErrors = false;

            // Each property holds at most one message, and a newer one replaces the older.
            if (validationResult != string.Empty)
            {
                hasErrors = true;
                List<string> errorsList = new List<string>();
                errorsList.Add(validationResult);
                this._validationErrors[propertyKey] = errorsList;
            }
            else if (_validationErrors.ContainsKey(propertyKey))
            {
                // Here the flag means the error state changed, not that errors still exist. It
                // makes sure a removal is also reported.
                hasErrors = true;
                _validationErrors.Remove(propertyKey);
            }

            if (hasErrors)
            {
                RaiseErrorsChanged(propertyKey);
            }
        }

        /// <summary>
        /// Updates formatted minimum value based on the minimum value value
        /// </summary>
        private void UpdateFormattedMinimum()
        {
            if (Minimum != null)
            {
                // The comparison uses invariant culture, but the text is written below in the
                // current culture.
                if (Minimum.Value.ToString(CultureInfo.InvariantCulture) != this.FormattedMinimum)
                {
                    int decimalPlaces = GetDecimalPlacesFromFormat();
                    this.FormattedMinimum = Minimum?.ToString(string.Format("F{0}", decimalPlaces));
                }
            }
        }

        /// <summary>
        /// Updates formatted maximum value based on the maximum value value
        /// </summary>
        private void UpdateFormattedMaximum()
        {
            if (Maximum != null)
            {
                if (Maximum.Value.ToString(CultureInfo.InvariantCulture) != this.FormattedMaximum)
                {
                    int decimalPlaces = GetDecimalPlacesFromFormat();
                    FormattedMaximum = Maximum?.ToString(string.Format("F{0}", decimalPlaces));
                }
            }
        }

        /// <summary>
        /// Gets the decimal places based on the format text
        /// </summary>
        /// <returns>Number of decimal places</returns>
        private int GetDecimalPlacesFromFormat()
        {
            int decimalPlaces = 0;

            if (!string.IsNullOrEmpty(FormatText))
            {
                if (FormatText.Contains("."))
                {
                    // FormatText is split here with its sign still on, which does not change the
                    // count after the dot. For "+##.###", this gives 3.
                    string[] formatSeparated = this.FormatText.Split(DotChar);

                    if (formatSeparated.Length > 1)
                    {
                        decimalPlaces = formatSeparated[1].Length;
                    }
                }
            }

            return decimalPlaces;
        }

        #endregion
    }

    /// <summary>
    /// Represents list of questions (objects) - child of ObservableCollection
    /// private properties set - internal use only for determining the question level, etc.
    /// </summary>
    public class QuestionModelList : System.Collections.ObjectModel.ObservableCollection<QuestionModel>
    {
        QuestionLevel level;

        public bool IsDirty { get; set; }

        /// <summary>
        /// Default constructor - sets the question level
        /// </summary>
        /// <param name="l"></param>
        public QuestionModelList(QuestionLevel l)
        {
            level = l;
        }

        /// <summary>
        /// Adds a new question based on the question parameter + level
        /// </summary>
        /// <param name="q"></param>
        /// <param name="edit"></param>
        /// <param name="addedFromUI"></param>
        public void Add(Question q, bool edit, bool addedFromUI = false)
        {
            // Ids are the position plus one at the moment of insertion. After a removal, later
            // adds can repeat an existing id.
            base.Add(new QuestionModel(Count + 1, q, level, addedFromUI)
            {
                EditorEnabled = edit
            });
        }

        /// <summary>
        /// Adds a list of new questions based on the questions list parameter + level
        /// </summary>
        /// <param name="list"></param>
        public void AddList(List<Question> list)
        {
            foreach (var q in list)
            {
                base.Add(new QuestionModel(Count + 1, q, level));
            }
        }

        /// <summary>
        /// Gets list of questions in the original format (not question model)
        /// </summary>
        /// <returns>List of Question objects</returns>
        public List<Question> GetList()
        {
            var questionsList = new List<Question>();
            foreach (var q in this)
            {
                questionsList.Add(q.Save());
            }
            return questionsList;
        }
    }
}
