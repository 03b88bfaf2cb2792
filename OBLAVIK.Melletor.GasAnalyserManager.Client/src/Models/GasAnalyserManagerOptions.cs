/*
 * Selection filters for data-logger instruments, their channels and each channel's reading types,
 * kept in step through the default MVVM Light messenger. Each InstrumentChannelFilter builds one
 * ChannelReadingTypeFilter per supported reading type, and both kinds listen on shared tokens. A
 * channel's selection is pushed down to its reading types, and a reading type's change makes its
 * channel recompute whether any reading type is still selected. An instrument-wide message sets
 * every filter with that serial. Messages are matched by serial and channel name, and the
 * inherited isLocalFilterUpdate flag decides whether a change to IsSelected is broadcast.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;


namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class BasicDLFilter : Helpers.ModelBase
    {
        string _serial;
        public string _name;

        public string Serial
        {
            set
            {
                this.Set(() => Serial, ref this._serial, value);
            }

            get { return _serial; }
        }

        public string Name
        {
            set
            {
                this.Set(() => Name, ref this._name, value);
            }

            get
            {
                return _name;
            }
        }

        /// <summary>
        /// IsSelected setters broadcast only while this is true. It stays false during
        /// construction, and each message handler clears it around its work, so a change made in
        /// response to a message is not sent out again and cannot bounce back and forth between
        /// channel and reading-type filters.
        /// </summary>
        internal bool isLocalFilterUpdate;


        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Used for Data Loggers
    /// </summary>
    public class InstrumentChannelFilter : BasicDLFilter
    {
        public Data.ReadingProperty Property { get; private set; }
        public Instruments.Communications.Channel Channel { get; set; }
        public List<ChannelReadingTypeFilter> ReadingTypes { get; set; }
        SelectedAxis _axis;
        bool _selected;
        public SelectedAxis Axis { set { this.Set(() => Axis, ref this._axis, value); } get { return _axis; } }
        /// <summary>
        /// Used only for Instrument Channels that have no reading types
        /// </summary>
        public bool ChannelOnly { get; set; }
        Data.ChannelReadingTypes supportedReadingTypes;
        public bool IsSelected
        {
            set
            {
                this.Set(() => IsSelected, ref this._selected, value);
                // When the flag is set, a channel-only filter also announces its serial on
                // SelectDLFilter. Every channel filter sends (Serial, Name, value) on
                // SelectDLCHFilter, and its reading-type filters with the same serial and channel
                // name copy that value.
                bool caller = !isLocalFilterUpdate;
                
                if (!caller)
                {
                    if (ChannelOnly)
                    {
                        GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(Serial, Helpers.MessengerTokens.SelectDLFilter);
                    }

                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send((Serial, Name, value), Helpers.MessengerTokens.SelectDLCHFilter);
                }
            }

            get
            {
                return _selected;
            }
        }

        public InstrumentChannelFilter(string serial, Instruments.Communications.Channel ch, bool showreadingtypes, bool selected = false, Data.ChannelReadingTypes supportedReadingTypes = default)
        {
            // ChannelOnly is the inverse of showreadingtypes, and ReadingTypes is left null when
            // it is true.
            ChannelOnly = !showreadingtypes;
            if (showreadingtypes)
            {
                ReadingTypes = new List<ChannelReadingTypeFilter>();

                // One reading-type filter is added per flag present, in the order Filtered,
                // FactoryLinear, UserLinear, AgentLinear, and Raw is never added here. For
                // example, Filtered|UserLinear on channel "CO" gives "CO Filt" then "CO User".
                if(supportedReadingTypes.HasFlag(Data.ChannelReadingTypes.Filtered))
                {
                    ReadingTypes.Add(new ChannelReadingTypeFilter(serial, ch.Name, Data.ChannelReadingTypes.Filtered));
                }
                if (supportedReadingTypes.HasFlag(Data.ChannelReadingTypes.FactoryLinear))
                {
                    ReadingTypes.Add(new ChannelReadingTypeFilter(serial, ch.Name, Data.ChannelReadingTypes.FactoryLinear));
                }
                if (supportedReadingTypes.HasFlag(Data.ChannelReadingTypes.UserLinear))
                {
                    ReadingTypes.Add(new ChannelReadingTypeFilter(serial, ch.Name, Data.ChannelReadingTypes.UserLinear));
                }
                if (supportedReadingTypes.HasFlag(Data.ChannelReadingTypes.AgentLinear))
                {
                    ReadingTypes.Add(new ChannelReadingTypeFilter(serial, ch.Name, Data.ChannelReadingTypes.AgentLinear));
                }

            }

            Property = new Data.ReadingProperty()
            {
                Name = ch.Name,
                UoMName = ch.DisplayUoM.Name,
                UoMId = ch.DisplayUoM.Id,
                ChannelId = ch.Id,
                PropertyType = Data.ReadingPropertyTypes.Channel
            };

            Serial = serial;
            Channel = ch;
            Name = ch.Name;
            // The flag is still false at this point, so the initial selection is stored without
            // sending any message.
            IsSelected = selected;
            Axis = SelectedAxis.Axis1;
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<(string serial, bool selected)>(this, Helpers.MessengerTokens.SelectDLInstrumentFilter, (i) => OnSelectInstrumentFilter(i));
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<(string serial, string chName)>(this, Helpers.MessengerTokens.SelectDLRTFilter, (i) => OnDLRTFilterChanged(i));
            // Broadcasting is enabled only after registration, so later changes made outside the
            // handlers are announced.
            isLocalFilterUpdate = true;
        }

        void OnSelectInstrumentFilter((string serial, bool selected) i)
        {
            // The flag is cleared so the copied selection is not re-broadcast, then restored.
            // Filters with a different serial ignore the message.
            isLocalFilterUpdate = false;
            if (Serial == i.serial)
            {
                IsSelected = i.selected;

            }
            isLocalFilterUpdate = true;
        }
        void OnDLRTFilterChanged((string serial, string name) i)
        {
            isLocalFilterUpdate = false;
            if (Serial == i.serial && Name == i.name)
            {
                // The channel counts as selected while any of its reading types is selected, so
                // deselecting the last selected one clears the channel.
                IsSelected = this.ReadingTypes.Any(x => x.IsSelected);
            }
            isLocalFilterUpdate = true;
        }
    }

    public class ChannelReadingTypeFilter : BasicDLFilter
    {
        /// <summary>
        /// Holds the plain channel name used to match messages, because Name gets a reading-type
        /// suffix.
        /// </summary>
        string channelname;

        bool _selected;
        SelectedAxis _axis;

        public bool IsSelected
        {
            set
            {
                this.Set(() => IsSelected, ref this._selected, value);
                bool caller = !isLocalFilterUpdate;
                // Outside handlers and construction, a change tells the owning channel filter,
                // matched by serial and channel name on SelectDLRTFilter, to recompute its
                // selection. It also announces the serial on SelectDLFilter.
                if (!caller)
                {
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send((Serial, channelname), Helpers.MessengerTokens.SelectDLRTFilter);
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(Serial, Helpers.MessengerTokens.SelectDLFilter);
                }
            }

            get
            {
                return _selected;
            }
        }
        public SelectedAxis Axis { set { this.Set(() => Axis, ref this._axis, value); } get { return _axis; } }

        public Data.ChannelReadingTypes ReadingType { get; }


        public ChannelReadingTypeFilter(string serial, string channel, Data.ChannelReadingTypes type)
        {
            channelname = channel;
            Name = channel;
            Serial = serial;
            IsSelected = false;
            ReadingType = type;
            // Name becomes the channel name plus a short suffix, so channel "CO2" with
            // FactoryLinear gives "CO2 Factory". An unlisted type leaves the name unchanged.
            switch (type)
            {
                case Data.ChannelReadingTypes.Raw:
                    Name += " Raw";
                    break;
                case Data.ChannelReadingTypes.Filtered:
                    Name += " Filt";
                    break;
                case Data.ChannelReadingTypes.UserLinear:
                    Name += " User";
                    break;
                case Data.ChannelReadingTypes.AgentLinear:
                    Name += " Agent";
                    break;
                case Data.ChannelReadingTypes.FactoryLinear:
                    Name += " Factory";
                    break;
                default:
                    break;
            }


            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<(string serial, bool selected)>(this, Helpers.MessengerTokens.SelectDLInstrumentFilter, (i) => OnSelectInstrumentFilter(i));
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<(string serial, string chName, bool selected)>(this, Helpers.MessengerTokens.SelectDLCHFilter, (i) => OnSelectCHFilter(i));
            isLocalFilterUpdate = true;
        }

        void OnSelectInstrumentFilter((string serial, bool selected) i)
        {
            isLocalFilterUpdate = false;
            if (Serial == i.serial)
            {
                IsSelected = i.selected;

            }
            isLocalFilterUpdate = true;
        }
        void OnSelectCHFilter((string serial, string chName, bool selected) i)
        {
            isLocalFilterUpdate = false;
            if (Serial == i.serial && channelname == i.chName)
            {
                IsSelected = i.selected;
                // Sent explicitly because the flag is cleared here, so the setter above will not
                // send it.
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(Serial, Helpers.MessengerTokens.SelectDLFilter);
            }
            isLocalFilterUpdate = true;
        }
    }
}
