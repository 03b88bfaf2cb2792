/*
 * Wraps one instrument module for display, reading serial number, hardware type, parameters and
 * service due date from the module each time they are asked for. The background brushes are looked
 * up from application resources by module status.
 */
using System;
using System.Text;
using OBLAVIK.Instruments.Communications.Data;
using GalaSoft.MvvmLight;
using System.Windows.Media;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
  public class InstrumentModuleViewModel : ViewModelBase
  {
    /// <summary>
    /// The getter always reads the module, and the setter only stores the local field and raises
    /// change notification.
    /// </summary>
    public string SerialNumber
    {
      get => module.SerialNumber;

      set => Set(ref serialNumber, value);
    }

    public string Type
    {
      get => module.HardwareType.ToString();

      set => Set(ref type, value);
    }

    /// <summary>
    /// Joins the parameters' ToString texts with line breaks, with none before the first item or
    /// after the last, so an empty list gives an empty string.
    /// </summary>
    public string ParameterString
    {
      get
      {
        var sb = new StringBuilder();

        for (int i = 0; i < module.Parameters.Count; i++)
        {
          if (i != 0)
          {
            sb.AppendLine();
          }

          sb.Append(module.Parameters[i].ToString());
        }

        return sb.ToString();
      }

      set => Set(ref parameterString, value);
    }

    public string CalibrationDueDate
    {
      get
      {
        if (!module.NextServiceDueDate.HasValue)
        {
          return "--";
        }

        // Formatted with the current culture, for example "05 Mar 2025", and "--" shows when no
        // date is set.
        return module.NextServiceDueDate.Value.ToString("dd MMM yyyy");
      }

      set
      {
      }
    }

    public bool ModuleTooOld
    {
      get
      {
        if (!module.NextServiceDueDate.HasValue)
        {
          return false;
        }

        // True when the due date has already passed, and false when no date is set.
        return module.NextServiceDueDate.Value < DateTime.Now;
      }

      set
      {
      }
    }

    public SolidColorBrush BackgroundColour
    {
      get
      {
        // The key is built from the status name, so each status value needs matching
        // GasPanelBackground_Normal_ and _Light_ resources. If a resource is missing or is not a
        // SolidColorBrush, the result is null.
        return Application.Current.Resources[$"GasPanelBackground_Normal_{module.Status}"] as SolidColorBrush;
      }
    }

    public SolidColorBrush BackgroundColourLight
    {
      get
      {
        return Application.Current.Resources[$"GasPanelBackground_Light_{module.Status}"] as SolidColorBrush;
      }
    }

    public InstrumentModuleViewModel(Module module)
    {
      this.module = module;
    }

    private Module module;
    private string serialNumber;
    private string type;
    private string parameterString;
  }
}
