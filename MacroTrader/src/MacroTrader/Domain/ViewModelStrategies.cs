/*
 * Models one row of the strategies sheet: references to a terminal, an expert and a news event,
 * plus the parameter list and the run status. The terminal and expert setters keep the reference
 * counts on those objects in step. After a replacement they call the static
 * handlerUpdateTerminalExpert, so the sheet must assign it for replacements to be reported.
 * StrategyScheduled and StrategyStatusCode both feed the computed StrategyStatusText, and each
 * raises a change for it. Every instance takes a process-wide unique number when it is created.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using elios.Persist;
using JalsaTra;

namespace MacroTrader.Domain
{
    /// <summary>
    /// One strategy: an expert run on a terminal's instrument for a news event. Rows with ID -1 are
    /// the event's header row and its "Add strategy" row. StrategyScheduled stays at
    /// DateTime.MaxValue while no load is scheduled.
    /// </summary>
    public class ViewModelStrategies : INotifyPropertyChanged
    {
        /// <summary>
        /// The delegate receives the strategy that changed and the name of the property, which is
        /// either "StrategyTerminal" or "StrategyExpert".
        /// </summary>
        public delegate void onUpdateTerminalExpert(ViewModelStrategies strategy, string sUpdate);
        /// <summary>
        /// Set by the strategies sheet once the config is loaded; called when the terminal or the
        /// expert of a strategy changes from one set before.
        /// </summary>
        public static onUpdateTerminalExpert handlerUpdateTerminalExpert;

        /// <summary>
        /// This counter is shared by all instances. Interlocked.Increment gives rows built on
        /// different threads distinct numbers, starting at 1 for the first row.
        /// </summary>
        private static int nUniqueCount = 0;
        /// <summary>
        /// The number is assigned once by the field initializer and is readonly afterwards. It is
        /// not persisted, so a reloaded row gets a new number.
        /// </summary>
        readonly int _strategy_unique = Interlocked.Increment(ref nUniqueCount);
        ViewModelTerminals _strategy_terminal;
        ViewModelExperts _strategy_expert;
        int _strategy_id;
        string _strategy_name = "";
        ViewModelNews _strategy_news;
        string _strategy_instrument = "";
        List<ViewModelParams> _strategy_params = new List<ViewModelParams>();
        bool _strategy_last_row;
        bool _strategy_news_parent;
        int _strategy_source_id = -1;
        /// <summary>
        /// MaxValue is the "no load scheduled" value that StrategyStatusText passes on to
        /// Global.GetStatusDef.
        /// </summary>
        DateTime _strategy_scheduled = DateTime.MaxValue;
        string _strategy_chart_id = "";
        UserStatusCode _strategy_status_run = UserStatusCode.STRATEGY_RUN_NO;
        UserStatusCode _strategy_status_code = UserStatusCode.STRATEGY_RUN_NO;
        UserStatusCode _strategy_status_reverse = UserStatusCode.STRATEGY_REVERSE_NO;
        bool _is_selected;

        /// <summary>
        /// Differs for every row, placeholders included, so a row is found again by it.
        /// </summary>
        [Persist("StrategyUnique", Ignore = true)]
        public int StrategyUnique
        {
            get { return _strategy_unique; }
        }

        /// <summary>
        /// Counts one reference on the new terminal and releases the one on the terminal it replaces.
        /// </summary>
        [Persist("StrategyTerminal", Ignore = false)]
        public ViewModelTerminals StrategyTerminal
        {
            get { return _strategy_terminal; }
            set
            {
                ViewModelTerminals old = _strategy_terminal;
                // Assigning the current terminal again returns here, so the same link is never
                // counted twice.
                if (old == value) return;
                // Counts move before the field changes. For example, moving a strategy from
                // terminal A (2 refs) to B (0 refs) leaves A at 1 and B at 1, while setting null
                // only releases A.
                if (old != null) old.TerminalRefs--;
                if (value != null) value.TerminalRefs++;
                this.MutateVerbose(ref _strategy_terminal, value, RaisePropertyChanged());
                // The handler fires only when a terminal was set before, so a first assignment
                // reports nothing; clearing to null does report.
                if (old != null) handlerUpdateTerminalExpert?.Invoke(this, "StrategyTerminal");
            }
        }

        [Persist("StrategyExpert", Ignore = false)]
        public ViewModelExperts StrategyExpert
        {
            get { return _strategy_expert; }
            set
            {
                ViewModelExperts old = _strategy_expert;
                if (old == value) return;
                // The counting matches the terminal setter: the expert being left loses one
                // ExpertRefs and the new one gains one, and the handler is called only when an
                // expert was set before.
                if (old != null) old.ExpertRefs--;
                if (value != null) value.ExpertRefs++;
                this.MutateVerbose(ref _strategy_expert, value, RaisePropertyChanged());
                if (old != null) handlerUpdateTerminalExpert?.Invoke(this, "StrategyExpert");
            }
        }

        [Persist("StrategyID", Ignore = false)]
        public int StrategyID
        {
            get { return _strategy_id; }
            set { this.MutateVerbose(ref _strategy_id, value, RaisePropertyChanged()); }
        }

        [Persist("StrategyName", Ignore = false)]
        public string StrategyName
        {
            get { return _strategy_name; }
            set { this.MutateVerbose(ref _strategy_name, value, RaisePropertyChanged()); }
        }

        [Persist("StrategyNews", Ignore = false)]
        public ViewModelNews StrategyNews
        {
            get { return _strategy_news; }
            set { this.MutateVerbose(ref _strategy_news, value, RaisePropertyChanged()); }
        }

        [Persist("StrategyInstrument", Ignore = false)]
        public string StrategyInstrument
        {
            get { return _strategy_instrument; }
            set { this.MutateVerbose(ref _strategy_instrument, value, RaisePropertyChanged()); }
        }

        /// <summary>
        /// This setter replaces the whole list. Additions through AddParams change the list in
        /// place and raise no event.
        /// </summary>
        [Persist("StrategyParams", ChildName = "Param", Ignore = false)]
        public List<ViewModelParams> StrategyParams
        {
            get { return _strategy_params; }
            set { this.MutateVerbose(ref _strategy_params, value, RaisePropertyChanged()); }
        }

        [Persist("StrategyLastRow", Ignore = false)]
        public bool StrategyLastRow
        {
            get { return _strategy_last_row; }
            set { this.MutateVerbose(ref _strategy_last_row, value, RaisePropertyChanged()); }
        }

        [Persist("StrategyNewsParent", Ignore = false)]
        public bool StrategyNewsParent
        {
            get { return _strategy_news_parent; }
            set { this.MutateVerbose(ref _strategy_news_parent, value, RaisePropertyChanged()); }
        }

        [Persist("StrategySourceId", Ignore = false)]
        public int StrategySourceId
        {
            get { return _strategy_source_id; }
            set { this.MutateVerbose(ref _strategy_source_id, value, RaisePropertyChanged()); }
        }

        [Persist("StrategyScheduled", Ignore = false)]
        public DateTime StrategyScheduled
        {
            get { return _strategy_scheduled; }
            set
            {
                // An unchanged time returns early, so StrategyStatusText is raised again only on
                // an actual change.
                if (_strategy_scheduled == value) return;
                this.MutateVerbose(ref _strategy_scheduled, value, RaisePropertyChanged());
                // StrategyStatusText has no setter, so bindings learn its new value only through
                // this named event.
                RaisePropertyChanged()(new PropertyChangedEventArgs("StrategyStatusText"));
            }
        }

        [Persist("StrategyChartId", Ignore = false)]
        public string StrategyChartId
        {
            get { return _strategy_chart_id; }
            set { this.MutateVerbose(ref _strategy_chart_id, value, RaisePropertyChanged()); }
        }

        [Persist("StrategyStatusRun", Ignore = true)]
        public UserStatusCode StrategyStatusRun
        {
            get { return _strategy_status_run; }
            set { this.MutateVerbose(ref _strategy_status_run, value, RaisePropertyChanged()); }
        }

        [Persist("StrategyStatusCode", Ignore = true)]
        public UserStatusCode StrategyStatusCode
        {
            get { return _strategy_status_code; }
            set
            {
                if (_strategy_status_code == value) return;
                this.MutateVerbose(ref _strategy_status_code, value, RaisePropertyChanged());
                // The text depends on both this code and StrategyScheduled, so each of the two
                // setters raises it.
                RaisePropertyChanged()(new PropertyChangedEventArgs("StrategyStatusText"));
            }
        }

        /// <summary>
        /// The status column's text, from Global's table; an unloaded strategy with a load time
        /// shows "Scheduled".
        /// </summary>
        [Persist("StrategyStatusText", Ignore = true)]
        public string StrategyStatusText
        {
            get { return Global.GetStatusDef(StrategyStatusCode, StrategyScheduled).text; }
        }

        [Persist("StrategyStatusReverse", Ignore = true)]
        public UserStatusCode StrategyStatusReverse
        {
            get { return _strategy_status_reverse; }
            set { this.MutateVerbose(ref _strategy_status_reverse, value, RaisePropertyChanged()); }
        }

        [Persist("IsSelected", Ignore = true)]
        public bool IsSelected
        {
            get { return _is_selected; }
            set { this.MutateVerbose(ref _is_selected, value, RaisePropertyChanged()); }
        }

        public void setSelected(bool bSelected)
        {
            IsSelected = bSelected;
        }

        public void AddParams(ViewModelParams param)
        {
            // This appends with no notification, and List<T>.Add accepts duplicates and null.
            StrategyParams.Add(param);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }
    }
}
