/*
 * Holds one row of the open-positions grid: a reference to the owning terminal, plus the ticket,
 * prices, size and profit figures kept as strings. Each setter notifies bindings through
 * MutateVerbose and RaisePropertyChanged. Stop loss and take profit come in pairs. The Real
 * properties hold the terminal's figures and copy them into the shown ones each time they are set,
 * while the shown ones can also be set on their own. PositionUpdated, PositionInUpdate and
 * IsSelected are working state marked Ignore and left out of the saved data.
 */
using System;
using System.ComponentModel;
using elios.Persist;

namespace MacroTrader.Domain
{
    /// <summary>
    /// One open position of a terminal, read from its PositionList.xml every second.
    /// PositionStopLoss and PositionTakeProfit are what the cells show: the terminal's values,
    /// except while the user edits one.
    /// </summary>
    public class ViewModelPositions : INotifyPropertyChanged
    {
        /// <summary>
        /// This holds a reference to the terminal row the position belongs to, and it is persisted
        /// along with the rest.
        /// </summary>
        ViewModelTerminals _position_terminal;
        /// <summary>
        /// Figures are held as text and start empty, so a newly created row has empty strings
        /// rather than null or zero.
        /// </summary>
        string _position_ticket = "";
        string _position_time = "";
        string _position_type = "";
        string _position_size = "";
        string _position_symbol = "";
        string _position_price = "";
        string _position_stop_loss = "";
        string _position_take_profit = "";
        string _position_pips = "";
        string _position_profit = "";
        string _position_price_cur = "";
        string _position_point = "";
        string _position_ea = "";
        string _position_sp_size = "";
        /// <summary>
        /// This is the one numeric field among the row's values; it starts at zero and, like the
        /// other Ignore fields, is never restored from saved data.
        /// </summary>
        int _position_updated;
        string _position_in_update = "";
        bool _is_selected;
        /// <summary>
        /// These back the terminal's own stop loss and take profit. The shown values above can
        /// differ from them between readings.
        /// </summary>
        string _position_stop_loss_real = "";
        string _position_take_profit_real = "";

        [Persist("PositionTerminal", Ignore = false)]
        public ViewModelTerminals PositionTerminal
        {
            get { return _position_terminal; }
            set { this.MutateVerbose(ref _position_terminal, value, RaisePropertyChanged()); }
        }

        [Persist("PositionTicket", Ignore = false)]
        public string PositionTicket
        {
            get { return _position_ticket; }
            set { this.MutateVerbose(ref _position_ticket, value, RaisePropertyChanged()); }
        }

        [Persist("PositionTime", Ignore = false)]
        public string PositionTime
        {
            get { return _position_time; }
            set { this.MutateVerbose(ref _position_time, value, RaisePropertyChanged()); }
        }

        [Persist("PositionType", Ignore = false)]
        public string PositionType
        {
            get { return _position_type; }
            set { this.MutateVerbose(ref _position_type, value, RaisePropertyChanged()); }
        }

        [Persist("PositionSize", Ignore = false)]
        public string PositionSize
        {
            get { return _position_size; }
            set { this.MutateVerbose(ref _position_size, value, RaisePropertyChanged()); }
        }

        [Persist("PositionSymbol", Ignore = false)]
        public string PositionSymbol
        {
            get { return _position_symbol; }
            set { this.MutateVerbose(ref _position_symbol, value, RaisePropertyChanged()); }
        }

        [Persist("PositionPrice", Ignore = false)]
        public string PositionPrice
        {
            get { return _position_price; }
            set { this.MutateVerbose(ref _position_price, value, RaisePropertyChanged()); }
        }

        /// <summary>
        /// A cell edit sets this property directly, and every PositionStopLossReal assignment
        /// overwrites it, so an edit lasts only until the next reading.
        /// </summary>
        [Persist("PositionStopLoss", Ignore = false)]
        public string PositionStopLoss
        {
            get { return _position_stop_loss; }
            set { this.MutateVerbose(ref _position_stop_loss, value, RaisePropertyChanged()); }
        }

