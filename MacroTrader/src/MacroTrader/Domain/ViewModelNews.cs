/*
 * Holds one news event as bindable properties, nearly all of them plain strings kept as the feed
 * gives them. Each setter raises PropertyChanged through MutateVerbose, and only when the text
 * changes. EvtShowAll and EvtParent are the only booleans, and EvtDispText is the one value built
 * here, from the time, country and name. Every property but EvtDispText has Ignore = false, so all
 * of the event's fields are stored with it.
 */
using System;
using System.ComponentModel;
using elios.Persist;

namespace MacroTrader.Domain
{
    /// <summary>
    /// One news event as the news feed gives it, with its time already in local time. EvtParent
    /// marks the first event of a date, shown as that date's header row.
    /// </summary>
    public class ViewModelNews : INotifyPropertyChanged
    {
        /// <summary>
        /// Each field starts as an empty string rather than null, so the getters and EvtDispText
        /// return null only if a setter was given null.
        /// </summary>
        string _evt_id = "";
        string _evt_report_id = "";
        string _evt_name = "";
        string _evt_country = "";
        /// <summary>
        /// Three trigger values, each with a percent field. Nothing here links a trigger to its
        /// percent or checks either of them.
        /// </summary>
        string _evt_trigger1 = "";
        string _evt_trigger2 = "";
        string _evt_trigger3 = "";
        string _evt_trigger1_percent = "";
        string _evt_trigger2_percent = "";
        string _evt_trigger3_percent = "";
        /// <summary>
        /// A second set of three triggers with percents, kept apart from the first. The same
        /// ordinal comparison applies, so "1.5" replacing "1.50" raises PropertyChanged.
        /// </summary>
        string _evt_alt_trigger1 = "";
        string _evt_alt_trigger2 = "";
        string _evt_alt_trigger3 = "";
        string _evt_alt_trigger1_percent = "";
        string _evt_alt_trigger2_percent = "";
        string _evt_alt_trigger3_percent = "";
        /// <summary>
        /// EvtTime and EvtDate are separate fields and are not kept in step with EvtDatetime here.
        /// </summary>
        string _evt_datetime = "";
        string _evt_time = "";
        string _evt_date = "";
        string _evt_date2 = "";
        string _evt_day_of_week = "";
        /// <summary>
        /// Held as text like the rest; nothing here counts or parses it.
        /// </summary>
        string _evt_date_count = "";
        string _evt_deviation = "";
        /// <summary>
        /// Flag-like values are strings too, so a caller testing them compares text. "True" and
        /// "true" are different values, and switching between them raises PropertyChanged.
        /// </summary>
        string _evt_signal_send = "";
        string _evt_hide = "";
        string _evt_auto_hide = "";
        string _evt_need_record = "";
        /// <summary>
        /// EvtPrior, EvtActual and EvtFCast stay text, so a blank or non-numeric entry is kept as
        /// given.
        /// </summary>
        string _evt_prior = "";
        string _evt_actual = "";
        string _evt_f_cast = "";
        string _evt_modif = "";
        string _evt_risk = "";
        string _evt_performance = "";
        string _evt_default_instrument = "";
        /// <summary>
        /// The only two boolean fields; both start false.
        /// </summary>
        bool _evt_show_all;
        bool _evt_parent;

        [Persist("EvtID", Ignore = false)]
        public string EvtID
        {
            get { return _evt_id; }
            // EqualityComparer<string>.Default compares ordinally and case-sensitively. Setting
            // the same id again raises nothing, while changing "a1" to "A1" does.
            set { this.MutateVerbose(ref _evt_id, value, RaisePropertyChanged()); }
        }

        [Persist("EvtReportID", Ignore = false)]
        public string EvtReportID
        {
            get { return _evt_report_id; }
            set { this.MutateVerbose(ref _evt_report_id, value, RaisePropertyChanged()); }
        }

        /// <summary>
        /// The last part of EvtDispText, so two events at the same time in the same country sort by
        /// name.
        /// </summary>
        [Persist("EvtName", Ignore = false)]
        public string EvtName
        {
            get { return _evt_name; }
            set { this.MutateVerbose(ref _evt_name, value, RaisePropertyChanged()); }
        }

        [Persist("EvtCountry", Ignore = false)]
        public string EvtCountry
        {
            get { return _evt_country; }
            set { this.MutateVerbose(ref _evt_country, value, RaisePropertyChanged()); }
        }

