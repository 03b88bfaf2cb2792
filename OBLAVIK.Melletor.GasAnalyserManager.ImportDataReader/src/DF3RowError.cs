namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader
{
    /// <summary>
    /// Represents an error that occurred when importing a sample point.
    /// </summary>
    public class DF3RowError
    {
        /// <summary>
        /// Unknown flow device type.
        /// </summary>
        public const int RowError_UnknownFlowDeviceType = 1;
        /// <summary>
        /// Unknown question type (question in a place where no question should be!).
        /// </summary>
        public const int RowError_UnknownQuestionType = 2;
        /// <summary>
        /// Label is too long (but isnt used for any other reason)
        /// </summary>
        public const int RowError_InvalidLabel = 3;
        /// <summary>
        /// A general parsing error.
        /// </summary>
        public const int RowError_ParsingError = 4;
        /// <summary>
        /// A question referenced an unknown comment (in the reference comments file).
        /// </summary>
        public const int RowError_ReferenceToUnknownComment = 5;

        /// <summary>
        /// The line number of the sample points
        /// </summary>
        public int LineNumber { get; set; }

        /// <summary>
        /// The label if known, null otherwise.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// The error code itself - use one of the pre-defined constants.
        /// </summary>
        public int RowErrorCode { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        /// <param name="line">The line number the error occurred on.</param>
        /// <param name="error">The row error code.</param>
        /// <param name="label">The label of the sample point if known, null otherwise.</param>
        public DF3RowError(int line, int error, string label = null)
        {
            // DecodeQuestions passes -1 here and the caller replaces it with the row position.
            LineNumber = line;
            RowErrorCode = error;
            // Errors raised before the label was checked or from question decoding carry no label.
            Label = label;
        }
    }
}
