/*
 * Holds one progress report for a staged communication task: the current stage out of a stage
 * count, a state, an optional message, and a percentage worked out in the constructor from a count
 * and a maximum.
 */
namespace OBLAVIK.Instruments.Communications
{
    public class CommunicationProgress
    {
        public int Stage { get; set; }
        public int NumberOfStages { get; set; }
        public ProgressStates State { get; set; }
        public int Percentage { get; set; }
        public int Maximum { get; set; }
        public string Message { get; set; }
        public CommunicationProgress(ProgressStates state, int stage, int ofStages, int count = 0, int maximum = int.MaxValue ,string message = null)
        {
            // A maximum left at its default of int.MaxValue means no total is known, so the
            // percentage is 0. Otherwise integer division truncates: a count of 25 with a maximum
            // of 200 gives 2500 / 200 = 12.
            Percentage = maximum == int.MaxValue ? 0 : (count * 100) / maximum;
            State = state;
            Maximum = maximum;
            Stage = stage;
            NumberOfStages = ofStages;
            Message = message;          
        }
    }
}
