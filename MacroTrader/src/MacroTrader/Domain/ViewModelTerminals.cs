/*
 * Models one terminal row: its paths, symbol prefix and suffix, version, account figures, status
 * codes and list of instruments. Each setter notifies bindings through MutateVerbose.
 * TerminalStatusCode also raises TerminalStatusText, which is computed from that code.
 * TerminalRefs is changed from outside by the strategy's terminal setter and marked Ignore, so it
 * is not saved. The instrument list has no setter; AddInstrumentAt inserts into it, and
 * SelectAllTerminalInstruments toggles selection across a list it is given.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using elios.Persist;
using JalsaTra;

namespace MacroTrader.Domain
{
    /// <summary>
    /// One MetaTrader terminal: its executable, data folder and version, the account and status
    /// read every second, and its instruments. TerminalRefs counts the strategies and auto-trading
    /// actions that use it; it is rebuilt when the config loads, so it is not saved.
    /// </summary>
    public class ViewModelTerminals : INotifyPropertyChanged
    {
        int _terminal_id;
        string _terminal_name = "";
        string _terminal_file = "";
        string _terminal_data_path = "";
        string _terminal_symbol_default = "";
        string _terminal_prefix = "";
        string _terminal_suffix = "";
        int _terminal_version;
        string _terminal_balance = "";
        string _terminal_equity = "";
        bool _terminal_last_row;
        /// <summary>
        /// The status codes start at their _NO values and are marked Ignore, so a loaded terminal
        /// begins in those states until something sets them.
        /// </summary>
        UserStatusCode _terminal_status_install = UserStatusCode.TERMINAL_INSTALLED_NO;
        UserStatusCode _terminal_status_run = UserStatusCode.TERMINAL_RUN_NO;
        UserStatusCode _terminal_status_code = UserStatusCode.TERMINAL_MM_RUN_NO;
        /// <summary>
        /// This is zero until strategies point at the terminal; StrategyTerminal adds one per new
        /// link and removes one per released link.
        /// </summary>
        int _terminal_refs;
        bool _is_selected;
        /// <summary>
        /// This tracks the last state applied by SelectAllTerminalInstruments, not whether every
        /// instrument is actually selected.
        /// </summary>
        bool _isAllItemsInstruments;
        /// <summary>
        /// The list is created with the object and never replaced, since TerminalInstruments has no
        /// setter; only its contents change.
        /// </summary>
        List<ViewModelInstruments> _terminal_instruments = new List<ViewModelInstruments>();

        [Persist("TerminalID", Ignore = false)]
        public int TerminalID
        {
            get { return _terminal_id; }
            set { this.MutateVerbose(ref _terminal_id, value, RaisePropertyChanged()); }
        }

        [Persist("TerminalName", Ignore = false)]
        public string TerminalName
        {
            get { return _terminal_name; }
            set { this.MutateVerbose(ref _terminal_name, value, RaisePropertyChanged()); }
        }

        [Persist("TerminalFile", Ignore = false)]
        public string TerminalFile
        {
            get { return _terminal_file; }
            set { this.MutateVerbose(ref _terminal_file, value, RaisePropertyChanged()); }
        }

        [Persist("TerminalDataPath", Ignore = false)]
        public string TerminalDataPath
        {
            get { return _terminal_data_path; }
            set { this.MutateVerbose(ref _terminal_data_path, value, RaisePropertyChanged()); }
        }

        [Persist("TerminalSymbolDefault", Ignore = false)]
        public string TerminalSymbolDefault
        {
            get { return _terminal_symbol_default; }
            set { this.MutateVerbose(ref _terminal_symbol_default, value, RaisePropertyChanged()); }
        }

        [Persist("TerminalPrefix", Ignore = false)]
        public string TerminalPrefix
        {
            get { return _terminal_prefix; }
            set { this.MutateVerbose(ref _terminal_prefix, value, RaisePropertyChanged()); }
        }

        [Persist("TerminalSuffix", Ignore = false)]
        public string TerminalSuffix
        {
            get { return _terminal_suffix; }
            set { this.MutateVerbose(ref _terminal_suffix, value, RaisePropertyChanged()); }
        }

        [Persist("TerminalVersion", Ignore = false)]
        public int TerminalVersion
        {
            get { return _terminal_version; }
            set { this.MutateVerbose(ref _terminal_version, value, RaisePropertyChanged()); }
        }

        [Persist("TerminalBalance", Ignore = false)]
        public string TerminalBalance
        {
            get { return _terminal_balance; }
            set { this.MutateVerbose(ref _terminal_balance, value, RaisePropertyChanged()); }
        }

        [Persist("TerminalEquity", Ignore = false)]
        public string TerminalEquity
        {
            get { return _terminal_equity; }
            set { this.MutateVerbose(ref _terminal_equity, value, RaisePropertyChanged()); }
        }

        [Persist("TerminalLastRow", Ignore = false)]
        public bool TerminalLastRow
        {
            get { return _terminal_last_row; }
            set { this.MutateVerbose(ref _terminal_last_row, value, RaisePropertyChanged()); }
        }

        [Persist("TerminalStatusInstall", Ignore = true)]
        public UserStatusCode TerminalStatusInstall
        {
            get { return _terminal_status_install; }
            set { this.MutateVerbose(ref _terminal_status_install, value, RaisePropertyChanged()); }
        }

        [Persist("TerminalStatusRun", Ignore = true)]
        public UserStatusCode TerminalStatusRun
        {
            get { return _terminal_status_run; }
            set { this.MutateVerbose(ref _terminal_status_run, value, RaisePropertyChanged()); }
        }

        [Persist("TerminalStatusCode", Ignore = true)]
        public UserStatusCode TerminalStatusCode
        {
            get { return _terminal_status_code; }
            set
            {
                // An equal code returns early, so TerminalStatusText is not raised without a
                // change.
                if (_terminal_status_code == value) return;
                this.MutateVerbose(ref _terminal_status_code, value, RaisePropertyChanged());
                RaisePropertyChanged()(new PropertyChangedEventArgs("TerminalStatusText"));
            }
        }

        [Persist("TerminalStatusText", Ignore = true)]
        public string TerminalStatusText
        {
            // DateTime.MaxValue is the value strategies use for no scheduled load, so here the
            // text depends on the code alone.
            get { return Global.GetStatusDef(TerminalStatusCode, DateTime.MaxValue).text; }
        }

        [Persist("TerminalRefs", Ignore = true)]
        public int TerminalRefs
        {
            get { return _terminal_refs; }
            // The value is whatever the paired increments and decrements in the strategy setters
            // leave: each link adds one and each release removes one.
            set { this.MutateVerbose(ref _terminal_refs, value, RaisePropertyChanged()); }
        }

        [Persist("IsSelected", Ignore = true)]
        public bool IsSelected
        {
            get { return _is_selected; }
            set { this.MutateVerbose(ref _is_selected, value, RaisePropertyChanged()); }
        }

        [Persist("isAllItemsInstruments", Ignore = true)]
        public bool isAllItemsInstruments
        {
            get { return _isAllItemsInstruments; }
            set { this.MutateVerbose(ref _isAllItemsInstruments, value, RaisePropertyChanged()); }
        }

        [Persist("TerminalInstruments", ChildName = "Instrument", Ignore = false)]
        public List<ViewModelInstruments> TerminalInstruments
        {
            // Callers get the live list. Changes made to it raise nothing unless they go through
            // AddInstrumentAt with bNotify set.
            get { return _terminal_instruments; }
        }

        public void setSelected(bool bSelected)
        {
            IsSelected = bSelected;
        }

        /// <summary>
        /// The header box has no binding, so each call flips this terminal's flag and applies it to
        /// every instrument; the filter row stays as it is.
        /// </summary>
        public void SelectAllTerminalInstruments(List<ViewModelInstruments> items)
        {
            // The flag is flipped before the loop. Starting from false, three normal rows and one
            // filter row end with the three selected and the filter row untouched; the next call
            // deselects them.
            isAllItemsInstruments = !isAllItemsInstruments;
            foreach (ViewModelInstruments item in items)
            {
                // The items argument need not be this terminal's own list; whichever list is
                // passed is the one changed.
                if (!item.InstrumentFilter) item.IsSelected = isAllItemsInstruments;
            }
        }

        /// <summary>
        /// An index past the end appends.
        /// </summary>
        public void AddInstrumentAt(ViewModelInstruments instrument, int nIndex, bool bNotify)
        {
            // Math.Min clamps only the upper end: with 3 instruments, index 7 inserts at 3. A
            // negative index reaches List.Insert unchanged, which throws
            // ArgumentOutOfRangeException.
            _terminal_instruments.Insert(Math.Min(nIndex, _terminal_instruments.Count), instrument);
            // With bNotify false, a caller can insert many instruments and raise
            // TerminalInstruments once at the end. The event is needed because the list is changed
            // in place.
            if (bNotify) RaisePropertyChanged()(new PropertyChangedEventArgs("TerminalInstruments"));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            // A fresh delegate is made on each call and reads the event when invoked, so it is a
            // no-op when nothing is subscribed.
            return args => PropertyChanged?.Invoke(this, args);
        }
    }
}
