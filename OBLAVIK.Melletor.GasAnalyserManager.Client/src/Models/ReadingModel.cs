/*
 * Wraps one gas-analyser reading for display, copying its instrument serial, timestamp, sample
 * point and site labels, and its values keyed by property name into bindable properties. Two
 * commands that take a window act on it: one writes the reading's latitude and longitude onto its
 * sample point through the service and broadcasts the updated sample point, the other opens a
 * dialog for choosing another sample point. A reassignment comes back as a messenger tuple that
 * only the reading with the matching id applies. CalculateDistanceError grades how far the
 * reading's position lies from its sample point's coordinates, using the haversine formula and two
 * distance thresholds.
 */
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader;
using Microsoft.Extensions.Logging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Views;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class ReadingModel : ModelBase
    {
        /// <summary>
        /// The underlying data object; OnUpdateReadingSP changes its SamplePointId, and
        /// UpdateLocation reads that id to choose which sample point to write.
        /// </summary>
        public OBLAVIK.Melletor.GasAnalyserManager.Data.Reading Reading { get; set; }
        public string SPLabel
        {
            get => spLabel; set => Set(() => SPLabel, ref spLabel, value);
        }
        public string SiteLabel
        {
            get => sitelabel; set => Set(() => SiteLabel, ref sitelabel, value);
        }
        public DateTime Time
        {
            get => time; set => Set(() => Time, ref time, value);
        }
        public string Instrument
        {
            get => instrument; set => Set(() => Instrument, ref instrument, value);
        }
        /// <summary>
        /// Keyed by property name; UpdateLocation and CalculateDistanceError both need "Latitude"
        /// and "Longitude" entries holding ChannelValue data.
        /// </summary>
        public ObservableDictionary<string, ReadingValueModel> Values { get; set; }
        public string DistanceError
        {
            get => distanceError; set => Set(() => DistanceError, ref distanceError, value);
        }
        public LocationConfidences LocationConfidence
        {
            get => locationConfidences; set => Set(() => LocationConfidence, ref locationConfidences, value);
        }
        public bool CanLocationUpdate
        {
            get => canLocationUpdate;
            set
            {
                Set(ref canLocationUpdate, value, false, nameof(CanLocationUpdate));
            }
        }
        public bool CanUpdateSP
        {
            get => canUpdateSP;
            set
            {
                Set(ref canUpdateSP, value, false, nameof(CanUpdateSP));
            }
        }
        private string spLabel, sitelabel, distanceError;
        private DateTime time;
        private string instrument;
        private LocationConfidences locationConfidences;
        private bool canLocationUpdate;
        private bool canUpdateSP;
        private RelayCommand<Window> updateLocationCommand;
        private RelayCommand<Window> updateReadingSPCommand;

        public RelayCommand<Window> UpdateLocationCommand
        {
            get
            {
                // Built on first access, so every binding reuses the same command instance.
                if (updateLocationCommand == null)
                    updateLocationCommand
                        = new RelayCommand<Window>(async w => await UpdateLocation(w), w => CanUpdateLocation(), false);
                return updateLocationCommand;
            }
        }

        /// <summary>
        /// Returns true unconditionally, so the command is enabled wherever it is bound.
        /// </summary>
        private bool CanUpdateLocation()
        {
            return true;
        }

        private async Task UpdateLocation(Window w)
        {
            try
            {
                // A missing key or a value that is not a ChannelValue throws here, and the catch
                // below reports it.
                double latitude = ((ChannelValue)Values["Latitude"].DataValue.Value).Number;
                double longitude = ((ChannelValue)Values["Longitude"].DataValue.Value).Number;

                GasAnalyserManagerService service = (GasAnalyserManagerService)App.ServiceProvider.GetService(typeof(GasAnalyserManagerService));

                OBLAVIK.Melletor.GasAnalyserManager.Data.SamplePoint sp = await service.GetSamplePointAsync(Reading.SamplePointId);

                // An existing latitude property is overwritten; if there is none, a Float property
                // is added so the sample point gains coordinates.
                var latPV = sp.PropertyList.Find(p => p.PropertyTypeId == PropertyTypeIds.Latitude);
                if (latPV == null)
                {
                    latPV = new SamplePointPropertyValue
                    { PropertyDataTypeId = PropertyDataType.Float, PropertyTypeId = PropertyTypeIds.Latitude };
                    sp.PropertyList.Add(latPV);
                }
                latPV.Value = latitude;
                var longPV = sp.PropertyList.Find(p => p.PropertyTypeId == PropertyTypeIds.Longitude);
                if (longPV == null)
                {
                    longPV = new SamplePointPropertyValue
                    { PropertyDataTypeId = PropertyDataType.Float, PropertyTypeId = PropertyTypeIds.Longitude };
                    sp.PropertyList.Add(longPV);
                }
                longPV.Value = longitude;

                // The sample point is saved before the message is sent, so listeners only hear
                // about a change that has been stored.
                await service.UpdateSamplePointAsync(sp);

                Messenger.Default.Send(new SamplePointUpdatedMessage(sp));
            }
            catch (Exception ex)
            {
                // Failures are not rethrown; they go out on the RecordException token instead.
                Messenger.Default.Send<Exception>(ex, MessengerTokens.RecordException);
            }

        }

        /// <summary>
        /// Degrees-to-radians factor: for example, 180 × _d2r = π.
        /// </summary>
        private double _d2r = (Math.PI / 180.0);
        public ReadingModel(OBLAVIK.Melletor.GasAnalyserManager.Data.Reading reading, ChannelCollection channels, int nospsid, UnitsOfMeasurement UoMF)
        {
            // True only when the reading's site id equals the nospsid argument;
            // CalculateDistanceError then skips the distance check.
            CanUpdateSP = reading.SiteId == nospsid;

            Reading = reading;
            Values = new ObservableDictionary<string, ReadingValueModel>();
            Instrument = reading.DownloadSession.InstrumentSerialNumber;
            Time = reading.TimeStamp;
            SPLabel = reading.SamplePointLabel;
            SiteLabel = reading.SiteLabel;

            foreach (var value in reading.Values)
            {
                // If two values share a property name, the later one replaces the earlier.
                Values[value.Property.Name] = new ReadingValueModel(value);
            }

            // The tuple carries the reading id, the new label and the new sample point id; every
            // ReadingModel receives every message, so OnUpdateReadingSP filters by id.
            Messenger.Default.Register<(long, string, int)>(this, MessengerTokens.UpdateReadingSP, (i) => OnUpdateReadingSP(i));
        }
        void OnUpdateReadingSP((long, string, int) i)
        {
            // Other readings ignore the message; only the reading it names updates both its label
            // and its SamplePointId.
            if (i.Item1 == Reading.Id)
            {
                SPLabel = i.Item2;
                Reading.SamplePointId = i.Item3;
            }
        }
        public RelayCommand<Window> UpdateReadingSPCommand
        {
            get
            {
                if (updateReadingSPCommand == null)
                    updateReadingSPCommand
                        = new RelayCommand<Window>(w => UpdateSP(w), false);
                return updateReadingSPCommand;
            }
        }

        private void UpdateSP(Window parentWindow)
        {
            // Top-level groups flagged IsNOID are left out; First throws if no group remains, and
            // the dialog's settings come from the first remaining group.
            var list = ((MainWindowViewModel)App.ServiceProvider.GetService(typeof(MainWindowViewModel))).TopLevelGroups.Where(x => !x.IsNOID).ToList();

            var vm = new UpdateReadingSPDialogVM((int)Reading.Id, list, list.First().Config.Settings);
            var dialog = new UpdateReadingSPDialog { DataContext = vm, Owner = parentWindow };
            dialog.ShowDialog();
        }

        internal void CalculateDistanceError(double goodDistance, double oKDistance, double? spLat, double? spLong)
        {
            // A reading at the nospsid site has no sample point to compare with, so location
            // updates are turned off and DistanceError keeps its old value.
            if (CanUpdateSP)
            {
                CanLocationUpdate = false;
                LocationConfidence = LocationConfidences.MasterUnknown;
                return;
            }

            try
            {

                double readingLatitude = ((ChannelValue)Values["Latitude"].DataValue.Value).Number;
                double readingLongitude = ((ChannelValue)Values["Longitude"].DataValue.Value).Number;

                // The sample point lacks a coordinate but the reading has one, so the reading's
                // position can be copied to it with UpdateLocationCommand.
                if (!CanUpdateSP && (!spLat.HasValue || !spLong.HasValue) && (readingLatitude != 0 || readingLongitude != 0))
                {
                    LocationConfidence = LocationConfidences.MasterUnknown;
                    CanLocationUpdate= true;
                    return;
                }

                // Out-of-range coordinates mark the reading Invalid; no distance is computed.
                if (readingLongitude < -180 || readingLongitude > 180 ||
                    readingLatitude < -90 || readingLatitude > 90)
                {
                    LocationConfidence = LocationConfidences.Invalid;
                    DistanceError = "(Error)";
                }
                else if (readingLatitude != 0 && readingLongitude != 0)
                {
                    // Both sample point values are present here, because a missing one with a
                    // non-zero reading returned above. Example with goodDistance 50 and oKDistance
                    // 200: 40 m gives Good, 120 m gives OK, and 500 m gives Poor. A distance equal
                    // to a threshold falls into the lower grade.
                    var distance = HaversineInM(readingLatitude, readingLongitude, spLat.GetValueOrDefault(), spLong.GetValueOrDefault());
                    DistanceError = distance.ToString();
                    if (distance < goodDistance)
                        LocationConfidence = LocationConfidences.Good;
                    else if (distance < oKDistance)
                        LocationConfidence = LocationConfidences.OK;
                    else
                        LocationConfidence = LocationConfidences.Poor;
                }
                else
                {
                    // A zero latitude or longitude is treated as "no position recorded".
                    LocationConfidence = LocationConfidences.ReadingUnknown;
                    DistanceError = null;
                }
                // This is reached only on the paths that do not return early; any exception, such
                // as a missing Latitude entry, is swallowed and leaves every property unchanged.
                RaisePropertyChanged(nameof(CalculateDistanceError));

            }
            catch (Exception)
            {
            }
        }

        private int HaversineInM(double lat1, double long1, double lat2, double long2)
        {
            // Truncates toward zero to whole metres: 0.0456 km gives 45 m.
            return (int)(1000d * HaversineInKM(lat1, long1, lat2, long2));
        }

        // Radius of the earth
        private const double _eQuatorialEarthRadius = 6378.137;

        /// <summary>
        /// Standard haversine. a is the squared half-chord, c is the central angle in radians, and
        /// d scales c by the equatorial radius in km. Example: points one degree of latitude apart
        /// on the same meridian give c ≈ 0.017453 and d ≈ 111.32 km.
        /// </summary>
        private double HaversineInKM(double lat1, double long1, double lat2, double long2)
        {
            double dlong = (long2 - long1) * _d2r;
            double dlat = (lat2 - lat1) * _d2r;
            double a = Math.Pow(Math.Sin(dlat / 2.0D), 2.0D) + Math.Cos(lat1 * _d2r) * Math.Cos(lat2 * _d2r) * Math.Pow(Math.Sin(dlong / 2.0D), 2.0D);
            double c = 2.0D * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0D - a));
            double d = _eQuatorialEarthRadius * c;

            return d;
        }
    }
}
