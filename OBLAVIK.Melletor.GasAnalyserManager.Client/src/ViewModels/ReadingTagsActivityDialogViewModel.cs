/*
 * Lets a user tag downloaded readings from one chosen day and site. The constructor groups
 * readings into per-day lists, fills the day, site and tag choices, and then registers for
 * messenger notifications. Changing the selected day or site reruns ReadingsToTag, which
 * recomputes ReadingsIds and the status Message. Save sends a ReadingTagActivity over the
 * messenger. A later SaveTagActivityComplete message reports the outcome back through Message.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class ReadingTagsActivityDialogViewModel : ViewModelBase
    {
        public ObservableCollection<TagTopLevelOption> Sites { get; set; }

        private TagTopLevelOption selectedSite;
        public TagTopLevelOption SelectedSite
        {
            get => selectedSite;
            set
            {
                // Recompute the readings to tag after the new value is stored, so the filter uses
                // this site.
                Set(() => SelectedSite, ref selectedSite, value);
                ReadingsToTag();
            }
        }

        public ObservableCollection<DateTime> Days { get; set; }

        private DateTime selectedDay;
        public DateTime SelectedDay
        {
            get => selectedDay;
            set
            {
                // As with SelectedSite, the stored day drives the next ReadingsToTag lookup in
                // Readings.
                Set(() => SelectedDay, ref selectedDay, value);
                ReadingsToTag();
            }
        }

        public ObservableCollection<ReadingTagModel> Tags { get; set; }

        /// <summary>
        /// Ids of readings on SelectedDay whose SiteId matches SelectedSite; ReadingsToTag rebuilds
        /// this list.
        /// </summary>
        private List<long> ReadingsIds;

        /// <summary>
        /// Readings keyed by calendar date (time part dropped); each key comes from Days.
        /// </summary>
        private Dictionary<DateTime, List<Reading>> Readings;

        private RelayCommand _save;
        public RelayCommand Save
        {
            get
            {
                // The command is created once, on first access, and then reused.
                if (_save == null)
                {
                    _save = new RelayCommand(() =>
                    {
                        OnSave();
                    }, () => CanSave());
                }
                return _save;
            }
        }
        private bool CanSave()
        {
            // True only when every tag model is ReadyToSave; an empty Tags collection also returns
            // true.
            return !this.Tags.Any(x => !x.ReadyToSave);
        }

        private RelayCommand _close;
        public RelayCommand Close
        {
            get
            {
                if (_close == null)
                {
                    _close = new RelayCommand(() =>
                    {
                        OnClose();
                    });
                }
                return _close;
            }
        }

        private string message;
        public string Message
        {
            get => message;
            set
            {
                Set(() => Message, ref message, value);
            }
        }



        private void OnSave()
        {
            ReadingTagActivity activity = new ReadingTagActivity()
            {
                TimeStamp = DateTime.Now,
                SiteId = SelectedSite.Id,
                TaggedReadingsIds = this.ReadingsIds,
                Tags = new List<ReadingTag>()
            };

            foreach (var model in Tags)
            {
                // Only answered, valid tags go into the activity; the others are left out without
                // any error.
                if (model.Answer != null && model.IsValid)
                {
                    activity.Tags.Add(model.Tag);
                }
            }

            // The result returns asynchronously on SaveTagActivityComplete, which
            // OnSaveTagActivityComplete handles.
            Messenger.Default.Send(activity, MessengerTokens.SaveTagActivity);
        }

        private void OnClose()
        {
            Messenger.Default.Send<bool>(true, MessengerTokens.CloseReadingTagsDialog);
        }

        public ReadingTagsActivityDialogViewModel(ReadingSet downloadedReadings, ReadingTagTypeCollection tagTypes, List<TagTopLevelOption> sites)
        {
            Days = new ObservableCollection<DateTime>();
            Sites = new ObservableCollection<TagTopLevelOption>();
            Tags = new ObservableCollection<ReadingTagModel>();

            Readings = new Dictionary<DateTime, List<Reading>>();

            // First() and Last() below need at least one reading here, or they throw.
            var downloadedReadingsOrder = downloadedReadings.Readings.Where(x => x.TimeStamp != null).OrderBy(x => x.TimeStamp).ToList();

            foreach (var day in Helpers.DateTimeUtils.GetDaysFromTimespan(downloadedReadingsOrder.First().TimeStamp, downloadedReadingsOrder.Last().TimeStamp))
            {
                Days.Add(day);
                Readings.Add(day, new List<Reading>());
            }

            foreach (var reading in downloadedReadings.Readings)
            {
                // A reading stamped 14:30 on a given day lands in that day's list through
                // TimeStamp.Date.
                Readings[reading.TimeStamp.Date].Add(reading);
            }

            // Sites is still empty at this point, so SelectedSite is null and ReadingsToTag skips
            // its work.
            SelectedDay = Days.First();
            foreach (var site in sites)
            {
                this.Sites.Add(site);                
            }
            // Now that the day is already set, this triggers the first real ReadingsToTag.
            SelectedSite = this.Sites.First();

            UnitsOfMeasurement uoms = UnitsOfMeasurement.Load();
            foreach (var tagType in tagTypes)
            {
                // A UoM of 0 gives an empty symbol; any other value indexes the loaded units.
                string uomSymb = tagType.UoM == 0 ? "" : uoms[(int)tagType.UoM].PrintSymbol;
                Tags.Add(new ReadingTagModel(tagType, uomSymb));
            }

            ReadingsToTag();

            // Any tag answer change makes Save re-query CanSave; the string payload is ignored.
            Messenger.Default.Register<string>(this, MessengerTokens.TagAnswerUpdated, (i) => { this.Save.RaiseCanExecuteChanged(); });

            Messenger.Default.Register<OBLAVIK.Melletor.GasAnalyserManager.Data.RequestResult>(this, MessengerTokens.SaveTagActivityComplete, (i) =>
            {
                OnSaveTagActivityComplete(i);
            });
        }

        private void OnSaveTagActivityComplete(OBLAVIK.Melletor.GasAnalyserManager.Data.RequestResult i)
        {
            // A Value above zero counts as success; otherwise the result's Message is shown.
            if(i.Value > 0)
            {
                this.Message = $"{this.ReadingsIds.Count} readings have been succesfully tagged";
            }
            else
            {
                this.Message = " Error while tagging readings : " + i.Message;
            }
        }

        private void ReadingsToTag()
        {
            // Skipped while no site is selected, which happens during construction.
            if(this.SelectedSite != null)
            {
                this.ReadingsIds = this.Readings[this.SelectedDay].Where(x => x.SiteId == this.SelectedSite.Id).Select(x => x.Id).ToList();
                this.Message = $"{this.ReadingsIds.Count} readings will be tagged"; 
            }            
        }
    }
}