        [Persist("EvtTrigger1", Ignore = false)]
        public string EvtTrigger1
        {
            get { return _evt_trigger1; }
            set { this.MutateVerbose(ref _evt_trigger1, value, RaisePropertyChanged()); }
        }

        [Persist("EvtTrigger2", Ignore = false)]
        public string EvtTrigger2
        {
            get { return _evt_trigger2; }
            set { this.MutateVerbose(ref _evt_trigger2, value, RaisePropertyChanged()); }
        }

        [Persist("EvtTrigger3", Ignore = false)]
        public string EvtTrigger3
        {
            get { return _evt_trigger3; }
            set { this.MutateVerbose(ref _evt_trigger3, value, RaisePropertyChanged()); }
        }

        [Persist("EvtTrigger1Percent", Ignore = false)]
        public string EvtTrigger1Percent
        {
            get { return _evt_trigger1_percent; }
            set { this.MutateVerbose(ref _evt_trigger1_percent, value, RaisePropertyChanged()); }
        }

        [Persist("EvtTrigger2Percent", Ignore = false)]
        public string EvtTrigger2Percent
        {
            get { return _evt_trigger2_percent; }
            set { this.MutateVerbose(ref _evt_trigger2_percent, value, RaisePropertyChanged()); }
        }

        [Persist("EvtTrigger3Percent", Ignore = false)]
        public string EvtTrigger3Percent
        {
            get { return _evt_trigger3_percent; }
            set { this.MutateVerbose(ref _evt_trigger3_percent, value, RaisePropertyChanged()); }
        }

        [Persist("EvtAltTrigger1", Ignore = false)]
        public string EvtAltTrigger1
        {
            get { return _evt_alt_trigger1; }
            set { this.MutateVerbose(ref _evt_alt_trigger1, value, RaisePropertyChanged()); }
        }

        [Persist("EvtAltTrigger2", Ignore = false)]
        public string EvtAltTrigger2
        {
            get { return _evt_alt_trigger2; }
            set { this.MutateVerbose(ref _evt_alt_trigger2, value, RaisePropertyChanged()); }
        }

        [Persist("EvtAltTrigger3", Ignore = false)]
        public string EvtAltTrigger3
        {
            get { return _evt_alt_trigger3; }
            set { this.MutateVerbose(ref _evt_alt_trigger3, value, RaisePropertyChanged()); }
        }

        [Persist("EvtAltTrigger1Percent", Ignore = false)]
        public string EvtAltTrigger1Percent
        {
            get { return _evt_alt_trigger1_percent; }
            set { this.MutateVerbose(ref _evt_alt_trigger1_percent, value, RaisePropertyChanged()); }
        }

        [Persist("EvtAltTrigger2Percent", Ignore = false)]
        public string EvtAltTrigger2Percent
        {
            get { return _evt_alt_trigger2_percent; }
            set { this.MutateVerbose(ref _evt_alt_trigger2_percent, value, RaisePropertyChanged()); }
        }

        [Persist("EvtAltTrigger3Percent", Ignore = false)]
        public string EvtAltTrigger3Percent
        {
            get { return _evt_alt_trigger3_percent; }
            set { this.MutateVerbose(ref _evt_alt_trigger3_percent, value, RaisePropertyChanged()); }
        }

        /// <summary>
        /// Changing this raises PropertyChanged for EvtDatetime only. Nothing is raised for
        /// EvtDispText, even though it is read from this value.
        /// </summary>
        [Persist("EvtDatetime", Ignore = false)]
        public string EvtDatetime
        {
            get { return _evt_datetime; }
            set { this.MutateVerbose(ref _evt_datetime, value, RaisePropertyChanged()); }
        }

        [Persist("EvtTime", Ignore = false)]
        public string EvtTime
        {
            get { return _evt_time; }
            set { this.MutateVerbose(ref _evt_time, value, RaisePropertyChanged()); }
        }

        [Persist("EvtDate", Ignore = false)]
        public string EvtDate
        {
            get { return _evt_date; }
            set { this.MutateVerbose(ref _evt_date, value, RaisePropertyChanged()); }
        }

        [Persist("EvtDate2", Ignore = false)]
        public string EvtDate2
        {
            get { return _evt_date2; }
            set { this.MutateVerbose(ref _evt_date2, value, RaisePropertyChanged()); }
        }

