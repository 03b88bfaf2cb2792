/*
 * Validates a technician edited through a WPF binding group, rejecting a blank Id or name, and
 * hosts the top-level editor control whose markup InitializeComponent loads.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.UserControls
{
    public class TechnicianValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Only the group's first item is checked, and it is read as a TechnicianViewModel.
            var tech = (value as BindingGroup).Items[0] as TechnicianViewModel;
            
            // Id is tested before name, so when both are blank only the Id message is returned;
            // whitespace-only values count as blank.
            if (string.IsNullOrWhiteSpace(tech.TechId))
            {
                return new ValidationResult(false, "Technician Id must be specified.");
            }

            if(string.IsNullOrWhiteSpace(tech.Name))
            {
                return new ValidationResult(false, "Technician name must be specified.");
            }

            return ValidationResult.ValidResult;
        }
    }
    /// <summary>
    /// Interaction logic for TopLevelEditor.xaml
    /// </summary>
    public partial class TopLevelEditor : UserControl
    {
        public TopLevelEditor()
        {
            InitializeComponent();
        }
    }
}
