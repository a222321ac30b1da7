/*
 * Holds one parameter as strings and a flag, and each setter notifies bindings by passing
 * RaisePropertyChanged's callback to MutateVerbose. IsSelected has no field of its own: it reads
 * and writes ParamMandatory, so a change to the flag is announced under both names. Clone builds a
 * separate copy field by field.
 */
using System;
using System.ComponentModel;
using elios.Persist;

namespace MacroTrader.Domain
{
    /// <summary>
    /// One input parameter of an expert, a strategy or an action. IsSelected, the flag ticked in the
    /// expert's parameter grid, is ParamMandatory under the grid's name.
    /// </summary>
    public class ViewModelParams : INotifyPropertyChanged
    {
        /// <summary>
        /// Fields start as empty strings rather than null, so a parameter that was never set reads
        /// as empty text.
        /// </summary>
        string _param_type = "";
        string _param_name = "";
        bool _param_mandatory;
        string _param_nickname = "";
        string _param_tooltip = "";
        string _param_value = "";

        [Persist("ParamType", Ignore = false)]
        public string ParamType
        {
            get { return _param_type; }
            set { this.MutateVerbose(ref _param_type, value, RaisePropertyChanged()); }
        }

        [Persist("ParamName", Ignore = false)]
        public string ParamName
        {
            get { return _param_name; }
            set { this.MutateVerbose(ref _param_name, value, RaisePropertyChanged()); }
        }

        [Persist("ParamMandatory", Ignore = false)]
        public bool ParamMandatory
        {
            get { return _param_mandatory; }
            set
            {
                // An equal value returns here before anything is raised, so the IsSelected
                // notification below fires only on a real change.
                if (_param_mandatory == value) return;
                this.MutateVerbose(ref _param_mandatory, value, RaisePropertyChanged());
                // IsSelected only reads this flag, so a grid bound to IsSelected refreshes only
                // because this second event is raised by name.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        [Persist("ParamNickname", Ignore = false)]
        public string ParamNickname
        {
            get { return _param_nickname; }
            set { this.MutateVerbose(ref _param_nickname, value, RaisePropertyChanged()); }
        }

        [Persist("ParamTooltip", Ignore = false)]
        public string ParamTooltip
        {
            get { return _param_tooltip; }
            set { this.MutateVerbose(ref _param_tooltip, value, RaisePropertyChanged()); }
        }

        [Persist("ParamValue", Ignore = false)]
        public string ParamValue
        {
            get { return _param_value; }
            set { this.MutateVerbose(ref _param_value, value, RaisePropertyChanged()); }
        }

        /// <summary>
        /// The alias is kept out of the saved data because the same value is already stored as
        /// ParamMandatory.
        /// </summary>
        [Persist("IsSelected", Ignore = true)]
        public bool IsSelected
        {
            get { return ParamMandatory; }
            set { ParamMandatory = value; }
        }

        /// <summary>
        /// A copy with values of its own, so editing one never changes the other.
        /// </summary>
        public ViewModelParams Clone()
        {
            // The new object has no subscribers yet, so these initializer assignments notify no
            // one.
            return new ViewModelParams { ParamType = ParamType, ParamName = ParamName, ParamMandatory = ParamMandatory, ParamNickname = ParamNickname, ParamTooltip = ParamTooltip, ParamValue = ParamValue };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            // This builds a new delegate on each call. It reads the event when it runs, so it
            // reaches whatever handlers are subscribed at that moment and does nothing when there
            // are none.
            return args => PropertyChanged?.Invoke(this, args);
        }
    }
}
