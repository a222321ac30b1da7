using System;
using System.Collections.Generic;
using System.ComponentModel;
using elios.Persist;

namespace MacroTrader.Domain
{
    /// <summary>
    /// One action of an auto-trading rule: the expert, terminal, instrument and parameters of the
    /// strategy it creates, and whether that strategy is scheduled to load ("Load") or only shown.
    /// </summary>
    public class ViewModelActions : INotifyPropertyChanged
    {
        public delegate void onUpdateTerminalExpert(ViewModelActions action, string sUpdate);
        /// <summary>
        /// Set by the auto-trading sheet once the config is loaded; called when the terminal or the
        /// expert of an action changes from one set before.
        /// </summary>
        public static onUpdateTerminalExpert handlerUpdateTerminalExpert;

        ViewModelTerminals _action_terminal;
        ViewModelExperts _action_expert;
        int _action_id;
        ViewModelActionType _action_type;
        bool _action_last_row;
        string _action_instrument = "";
        List<ViewModelParams> _action_params = new List<ViewModelParams>();
        bool _is_selected;

        /// <summary>
        /// Counts one reference on the new terminal and releases the one on the terminal it replaces.
        /// </summary>
        [Persist("ActionTerminal", Ignore = false)]
        public ViewModelTerminals ActionTerminal
        {
            get { return _action_terminal; }
            set
            {
                ViewModelTerminals old = _action_terminal;
                if (old == value) return;
                if (old != null) old.TerminalRefs--;
                if (value != null) value.TerminalRefs++;
                this.MutateVerbose(ref _action_terminal, value, RaisePropertyChanged());
                if (old != null) handlerUpdateTerminalExpert?.Invoke(this, "ActionTerminal");
            }
        }

        [Persist("ActionExpert", Ignore = false)]
        public ViewModelExperts ActionExpert
        {
            get { return _action_expert; }
            set
            {
                ViewModelExperts old = _action_expert;
                if (old == value) return;
                if (old != null) old.ExpertRefs--;
                if (value != null) value.ExpertRefs++;
                this.MutateVerbose(ref _action_expert, value, RaisePropertyChanged());
                if (old != null) handlerUpdateTerminalExpert?.Invoke(this, "ActionExpert");
            }
        }

        [Persist("ActionID", Ignore = false)]
        public int ActionID
        {
            get { return _action_id; }
            set { this.MutateVerbose(ref _action_id, value, RaisePropertyChanged()); }
        }

        [Persist("ActionType", Ignore = false)]
        public ViewModelActionType ActionType
        {
            get { return _action_type; }
            set { this.MutateVerbose(ref _action_type, value, RaisePropertyChanged()); }
        }

        [Persist("ActionLastRow", Ignore = false)]
        public bool ActionLastRow
        {
            get { return _action_last_row; }
            set { this.MutateVerbose(ref _action_last_row, value, RaisePropertyChanged()); }
        }

        [Persist("ActionInstrument", Ignore = false)]
        public string ActionInstrument
        {
            get { return _action_instrument; }
            set { this.MutateVerbose(ref _action_instrument, value, RaisePropertyChanged()); }
        }

        [Persist("ActionParams", ChildName = "Param", Ignore = false)]
        public List<ViewModelParams> ActionParams
        {
            get { return _action_params; }
            set { this.MutateVerbose(ref _action_params, value, RaisePropertyChanged()); }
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

        public List<ViewModelParams> CloneParams()
        {
            return ActionParams.ConvertAll(x => x.Clone());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }
    }

    /// <summary>
    /// What an action does with its strategy: "Load" schedules it, "Display" only adds it.
    /// </summary>
    public class ViewModelActionType
    {
        private string _type_name = "";

        [Persist("Name", Ignore = false)]
        public string Name
        {
            get { return _type_name; }
            set
            {
                if (this._type_name != value)
                {
                    this._type_name = value;
                }
            }
        }
    }
}
