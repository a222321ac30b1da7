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

    /// <summary>
    /// Each news download and config load makes new objects, so a country equals another of the
    /// same name; the grid's combo finds a condition's country among them by it.
    /// </summary>
    public class ViewModelConditionCountry : ViewModelConditionField
    {
        public override bool Equals(object obj)
        {
            return obj is ViewModelConditionCountry other && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Name);
        }
    }

    /// <summary>
    /// An event of the feed's summary, with the country it belongs to. It equals another of the
    /// same name and country.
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

        public override bool Equals(object obj)
        {
            return obj is ViewModelConditionEvent other && other.Name == Name && other.Country == Country;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Name, Country);
        }
    }
}