        [Persist("PositionTakeProfit", Ignore = false)]
        public string PositionTakeProfit
        {
            get { return _position_take_profit; }
            set { this.MutateVerbose(ref _position_take_profit, value, RaisePropertyChanged()); }
        }

        [Persist("PositionPips", Ignore = false)]
        public string PositionPips
        {
            get { return _position_pips; }
            set { this.MutateVerbose(ref _position_pips, value, RaisePropertyChanged()); }
        }

        [Persist("PositionProfit", Ignore = false)]
        public string PositionProfit
        {
            get { return _position_profit; }
            set { this.MutateVerbose(ref _position_profit, value, RaisePropertyChanged()); }
        }

        [Persist("PositionPriceCur", Ignore = false)]
        public string PositionPriceCur
        {
            get { return _position_price_cur; }
            set { this.MutateVerbose(ref _position_price_cur, value, RaisePropertyChanged()); }
        }

        [Persist("PositionPoint", Ignore = false)]
        public string PositionPoint
        {
            get { return _position_point; }
            set { this.MutateVerbose(ref _position_point, value, RaisePropertyChanged()); }
        }

        [Persist("PositionEa", Ignore = false)]
        public string PositionEa
        {
            get { return _position_ea; }
            set { this.MutateVerbose(ref _position_ea, value, RaisePropertyChanged()); }
        }

        [Persist("PositionSpSize", Ignore = false)]
        public string PositionSpSize
        {
            get { return _position_sp_size; }
            set { this.MutateVerbose(ref _position_sp_size, value, RaisePropertyChanged()); }
        }

        /// <summary>
        /// Because of Ignore = true, each new instance starts these at zero, an empty string and
        /// false, whatever was saved.
        /// </summary>
        [Persist("PositionUpdated", Ignore = true)]
        public int PositionUpdated
        {
            get { return _position_updated; }
            set { this.MutateVerbose(ref _position_updated, value, RaisePropertyChanged()); }
        }

        [Persist("PositionInUpdate", Ignore = true)]
        public string PositionInUpdate
        {
            get { return _position_in_update; }
            set { this.MutateVerbose(ref _position_in_update, value, RaisePropertyChanged()); }
        }

        [Persist("IsSelected", Ignore = true)]
        public bool IsSelected
        {
            get { return _is_selected; }
            set { this.MutateVerbose(ref _is_selected, value, RaisePropertyChanged()); }
        }

        /// <summary>
        /// The terminal's stop loss; each reading is shown in the cell again.
        /// </summary>
        [Persist("PositionStopLossReal", Ignore = false)]
        public string PositionStopLossReal
        {
            get { return _position_stop_loss_real; }
            set
            {
                // The real value is stored before the shown one is replaced. No equality check
                // guards the copy below, so an unchanged reading still resets a value typed into
                // the cell.
                this.MutateVerbose(ref _position_stop_loss_real, value, RaisePropertyChanged());
                PositionStopLoss = value;
            }
        }

        [Persist("PositionTakeProfitReal", Ignore = false)]
        public string PositionTakeProfitReal
        {
            get { return _position_take_profit_real; }
            set
            {
                this.MutateVerbose(ref _position_take_profit_real, value, RaisePropertyChanged());
                // This works the same as for the stop loss: a repeated take-profit reading still
                // replaces the shown value.
                PositionTakeProfit = value;
            }
        }

        /// <summary>
        /// This is a method form of the IsSelected setter, for callers that pass a flag rather than
        /// assign a property.
        /// </summary>
        public void setSelected(bool bSelected)
        {
            IsSelected = bSelected;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            // A fresh delegate is made on each call and reads the event at invocation, so it
            // reaches the handlers subscribed at that moment.
            return args => PropertyChanged?.Invoke(this, args);
        }
    }
}
