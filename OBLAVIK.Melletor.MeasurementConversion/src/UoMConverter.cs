/*
 * Converts measured values between a stored base unit and the unit the user chose for display,
 * using units loaded once from UnitsOfMeasurement. ApplySettings turns the user's length,
 * barometric and temperature choices into UnitConversion objects and stores them in
 * CurrentDisplayUnits, keyed by unit id. The display methods look up that dictionary and return
 * the input unchanged when an id has no entry or a null entry. Fixed millimetre/inch helpers sit
 * alongside and ignore the settings, while Convert and FindConverter search a unit's own converter
 * list directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.MeasurementConversion
{
  public static class UoMConverter
  {
    /// <summary>
    /// Shared by every lookup below; filled once in the static constructor.
    /// </summary>
    private static UnitsOfMeasurement units;

    /// <summary>
    /// Null while millimetres is the chosen length unit, and the millimetre helpers then pass
    /// values through unchanged.
    /// </summary>
    public static UnitConversion MillimetreConverter;
    public static UnitConversion ToMillimetreConverter;
    public static Unit Millimetre;
    public static Unit Inch;

    public static UnitConversion MillibarConverter;
    public static UnitConversion ToMillibarConverter;
    public static Unit Millibar;
    public static Unit InchesMercury;
    public static Unit InchesWater;

    public static UnitConversion CelciusConverter;
    public static Unit Celcius;

    public static UnitConversion Length { get; set; }

    /// <summary>
    /// Keys are unit ids; a missing key or a null value both mean the value is shown in its own
    /// unit.
    /// </summary>
    private static Dictionary<int, UnitConversion> CurrentDisplayUnits = new Dictionary<int, UnitConversion>();

    private const int PercentId = 3;
    private const int PPMId = 4;
    private const int CelciusId = 7;
    private const int MillimetreId = 10;
    private const int InchId = 11;
    private const int MilliBarId = 16;
    private const int InchMercuryId = 24;
    private const int InchWaterId = 25;

    /// <summary>
    /// Runs before the first member access, so every public method can rely on units and the named
    /// Unit fields being set.
    /// </summary>
    static UoMConverter()
    {
      units = UnitsOfMeasurement.Load();

      Millibar = units["mbar"];
      Inch = units["inch"];
      Millimetre = units["millimeter"];
      Celcius = units["celcius"];
      InchesWater = units["in_i'H2O"];
      InchesMercury = units["in_i'Hg"];

      CurrentDisplayUnits[MilliBarId] = null;
      CurrentDisplayUnits[MillimetreId] = null;
      // Seeding these ids to null keeps them unconverted until ApplySettings runs.
      CurrentDisplayUnits[CelciusId] = null;
      CurrentDisplayUnits[InchId] = null;
      CurrentDisplayUnits[InchMercuryId] = null;
      CurrentDisplayUnits[InchWaterId] = null;
    }

    /// <summary>
    /// Example: 100 mm gives inch 3.937008 and rounded 3.9; any other unit returns the value three
    /// times unchanged.
    /// </summary>
    public static (float Actual, float Imperial , float ImperialRounded) MetricToImperialFormat(float value, UoM uom)
    {
      if (uom == UoM.mm)
      {
        var inch = value * 0.03937008f;
        return ( value,
          inch,
          (float)Math.Round(inch, 1, MidpointRounding.AwayFromZero));
      }
      return (value,value,value);
    }

    /// <summary>
    /// Same factor as MetricToImperialFormat but with no rounded copy.
    /// </summary>
    public static float MetricToImperial(float value, UoM uom)
    {
      if (uom == UoM.mm)
      {
        return value * 0.03937008f;
      }
      return value;
    }

    /// <summary>
    /// Example: 3 inches gives 76.2 and rounded 76; non-millimetre units return the value twice
    /// unchanged.
    /// </summary>
    public static (float Actual, float Metric) ImperialToMetricFormat(float value, UoM uom)
    {
      if (uom == UoM.mm)
      {
        return (value * 25.4f, (float) Math.Round(value * 25.4f, 0, MidpointRounding.AwayFromZero));
      }
      return (value, value);
    }

    public static float ImperialToMetric(float value, UoM uom)
    {
      if (uom == UoM.mm)
      {
        return value * 25.4f;
      }
      return value;
    }

    /// <summary>
    /// Returns number untouched unless ApplySettings has stored a non-null converter for this id.
    /// </summary>
    public static double ConvertToDisplayUnits(int uoMId, double number)
    {
      if (!CurrentDisplayUnits.ContainsKey(uoMId))
        return number;

      var uo = CurrentDisplayUnits[uoMId];
      if (uo == null)
        return number;

      return uo.Convert(number);
    }

    public static double ConvertToDisplayUnitsAndRound(int uoMId, double number, int decimals)
    {
      return Math.Round(ConvertFromDisplayUnits(uoMId, number), decimals);
    }

    /// <summary>
    /// Without a converter the value is formatted by the id's own unit; with one, it is converted
    /// first and then formatted by the converter's target unit.
    /// </summary>
    public static string ConvertToDisplayUnitsFormat(int uoMId, double number)
    {
      UnitConversion uo = null;
      if (!CurrentDisplayUnits.ContainsKey(uoMId))
      {
        return units.UnitsList.Find(u1 => u1.Id == uoMId).GetFormattedString(number);
      }

      uo = CurrentDisplayUnits[uoMId];
      if (uo == null)
      {
        return units.UnitsList.Find(u1 => u1.Id == uoMId).GetFormattedString(number);
      }

      return uo.TargetUnit.GetFormattedString(uo.Convert(number));
    }

    public static double ConvertFromDisplayUnits(int displayUoMId, double number)
    {
      if (!CurrentDisplayUnits.ContainsKey(displayUoMId))
        return number;

      var uo = CurrentDisplayUnits[displayUoMId];
      if (uo == null)
        return number;

      return uo.Convert(number);
    }

    /// <summary>
    /// Rounds to a whole number, e.g. a converter yielding 3.937 returns 4.
    /// </summary>
    public static float ConvertFromMillimetreToCurrent(float mm)
    {
      if (MillimetreConverter != null) return (float)Math.Round(MillimetreConverter.Convert(mm),0,MidpointRounding.AwayFromZero);
      return mm;
    }

    /// <summary>
    /// The result is a boxed float in both branches.
    /// </summary>
    public static object ConvertFromCurrentToMillimetre(float value)
    {
      if (ToMillimetreConverter != null) return (float)Math.Round(ToMillimetreConverter.Convert(value), 0, MidpointRounding.AwayFromZero);
      return value;
    }

    /// <summary>
    /// Each block acts only when its setting is non-empty, so an empty setting keeps whatever
    /// converter was applied before.
    /// </summary>
    public static void ApplySettings(UserSettings settings)
    {
      if (!String.IsNullOrEmpty(settings.LengthDisplayUnits))
      {
        var lengthDisplayUnits = units[settings.LengthDisplayUnits];
        // An unknown name or an id of 0 leaves the length mappings as they were.
        if (lengthDisplayUnits != null && lengthDisplayUnits.Id != 0)
        {
          if (lengthDisplayUnits.Id == MillimetreId)
          {
            MillimetreConverter = null;
            ToMillimetreConverter = null;
          }
          else
          {
            MillimetreConverter = Millimetre.GetConvertor(lengthDisplayUnits.Name);
            // The converter back to millimetres always starts from Inch, whatever length unit was
            // chosen, and is cleared when the user switches back to millimetres.
            ToMillimetreConverter = Inch.GetConvertor("millimeter");
          }

          // InchId is mapped to the inch-to-millimetre converter, so inch values shown through
          // these methods come out in millimetres.
          CurrentDisplayUnits[MillimetreId] = MillimetreConverter;
          CurrentDisplayUnits[InchId] = ToMillimetreConverter;
        }
      }

      if (!String.IsNullOrEmpty(settings.BarometricDisplayUnits))
      {
        var barometricDisplayUnits = units[settings.BarometricDisplayUnits];
        if (barometricDisplayUnits.Id == MilliBarId)
        {
          MillibarConverter = null;
        }
        else
        {
          MillibarConverter = Millibar.GetConvertor(barometricDisplayUnits.Name);
          // The reverse converter starts from the chosen barometric unit.
          ToMillibarConverter = barometricDisplayUnits.GetConvertor("mbar");
        }

        CurrentDisplayUnits[MilliBarId] = MillibarConverter;
      }

      if (!String.IsNullOrEmpty(settings.TemperatureDisplayUnits))
      {
        var temperatureDisplayUnits = units[settings.TemperatureDisplayUnits];
        if (temperatureDisplayUnits != null && temperatureDisplayUnits.Id != 0)
        {
          // Choosing Celsius clears the converter so temperatures pass through unconverted.
          if (temperatureDisplayUnits.Id == CelciusId)
          {
            CelciusConverter = null;
          }
          else
          {
            CelciusConverter = Celcius.GetConvertor(temperatureDisplayUnits.Name);
          }

          CurrentDisplayUnits[CelciusId] = CelciusConverter;
        }
      }
    }

    /// <summary>
    /// Falls back to the unit with this id when no display converter is set, and Find yields null
    /// if the id is not in UnitsList.
    /// </summary>
    public static Unit GetDisplayUnitsFor(int uoMId)
    {
      if (CurrentDisplayUnits.ContainsKey(uoMId))
      {
        var u = CurrentDisplayUnits[uoMId];

        if (u != null)
        {
          return u.TargetUnit;
        }
      }

      return units.UnitsList.Find(u => u.Id == uoMId);
    }

    /// <summary>
    /// Equal ids skip the lookup; otherwise LINQ First throws InvalidOperationException when the
    /// source unit has no converter to the target.
    /// </summary>
    public static double Convert(int fromUoMId, int toUoMId, double sourceValue)
    {
      if (fromUoMId == toUoMId) return sourceValue;
      var source = units[fromUoMId];
      return source.Convertors.First(c => c.TargetUnit.Id == toUoMId).Convert(sourceValue);
    }

    /// <summary>
    /// Unlike Convert, returns null instead of throwing when no converter to the target exists.
    /// </summary>
    public static UnitConversion FindConverter(int forUoMId, int toUoMId)
    {
      var source = units[forUoMId];
      return source.Convertors.FirstOrDefault(c => c.TargetUnit.Id == toUoMId);
    }
  }
}
