/*
 * Generates a batch of sample point IDs from a label mask in which '#' marks a digit position and
 * '@' marks a capital-letter position, each filled from a start value and an end value. Editing
 * the mask or either value re-queries the Preview command's CanExecute, which runs Validate and
 * records errors through the ModelBase error collection. Preview then runs CreateID, which counts
 * from start to end like an odometer into IDList. Create sends the group id, a copy of IDList and
 * the single model's Value over the messenger, then closes the dialog. The constructor sets the
 * profile's HideID to true, and Create, Cancel and NextTab set it back to false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Views;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class MultiSPDialogVM : ModelBase
    {
        /// <summary>
        /// Each '#' in the mask takes one digit from the start and end values.
        /// </summary>
        private const char NumberWildcard = '#';
        /// <summary>
        /// Each '@' takes one capital letter A–Z.
        /// </summary>
        private const char LetterWildCard = '@';
        /// <summary>
        /// labelRegex allows '.', but Validate rejects any mask containing it, so it never reaches
        /// CreateID.
        /// </summary>
        private const char EmptyWildcard = '.';

        /// <summary>
        /// ':' follows '9' and '[' follows 'Z' in character order, so incrementing a position past
        /// its top value yields these, and CreateID treats them as a carry.
        /// </summary>
        private const char CharAfterNine = ':';
        private const char CharAfterZ = '[';

        /// <summary>
        /// Sent back with the generated IDs when the batch is created.
        /// </summary>
        private int GroupId;
        private string oglabelMask;
        /// <summary>
        /// Built in the constructor: uppercase letters, digits, '.', '@' and '#', from one
        /// character up to the original mask length; empty when no mask was given.
        /// </summary>
        private string labelRegex;
        /// <summary>
        /// Start and end values must be non-empty runs of uppercase letters and digits.
        /// </summary>
        private string valuesRegex;
        private int maxsize;

        private string labelMask;
        public string LabelMask
        {
            get => labelMask;
            set
            {
                Set(() => LabelMask, ref labelMask, value);
                // Re-runs CanCreateIDs, and through it Validate, so errors refresh on every edit.
                Preview.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The mask given at construction; Validate uses it as a regex pattern that the edited mask
        /// must match.
        /// </summary>
        public string OgLabelMask { get => oglabelMask; private set => Set(() => OgLabelMask, ref oglabelMask, value); }

        private string startValue;
        /// <summary>
        /// Fills the wildcards of the first ID; its length must equal the mask's wildcard count.
        /// </summary>
        public string StartValue
        {
            get => startValue;
            set
            {
                Set(() => StartValue, ref startValue, value);
                Preview.RaiseCanExecuteChanged();
            }
        }

        private string endValue;
        /// <summary>
        /// Fills the wildcards of the last ID; it has the same length as StartValue and is not
        /// ordinally lower.
        /// </summary>
        public string EndValue
        {
            get => endValue;
            set
            {
                Set(() => EndValue, ref endValue, value);
                Preview.RaiseCanExecuteChanged();
            }
        }

        private bool focusLabel;
        public bool FocusLabel
        { 
            get => focusLabel;
            set => Set(() => FocusLabel, ref focusLabel, value);
        }

        private string navToolTip;
        /// <summary>
        /// Names the other tab, the one NextTab switches to.
        /// </summary>
        public string NavToolTip
        {
            get => navToolTip;
            set => Set(() => NavToolTip, ref navToolTip, value);
        }

        private bool isValuesTAB;
        public bool IsValuesTAB
        {
            get => isValuesTAB;
            set => Set(() => IsValuesTAB, ref isValuesTAB, value);
        }

        private object currentTab;
        /// <summary>
        /// Tab values are the strings "CREATION" and "VALUES"; a non-string value makes the casts
        /// below throw.
        /// </summary>
        public object CurrentTab
        {
            get => currentTab;
            set
            {
                Set(ref currentTab, value);
                if ((string)value == "CREATION")
                {
                    NavToolTip = "Values";
                    IsValuesTAB = true;
                }
                if ((string)value == "VALUES")
                {
                    NavToolTip = "ID Creation";
                    IsValuesTAB = false;
                }
            }
        }

        public ObservableCollection<SamplePointViewModel> Model { get; set; }

        /// <summary>
        /// Only enabled when Validate passes; running it rebuilds IDList.
        /// </summary>
        public RelayCommand Preview => previewCommand ?? (previewCommand = new RelayCommand(() => CreateID(), () => CanCreateIDs()));
        private RelayCommand previewCommand;

        public RelayCommand NextTab => nextTab ?? (nextTab = new RelayCommand(OnNextTab));
        private RelayCommand nextTab;

        public RelayCommand Create => createCommand ?? (createCommand = new RelayCommand(OnCreate));
        private RelayCommand createCommand;
        /// <summary>
        /// The IDList is copied into a new list, so later changes to the dialog's collection do not
        /// reach the receiver; Model always holds the one item added in the constructor.
        /// </summary>
        private void OnCreate()
        {
            SPP.HideID = false;
            Messenger.Default.Send((GroupId, new List<string>(IDList), Model.First().Value), MessengerTokens.CreateSPBatch);
            // True tells the listener that the dialog closed with a batch created.
            Messenger.Default.Send(true, MessengerTokens.CloseMultiSPDialog);
        }

        /// <summary>
        /// Switches between the two tabs; CurrentTab's setter then updates the tooltip and
        /// IsValuesTAB.
        /// </summary>
        private void OnNextTab()
        {
            if (SPP != null)
            {
                SPP.HideID = false;
            }
            if ((string)CurrentTab == "VALUES")
            {
                CurrentTab = "CREATION";
            }
            else
            {
                CurrentTab = "VALUES";
            }
        }

        public RelayCommand Cancel => cancelCommand ?? (cancelCommand = new RelayCommand(OnCancel));
        private RelayCommand cancelCommand;

        public RelayCommand Help => helpCommand ?? (helpCommand = new RelayCommand(OnHelp));
        private RelayCommand helpCommand;

        public SamplePointProfileModel SPP { get; set; }
        /// <summary>
        /// Shows the profile's ID again and closes the dialog with false, so nothing is created.
        /// </summary>
        private void OnCancel()
        {
            if (SPP != null)
            {
                SPP.HideID = false;
            }
            Messenger.Default.Send(false, MessengerTokens.CloseMultiSPDialog);
        }

        private void OnHelp()
        {
            new SamplePointMasksHelp().ShowDialog();
        }

        public ObservableCollection<string> IDList { get; set; }
        /// <summary>
        /// The passed model is marked selected and becomes the only item in Model; the profile's ID
        /// stays hidden until Create, Cancel or NextTab sets HideID back to false.
        /// </summary>
        public MultiSPDialogVM(int groupid, string labelmask, int size, SamplePointViewModel model, SamplePointProfileModel spp)
        {
            GroupId = groupid;
            Model = new ObservableCollection<SamplePointViewModel>();
            maxsize = size;
            model.IsSelected = true;
            Model.Add(model);

            Messenger.Default.Send(groupid, MessengerTokens.SPLoaded);
            spp.HideID = true;
            SPP = spp;

            // For example, a 4-character mask gives "^[A-Z0-9.@#]{1,4}$", so an edited mask may be
            // shorter than the original but never longer.
            this.labelRegex = labelmask != null ? "^[A-Z0-9.@#]{1," + labelmask.Length.ToString() + "}$" : "";
            this.valuesRegex = "^[A-Z0-9]+$";


            this.StartValue = "";
            this.EndValue = "";
            this.LabelMask = labelmask;
            this.OgLabelMask = labelmask;
            this.IDList = new ObservableCollection<string>();
            this.FocusLabel = true;
            this.CurrentTab = "CREATION";
        }

        /// <summary>
        /// IsValid comes from ModelBase and reflects the errors Validate has just recorded.
        /// </summary>
        private bool CanCreateIDs()
        {
            Validate();
            return IsValid;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: no spaces, at least one wildcard, a
        /// match with the original mask, no '.', then value format, lengths, ordering and the
        /// character class at each position. Each failure adds an error and raises Errors and
        /// HasErrors so the view refreshes.
        /// </summary>
        private void Validate()
        {
            ClearErrors();
            if (LabelMask != null && LabelMask.Contains(' '))
            {
                AddError(nameof(LabelMask), Resources.MaskShouldNotContainSpacesErrorLabel);
                RaisePropertyChanged(nameof(Errors));
                RaisePropertyChanged(nameof(HasErrors));
                return;
            }
            if (string.IsNullOrWhiteSpace(LabelMask) || (!LabelMask.Contains(LetterWildCard) && !LabelMask.Contains(NumberWildcard)))
            {
                AddError(nameof(LabelMask), Resources.MaskShouldContainWildcardText);
                RaisePropertyChanged(nameof(Errors));
                RaisePropertyChanged(nameof(HasErrors));
                return;
            }

            var builderStart = new StringBuilder(LabelMask.Length, LabelMask.Length);
            var builderEnd = new StringBuilder(LabelMask.Length, LabelMask.Length);
            builderStart.Append(LabelMask);
            builderEnd.Append(LabelMask);

            if (!string.IsNullOrWhiteSpace(OgLabelMask))
            {
                // OgLabelMask is used as a regex, where '.' matches any character. With an
                // original of "SP...", the edit "SP#" is padded to "SP#  " and matches, while a
                // changed prefix such as "XP#" does not.
                if (!Regex.IsMatch(LabelMask, labelRegex) || !Regex.IsMatch(LabelMask.PadRight(OgLabelMask.Length, ' '), OgLabelMask))
                {
                    AddError(nameof(LabelMask), string.Format(Resources.MaskShouldMatchAndContainWildcardText, OgLabelMask));
                    RaisePropertyChanged(nameof(Errors));
                    RaisePropertyChanged(nameof(HasErrors));
                    return;
                }
            }
            if (!string.IsNullOrWhiteSpace(OgLabelMask) && LabelMask.Contains(EmptyWildcard))
            {
                AddError(nameof(LabelMask), string.Format(Resources.MaskShouldMatchAndContainWildcardText, OgLabelMask));
                RaisePropertyChanged(nameof(Errors));
                RaisePropertyChanged(nameof(HasErrors));
                return;
            }
            RemoveError(nameof(LabelMask));
            RaisePropertyChanged(nameof(Errors));
            RaisePropertyChanged(nameof(HasErrors));

            // A null or empty StartValue fails here; the constructor sets it to "" for that
            // reason.
            if (!Regex.IsMatch(StartValue, valuesRegex))
            {
                AddError(nameof(StartValue), Resources.ProvideValidStartValueText);
                RaisePropertyChanged(nameof(Errors));
                RaisePropertyChanged(nameof(HasErrors));
                return;
            }
            // Counts the wildcard positions that the values fill.
            var length = this.LabelMask.Count(c => (c == NumberWildcard || c == LetterWildCard));
            if (this.StartValue.Length != length)
            {
                AddError(nameof(StartValue), Resources.StartAndEndLenMustMatchWildcardLenText);
                RaisePropertyChanged(nameof(Errors));
                RaisePropertyChanged(nameof(HasErrors));
                return;
            }
            if (this.StartValue.Length != this.EndValue.Length)
            {
                AddError(nameof(EndValue), Resources.EndLenMustMatchStartLenText);
                RaisePropertyChanged(nameof(Errors));
                RaisePropertyChanged(nameof(HasErrors));
                return;
            }
            if (!Regex.IsMatch(EndValue, valuesRegex))
            {
                AddError(nameof(EndValue), Resources.ProvideValidEndValueText);
                RaisePropertyChanged(nameof(Errors));
                RaisePropertyChanged(nameof(HasErrors));
                return;
            }
            if (this.EndValue.Length != length)
            {
                AddError(nameof(EndValue), Resources.StartAndEndLenMustMatchWildcardLenText);
                RaisePropertyChanged(nameof(Errors));
                RaisePropertyChanged(nameof(HasErrors));
                return;
            }

            // Both values have the same length and the same character class at each position, so
            // an ordinal comparison orders them as IDs; "1A5" to "2B0" passes, and equal values
            // give a single ID.
            if (string.Compare(StartValue, EndValue, StringComparison.Ordinal) > 0)
            {
                AddError(nameof(StartValue), Resources.EndMustHigherThanStartText);
                RaisePropertyChanged(nameof(Errors));
                RaisePropertyChanged(nameof(HasErrors));
                return;
            }

            // index moves through the values one step per wildcard, so value character n fills the
            // n-th wildcard of the mask.
            int index = 0;
            for (int i = 0; i < LabelMask.Length; i++)
            {
                if (LabelMask[i] == EmptyWildcard)
                {
                    AddError(nameof(LabelMask), Resources.MaskShouldContainWildcardText);
                    RaisePropertyChanged(nameof(Errors));
                    RaisePropertyChanged(nameof(HasErrors));
                    return;
                }
                if (index > StartValue.Length || index > StartValue.Length)
                {
                    AddError(nameof(StartValue), Resources.StartAndEndLenMustMatchWildcardLenText);
                    AddError(nameof(EndValue), Resources.StartAndEndLenMustMatchWildcardLenText);
                    RaisePropertyChanged(nameof(Errors));
                    RaisePropertyChanged(nameof(HasErrors));
                    return;
                }
                // '#' positions need a digit in both values.
                if (LabelMask[i] == NumberWildcard)
                {
                    if (index < StartValue.Length && !char.IsDigit(StartValue[index]))
                    {
                        AddError(nameof(StartValue), Resources.OnlyDigitsCanBeUsedText);
                        RaisePropertyChanged(nameof(Errors));
                        RaisePropertyChanged(nameof(HasErrors));
                        return;
                    }
                    if (index < EndValue.Length && !char.IsDigit(EndValue[index]))
                    {
                        AddError(nameof(EndValue), Resources.OnlyDigitsCanBeUsedText);
                        RaisePropertyChanged(nameof(Errors));
                        RaisePropertyChanged(nameof(HasErrors));
                        return;
                    }
                }
                // '@' positions need an A–Z letter in both values.
                if (LabelMask[i] == LetterWildCard)
                {
                    if (index < StartValue.Length && !CheckIsSutableLetter(StartValue[index]))
                    {
                        AddError(nameof(StartValue), Resources.OnlyLettersCanBeUsedText);
                        RaisePropertyChanged(nameof(Errors));
                        RaisePropertyChanged(nameof(HasErrors));
                        return;
                    }
                    if (index < EndValue.Length && !CheckIsSutableLetter(EndValue[index]))
                    {
                        AddError(nameof(EndValue), Resources.OnlyLettersCanBeUsedText);
                        RaisePropertyChanged(nameof(Errors));
                        RaisePropertyChanged(nameof(HasErrors));
                        return;
                    }
                }

                if (LabelMask[i] == LetterWildCard || LabelMask[i] == NumberWildcard)
                {
                    if (index >= StartValue.Length)
                    {
                        AddError(nameof(StartValue), Resources.StartAndEndLenMustMatchWildcardLenText);
                        RaisePropertyChanged(nameof(Errors));
                        RaisePropertyChanged(nameof(HasErrors));
                        return;
                    }
                    builderStart[i] = StartValue[index];
                    if (index >= StartValue.Length)
                    {
                        AddError(nameof(EndValue), Resources.StartAndEndLenMustMatchWildcardLenText);
                        RaisePropertyChanged(nameof(Errors));
                        RaisePropertyChanged(nameof(HasErrors));
                        return;
                    }
                    builderEnd[i] = EndValue[index++];
                }
            }

            RemoveError(nameof(StartValue));
            RemoveError(nameof(EndValue));
            RaisePropertyChanged(nameof(Errors));
            RaisePropertyChanged(nameof(HasErrors));
        }

        /// <summary>
        /// Only ASCII capitals pass; char.IsLetter alone would also accept lowercase and letters
        /// from other scripts.
        /// </summary>
        private bool CheckIsSutableLetter(char ch)
        {
            return (char.IsLetter(ch) && (ch >= 'A' && ch <= 'Z'));
        }

        /// <summary>
        /// Copies the value characters into the mask's wildcard positions, then increments the
        /// start from its rightmost wildcard until it equals the end. With mask "P#@", start "1Y"
        /// and end "2A", it yields P1Y, P1Z, then 'Z' becomes '[', so that position resets to 'A'
        /// and carries into '1', giving P2A.
        /// </summary>
        public void CreateID()
        {
            if(IsValid)
            {
                // Capacity and maximum capacity both equal the mask length, so the builders hold
                // exactly one ID.
                var builderStart = new StringBuilder(LabelMask.Length, LabelMask.Length);
                var builderEnd = new StringBuilder(LabelMask.Length, LabelMask.Length);
                IDList.Clear();
                builderStart.Append(LabelMask);
                builderEnd.Append(LabelMask);
                var index = 0;
                for (var i=0; i < LabelMask.Length; i++)
                {
                    if (LabelMask[i] == LetterWildCard || LabelMask[i] == NumberWildcard)
                    {
                        builderStart[i] = StartValue[index];
                        builderEnd[i] = EndValue[index++];
                    }
                }
                // The rightmost wildcard is the least significant position, where each step
                // starts.
                var position = LabelMask.LastIndexOfAny(new[] { NumberWildcard, LetterWildCard });

                // Caps the loop at 998 iterations, so at most 999 IDs are produced even for a very
                // wide range.
                int cycleindex = 0; // needed for protection from cycle
                int lastindex = position;
                while (cycleindex++ < 998 && lastindex >= 0 && builderStart.ToString() != builderEnd.ToString())
                {
                    IDList.Add(builderStart.ToString());
                    lastindex = position;
                    builderStart[lastindex]++;
                    var mask = lastindex;
                    while(mask >= 0)
                    {
                        if (LabelMask[mask] == LetterWildCard)
                        {
                            // A letter past 'Z' resets to 'A'. The scan then skips literal mask
                            // characters to the next wildcard on the left and increments it;
                            // continue re-checks that position for its own carry.
                            if (builderStart[mask] == CharAfterZ)
                            {
                                builderStart[mask] = 'A';
                                mask--;
                                while (mask >= 0 && LabelMask[mask] != LetterWildCard && LabelMask[mask] != NumberWildcard)
                                {
                                    mask--;
                                }
                                // A carry past the leftmost wildcard is dropped.
                                if (mask == -1)
                                {
                                    break;
                                }
                                builderStart[mask]++;
                                continue;
                            }
                        } else if (LabelMask[mask] == NumberWildcard)
                        {
                            // A digit past '9' resets to '0' and carries left in the same way.
                            if (builderStart[mask] == CharAfterNine)
                            {
                                builderStart[mask] = '0';
                                mask--;
                                while (mask >= 0 && LabelMask[mask] != LetterWildCard && LabelMask[mask] != NumberWildcard)
                                {
                                    mask--;
                                }
                                if (mask == -1)
                                {
                                    break;
                                }
                                builderStart[mask]++;
                                continue;
                            }
                        }
                        // No carry at this position, so the positions to the left stay unchanged
                        // and the scan runs down to -1.
                        mask--;
                    }
                }
                // Adds the end value, or the value reached when the cap stopped the loop; when
                // start equals end it is the only ID.
                IDList.Add(builderStart.ToString());
            }
        }
    }
}
