/*
 * Holds one rule, with its conditions and actions in plain lists that each end in a "+" row.
 * AddActions and AddConditions insert before that row, and the remove methods refuse to remove it.
 * Setters go through MutateVerbose, so PropertyChanged fires only on a real change, while adding
 * or removing rows changes the lists in place and raises nothing. RemoveAction takes one reference
 * off the action's terminal and expert, and CloneActions adds one to each for every copy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using elios.Persist;

namespace MacroTrader.Domain
{
    /// <summary>
    /// One auto-trading rule: while enabled, each news event that meets its conditions gets a
    /// strategy for each of its actions. MultiStrategyUpdated is the time of the last event checked.
    /// The last action and the last condition are the "+" rows (ID -1).
    /// </summary>
    public class ViewModelMultiStrategies : INotifyPropertyChanged
    {
        /// <summary>
        /// An id of -1 marks the "+" row: the select-all and remove methods skip any action or
        /// condition with that id.
        /// </summary>
        int _multi_strategy_id;
        string _multi_strategy_name = "";
        bool _multi_strategy_enabled;
        bool _multi_strategy_last_row;
        string _multi_strategy_updated = "";
        List<ViewModelConditions> _multi_strategy_conditions = new List<ViewModelConditions>();
        List<ViewModelActions> _multi_strategy_actions = new List<ViewModelActions>();
        bool _is_selected;
        /// <summary>
        /// The states of the two header boxes, read by SelectAllActions and SelectAllConditions.
        /// Neither method flips them, so the flag must be set before the call.
        /// </summary>
        bool _isAllItemsActions;
        bool _isAllItemsConditions;
        /// <summary>
        /// The row picked in each grid. The remove methods clear it when it is the row removed, so
        /// removing a row does not leave it pointing there.
        /// </summary>
        ViewModelActions _items_selected_action;
        ViewModelConditions _items_selected_condition;

        [Persist("MultiStrategyID", Ignore = false)]
        public int MultiStrategyID
        {
            get { return _multi_strategy_id; }
            set { this.MutateVerbose(ref _multi_strategy_id, value, RaisePropertyChanged()); }
        }

        [Persist("MultiStrategyName", Ignore = false)]
        public string MultiStrategyName
        {
            get { return _multi_strategy_name; }
            set { this.MutateVerbose(ref _multi_strategy_name, value, RaisePropertyChanged()); }
        }

        [Persist("MultiStrategyEnabled", Ignore = false)]
        public bool MultiStrategyEnabled
        {
            get { return _multi_strategy_enabled; }
            set { this.MutateVerbose(ref _multi_strategy_enabled, value, RaisePropertyChanged()); }
        }

        [Persist("MultiStrategyLastRow", Ignore = false)]
        public bool MultiStrategyLastRow
        {
            get { return _multi_strategy_last_row; }
            set { this.MutateVerbose(ref _multi_strategy_last_row, value, RaisePropertyChanged()); }
        }

        [Persist("MultiStrategyUpdated", Ignore = false)]
        public string MultiStrategyUpdated
        {
            get { return _multi_strategy_updated; }
            set { this.MutateVerbose(ref _multi_strategy_updated, value, RaisePropertyChanged()); }
        }

        [Persist("MultiStrategyConditions", ChildName = "Condition", Ignore = false)]
        public List<ViewModelConditions> MultiStrategyConditions
        {
            get { return _multi_strategy_conditions; }
            set { this.MutateVerbose(ref _multi_strategy_conditions, value, RaisePropertyChanged()); }
        }

        [Persist("MultiStrategyActions", ChildName = "Action", Ignore = false)]
        public List<ViewModelActions> MultiStrategyActions
        {
            get { return _multi_strategy_actions; }
            set { this.MutateVerbose(ref _multi_strategy_actions, value, RaisePropertyChanged()); }
        }

        [Persist("IsSelected", Ignore = true)]
        public bool IsSelected
        {
            get { return _is_selected; }
            set { this.MutateVerbose(ref _is_selected, value, RaisePropertyChanged()); }
        }

        [Persist("isAllItemsActions", Ignore = true)]
        public bool isAllItemsActions
        {
            get { return _isAllItemsActions; }
            set { this.MutateVerbose(ref _isAllItemsActions, value, RaisePropertyChanged()); }
        }

        [Persist("isAllItemsConditions", Ignore = true)]
        public bool isAllItemsConditions
        {
            get { return _isAllItemsConditions; }
            set { this.MutateVerbose(ref _isAllItemsConditions, value, RaisePropertyChanged()); }
        }

        [Persist("ItemsSelectedAction", Ignore = true)]
        public ViewModelActions ItemsSelectedAction
        {
            get { return _items_selected_action; }
            set { this.MutateVerbose(ref _items_selected_action, value, RaisePropertyChanged()); }
        }

        [Persist("ItemsSelectedCondition", Ignore = true)]
        public ViewModelConditions ItemsSelectedCondition
        {
            get { return _items_selected_condition; }
            set { this.MutateVerbose(ref _items_selected_condition, value, RaisePropertyChanged()); }
        }

        public void setSelected(bool bSelected)
        {
            IsSelected = bSelected;
        }

        public void SelectAllActions()
        {
            // Sets every action but the "+" row to the current flag. Example: with the flag true
            // and rows 1, 2 and -1, rows 1 and 2 become selected and the "+" row stays as it was.
            foreach (ViewModelActions item in MultiStrategyActions)
            {
                if (item.ActionID != -1) item.setSelected(isAllItemsActions);
            }
        }

        public void SelectAllConditions()
        {
            foreach (ViewModelConditions item in MultiStrategyConditions)
            {
                if (item.ConditionID != -1) item.setSelected(isAllItemsConditions);
            }
        }

        /// <summary>
        /// New actions go before the "+" row.
        /// </summary>
        public void AddActions(ViewModelActions action)
        {
            // The "+" action is found by its ActionLastRow flag, not by its id. Example: rows A,
            // B, + give index 2, so the new action lands at 2 and the "+" row moves to 3. With no
            // "+" row, FindIndex returns -1 and the action is appended.
            int nIndex = MultiStrategyActions.FindIndex(x => x.ActionLastRow);
            MultiStrategyActions.Insert(nIndex < 0 ? MultiStrategyActions.Count : nIndex, action);
        }

        /// <summary>
        /// New conditions go before the "+" row.
        /// </summary>
        public void AddConditions(ViewModelConditions condition)
        {
            // Conditions have no last-row flag, so the "+" row is found by ConditionID -1;
            // otherwise the same insert-before-or-append rule applies as in AddActions.
            int nIndex = MultiStrategyConditions.FindIndex(x => x.ConditionID == -1);
            MultiStrategyConditions.Insert(nIndex < 0 ? MultiStrategyConditions.Count : nIndex, condition);
        }

        /// <summary>
        /// The "+" row is never removed.
        /// </summary>
        public bool RemoveCondition(ViewModelConditions condition)
        {
            // ViewModelConditions does not override Equals, so Remove matches this very object; a
            // copy with the same fields is not found, and false is returned.
            if (condition.ConditionID == -1 || !MultiStrategyConditions.Remove(condition)) return false;
            // Clearing the selection means the same object, if it is added again later, does not
            // come back already ticked.
            condition.IsSelected = false;
            if (ItemsSelectedCondition == condition) ItemsSelectedCondition = null;
            return true;
        }

        /// <summary>
        /// Releases the action's terminal and expert. The "+" row is never removed.
        /// </summary>
        public bool RemoveAction(ViewModelActions action)
        {
            if (action.ActionID == -1 || !MultiStrategyActions.Remove(action)) return false;
            // The counts go down directly rather than through the setters, so
            // handlerUpdateTerminalExpert is not called, and the removed action still holds its
            // terminal and expert.
            action.ActionTerminal.TerminalRefs--;
            action.ActionExpert.ExpertRefs--;
            action.IsSelected = false;
            if (ItemsSelectedAction == action) ItemsSelectedAction = null;
            return true;
        }

        /// <summary>
        /// Copies with parameters of their own; each copy counts its own terminal and expert
        /// references.
        /// </summary>
        public List<ViewModelActions> CloneActions()
        {
            // Each copy sets ActionExpert and ActionTerminal through their setters, starting from
            // null, so each copy counts one more reference on them and the handler is not called.
            // ActionType is shared rather than copied, and IsSelected starts false.
            return MultiStrategyActions.ConvertAll(x => new ViewModelActions { ActionID = x.ActionID, ActionExpert = x.ActionExpert, ActionTerminal = x.ActionTerminal, ActionType = x.ActionType, ActionLastRow = x.ActionLastRow, ActionInstrument = x.ActionInstrument, ActionParams = x.CloneParams() });
        }

        public List<ViewModelConditions> CloneConditions()
        {
            // The copies share the same country and event objects and start unselected. The "+"
            // row is copied too and keeps ID -1.
            return MultiStrategyConditions.ConvertAll(x => new ViewModelConditions { ConditionID = x.ConditionID, ConditionCountry = x.ConditionCountry, ConditionEvent = x.ConditionEvent });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }
    }
}
