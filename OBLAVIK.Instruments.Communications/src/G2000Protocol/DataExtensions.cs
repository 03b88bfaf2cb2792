/*
 * Turns a question into its G2000 byte form: a one-byte type code, then a zero-terminated body.
 * Alphanumeric questions send their prompt unchanged. Number and Numeric questions send a prompt
 * that ends in '?', and Numeric questions add their format and unit after it. Choice questions
 * send no prompt text; they send the one-based positions of their options in the caller's
 * questionChoices list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    public static class DataExtensions
    {
        /// <summary>
        /// questionChoices is the list that choice indexes point into, and it is read only for
        /// SingleChoice and MultipleChoice questions.
        /// </summary>
        public static byte[] ToG2000ProtocolFormat(this OBLAVIK.Melletor.GasAnalyserManager.Data.Question question,
            List<string> questionChoices)
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                // Question Type followed by Prompt.
                // Prompt is UTF-8 encoded and terminated by a zero + optional formatting information
                byte questionType = 0xFF;

                // A type not listed here keeps 0xFF and matches neither branch below, so its
                // prompt stays empty and the output is just 0xFF, 0x00.
                switch (question.QuestionType)
                {
                    case OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.Alphanumeric:
                        questionType = 0x00;
                        break;
                    case OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.Number:
                        questionType = 0x01;
                        break;
                    case OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.Numeric:
                        questionType = 0x02;
                        break;
                    case OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.SingleChoice:
                        questionType = 0x03;
                        break;
                    case OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.MultipleChoice:
                        questionType = 0x04;
                        break;
                }

                writer.Write(questionType);

                // Text questions carry their prompt as it is, with nothing added, then the zero terminator.
                if (question.QuestionType == OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.Alphanumeric)
                {
                    // A null prompt is sent as an empty string, so the output is just 0x00, 0x00.
                    writer.Write(Encoding.UTF8.GetBytes(question.Prompt ?? string.Empty));
                    writer.Write((byte)0);
                    return ms.ToArray();
                }

                var prompt = new StringBuilder();

                if (question.QuestionType == OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.Number ||
                    question.QuestionType == OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.Numeric)
                {
                    prompt.Append(question.Prompt);

                    // This reads the last character, so Prompt must be non-empty for these types:
                    // "Depth" becomes "Depth?", while "Depth?" stays as it is.
                    if (question.Prompt[question.Prompt.Length - 1] != '?')
                    {
                        prompt.Append('?');
                    }

                    if (question.QuestionType == OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.Numeric)
                    {
                        // The as-cast gives null unless the object is a NumericQuestion, and the
                        // next line needs a NumericQuestion to read Format and UoM.
                        var numeric = question as OBLAVIK.Melletor.GasAnalyserManager.Data.NumericQuestion;
                        // The format and unit follow the question mark: Format "0.0" and UoM "m"
                        // turn "Depth?" into "Depth?(0.0){m}".
                        prompt.Append("(" + numeric.Format + "){" + numeric.UoM + "}");
                    }
                }               

                if (question.QuestionType == OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.MultipleChoice ||
                    question.QuestionType == OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes.SingleChoice)
                {
                    var options = question as OBLAVIK.Melletor.GasAnalyserManager.Data.ChoiceQuestion;
                    foreach (var answer in options.OptionList)
                    {
                        // IndexOf counts from zero, so adding one leaves 0 free for the
                        // terminator. With choices ["Yes","No"] and the option "No", this writes
                        // 0x02. The byte cast keeps only the low 8 bits of the position.
                        var idx = questionChoices.IndexOf(answer) + 1;
                        writer.Write((byte)idx);
                    }

                    // This zero ends the index list.
                    writer.Write((byte)0);
                }
                else
                {
                    writer.Write(Encoding.UTF8.GetBytes(prompt.ToString()));
                    writer.Write((byte)0);
                }

                // Only Number, Numeric and unlisted types reach this point, because Alphanumeric
                // questions return earlier.
                return ms.ToArray();
            }
        }
    }
}
