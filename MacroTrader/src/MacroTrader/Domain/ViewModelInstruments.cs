/*
 * Holds one symbol's figures as bindable text properties. The values stay strings as read, with no
 * parsing or range checks here. Each setter raises PropertyChanged through MutateVerbose, and only
 * when the text changes, compared ordinally and case-sensitively.
 */
using System;
using System.ComponentModel;
using elios.Persist;

namespace MacroTrader.Domain
{
    /// <summary>
    /// One symbol of a terminal, read from its SymbolList.xml. IsSelected offers it to the
    /// strategies; the row with InstrumentFilter set holds the place of the name filter box.
    /// </summary>
    public class ViewModelInstruments : INotifyPropertyChanged
    {
        /// <summary>
        /// Kept as text, so the same figure written another way, such as "0.1" after "0.10", counts
        /// as a change and raises PropertyChanged.
        /// </summary>
        string _instrument_name = "";
        string _instrument_pip_v = "";
        string _instrument_spread = "";
        string _instrument_margin = "";
        string _instrument_min_pos = "";
        string _instrument_digits = "";
        /// <summary>
        /// False by default, so every symbol row leaves it unset, and only the filter row's
        /// placeholder carries it.
        /// </summary>
        bool _instrument_filter;
        bool _is_selected;

        [Persist("InstrumentName", Ignore = false)]
        public string InstrumentName
        {
            get { return _instrument_name; }
            set { this.MutateVerbose(ref _instrument_name, value, RaisePropertyChanged()); }
        }

        [Persist("InstrumentPipV", Ignore = false)]
        public string InstrumentPipV
        {
            get { return _instrument_pip_v; }
            set { this.MutateVerbose(ref _instrument_pip_v, value, RaisePropertyChanged()); }
        }

        [Persist("InstrumentSpread", Ignore = false)]
        public string InstrumentSpread
        {
            get { return _instrument_spread; }
            set { this.MutateVerbose(ref _instrument_spread, value, RaisePropertyChanged()); }
        }

        [Persist("InstrumentMargin", Ignore = false)]
        public string InstrumentMargin
        {
            get { return _instrument_margin; }
            set { this.MutateVerbose(ref _instrument_margin, value, RaisePropertyChanged()); }
        }

        [Persist("InstrumentMinPos", Ignore = false)]
        public string InstrumentMinPos
        {
            get { return _instrument_min_pos; }
            set { this.MutateVerbose(ref _instrument_min_pos, value, RaisePropertyChanged()); }
        }

        [Persist("InstrumentDigits", Ignore = false)]
        public string InstrumentDigits
        {
            get { return _instrument_digits; }
            set { this.MutateVerbose(ref _instrument_digits, value, RaisePropertyChanged()); }
        }

        [Persist("InstrumentFilter", Ignore = false)]
        public bool InstrumentFilter
        {
            get { return _instrument_filter; }
            set { this.MutateVerbose(ref _instrument_filter, value, RaisePropertyChanged()); }
        }

        /// <summary>
        /// Unlike the IsSelected of the other view models, this one has Ignore = false, so the
        /// choice of symbols is stored with the other fields rather than rebuilt.
        /// </summary>
        [Persist("IsSelected", Ignore = false)]
        public bool IsSelected
        {
            get { return _is_selected; }
            set { this.MutateVerbose(ref _is_selected, value, RaisePropertyChanged()); }
        }

        /// <summary>
        /// Raised by each setter after the field is written, so a handler that reads the property
        /// sees the new value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A new delegate on each call. It looks up PropertyChanged only when invoked, so with no
        /// handler attached nothing happens.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }
    }
}
