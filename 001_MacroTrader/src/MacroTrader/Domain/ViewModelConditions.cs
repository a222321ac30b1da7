using System;
using System.ComponentModel;
using elios.Persist;

namespace MacroTrader.Domain
{
    /// <summary>
    /// One condition of an auto-trading rule: the country and, when set, the event a news item must
    /// have.
    /// </summary>
    public class ViewModelConditions : INotifyPropertyChanged
    {
        int _condition_id;
        ViewModelConditionCountry _condition_country;
        ViewModelConditionEvent _condition_event;
        bool _is_selected;

        [Persist("ConditionID", Ignore = false)]
        public int ConditionID
        {
            get { return _condition_id; }
            set { this.MutateVerbose(ref _condition_id, value, RaisePropertyChanged()); }
        }

        [Persist("ConditionCountry", Ignore = false)]
        public ViewModelConditionCountry ConditionCountry
        {
            get { return _condition_country; }
            set { this.MutateVerbose(ref _condition_country, value, RaisePropertyChanged()); }
        }

        [Persist("ConditionEvent", Ignore = false)]
        public ViewModelConditionEvent ConditionEvent
        {
            get { return _condition_event; }
            set { this.MutateVerbose(ref _condition_event, value, RaisePropertyChanged()); }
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

        public event PropertyChangedEventHandler PropertyChanged;

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }
    }

    public class ViewModelConditionCountry : ViewModelConditionField
    {
    }

    /// <summary>
    /// An event of the feed's summary, with the country it belongs to.
    /// </summary>
    public class ViewModelConditionEvent : ViewModelConditionField
    {
        private string _field_country = "";

        [Persist("Country", Ignore = false)]
        public string Country
        {
            get { return _field_country; }
            set
            {
                if (this._field_country != value)
                {
                    this._field_country = value;
                }
            }
        }
    }
}