        [Persist("EvtDayOfWeek", Ignore = false)]
        public string EvtDayOfWeek
        {
            get { return _evt_day_of_week; }
            set { this.MutateVerbose(ref _evt_day_of_week, value, RaisePropertyChanged()); }
        }

        [Persist("EvtDateCount", Ignore = false)]
        public string EvtDateCount
        {
            get { return _evt_date_count; }
            set { this.MutateVerbose(ref _evt_date_count, value, RaisePropertyChanged()); }
        }

        [Persist("EvtDeviation", Ignore = false)]
        public string EvtDeviation
        {
            get { return _evt_deviation; }
            set { this.MutateVerbose(ref _evt_deviation, value, RaisePropertyChanged()); }
        }

        [Persist("EvtSignalSend", Ignore = false)]
        public string EvtSignalSend
        {
            get { return _evt_signal_send; }
            set { this.MutateVerbose(ref _evt_signal_send, value, RaisePropertyChanged()); }
        }

        [Persist("EvtHide", Ignore = false)]
        public string EvtHide
        {
            get { return _evt_hide; }
            set { this.MutateVerbose(ref _evt_hide, value, RaisePropertyChanged()); }
        }

        [Persist("EvtAutoHide", Ignore = false)]
        public string EvtAutoHide
        {
            get { return _evt_auto_hide; }
            set { this.MutateVerbose(ref _evt_auto_hide, value, RaisePropertyChanged()); }
        }

        [Persist("EvtNeedRecord", Ignore = false)]
        public string EvtNeedRecord
        {
            get { return _evt_need_record; }
            set { this.MutateVerbose(ref _evt_need_record, value, RaisePropertyChanged()); }
        }

        [Persist("EvtPrior", Ignore = false)]
        public string EvtPrior
        {
            get { return _evt_prior; }
            set { this.MutateVerbose(ref _evt_prior, value, RaisePropertyChanged()); }
        }

        [Persist("EvtActual", Ignore = false)]
        public string EvtActual
        {
            get { return _evt_actual; }
            set { this.MutateVerbose(ref _evt_actual, value, RaisePropertyChanged()); }
        }

        [Persist("EvtFCast", Ignore = false)]
        public string EvtFCast
        {
            get { return _evt_f_cast; }
            set { this.MutateVerbose(ref _evt_f_cast, value, RaisePropertyChanged()); }
        }

        [Persist("EvtModif", Ignore = false)]
        public string EvtModif
        {
            get { return _evt_modif; }
            set { this.MutateVerbose(ref _evt_modif, value, RaisePropertyChanged()); }
        }

        [Persist("EvtRisk", Ignore = false)]
        public string EvtRisk
        {
            get { return _evt_risk; }
            set { this.MutateVerbose(ref _evt_risk, value, RaisePropertyChanged()); }
        }

        [Persist("EvtPerformance", Ignore = false)]
        public string EvtPerformance
        {
            get { return _evt_performance; }
            set { this.MutateVerbose(ref _evt_performance, value, RaisePropertyChanged()); }
        }

        [Persist("EvtDefaultInstrument", Ignore = false)]
        public string EvtDefaultInstrument
        {
            get { return _evt_default_instrument; }
            set { this.MutateVerbose(ref _evt_default_instrument, value, RaisePropertyChanged()); }
        }

        [Persist("EvtShowAll", Ignore = false)]
        public bool EvtShowAll
        {
            get { return _evt_show_all; }
            set { this.MutateVerbose(ref _evt_show_all, value, RaisePropertyChanged()); }
        }

        /// <summary>
        /// Nothing here stops more than one event of a date from having it set; the
        /// one-header-per-date rule is kept by whatever builds the list.
        /// </summary>
        [Persist("EvtParent", Ignore = false)]
        public bool EvtParent
        {
            get { return _evt_parent; }
            set { this.MutateVerbose(ref _evt_parent, value, RaisePropertyChanged()); }
        }

        /// <summary>
        /// One text per event, which its strategies are grouped under and sorted by: the time first,
        /// so String.Compare orders the groups by time, then the country and the name.
        /// </summary>
        [Persist("EvtDispText", Ignore = true)]
        public string EvtDispText
        {
            // Joined with single spaces and no trimming. Example: time "08:30", country "US" and
            // name "GDP" give "08:30 US GDP", and an empty time leaves a leading space. It has no
            // setter and raises nothing of its own, so a view bound to it is not told when the
            // time, country or name changes.
            get { return EvtDatetime + " " + EvtCountry + " " + EvtName; }
        }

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
