/*
 * Runs a master-detail editor in which a grid of strategies drives grids of their conditions and
 * actions, and the selected action drives its parameter and instrument grids. Each grid's
 * selection handler stores the choice on the shared main view model (strategy, then condition or
 * action) and calls UpdateView, which rebinds the detail grids from that chain. Add, duplicate and
 * delete buttons change the model and then call UpdateView(true), because the strategies grid is
 * bound to a copied list that does not see inserts or removals. Rows whose ID is -1 are the "+"
 * rows; bulk operations skip them and a click on them moves keyboard focus onward. InitModel must
 * run after construction so that the combo lists are filled and the terminal/expert change
 * callback is registered.
 */
using MacroTrader.Domain;
using JalsaTra;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace MacroTrader
{
    /// <summary>
    /// Interaction logic for SheetMultiStrategies.xaml
    /// </summary>
    public partial class SheetMultiStrategies : UserControl
    {
        /// <summary>
        /// Same object as DataContext, kept with its concrete type so the handlers can reach the
        /// selection and item lists directly.
        /// </summary>
        private MainWindowViewModel model;

        public SheetMultiStrategies()
        {
            // DataContext is set before InitializeComponent, so the elements created from XAML
            // inherit the main view model as soon as they exist.
            this.DataContext = App.rockyModel.mainModel;
            this.model = (MainWindowViewModel)this.DataContext;
            InitializeComponent();
        }

        /// <summary>
        /// Fills the combo sources, binds the strategies select-all box to the main model and
        /// registers the change callback; until this runs the combos are empty and terminal or
        /// expert edits reach no handler here.
        /// </summary>
        public void InitModel()
        {
            UpdateComboFilter();
            this.checkall_multistrategies.DataContext = this.DataContext;
            // The handler lives in a static field on ViewModelActions, so a later InitModel on
            // another instance replaces this one.
            ViewModelActions.handlerUpdateTerminalExpert = UpdateTerminalExpert;
        }

        /// <summary>
        /// Rebinds the detail grids from the current selection: no strategy clears all four, a
        /// strategy without a selected action fills only conditions and actions. With bRefresh it
        /// also rebinds the strategies grid and re-reads every grid, which inserts and removals
        /// need because each source is a copied list.
        /// </summary>
        public void UpdateView(bool bRefresh)
        {
            if (model.ItemsSelectedMultiStrategy == null)
            {
                // Empty lists rather than null, so the grids show no rows while nothing is
                // selected.
                this.dg_conditions.ItemsSource = new List<ViewModelConditions>();
                this.dg_actions.ItemsSource = new List<ViewModelActions>();
                this.dg_params.ItemsSource = new List<ViewModelParams>();
                this.dg_instruments.ItemsSource = new List<ViewModelInstruments>();
            }
            else
            {
                this.dg_conditions.ItemsSource = model.ItemsSelectedMultiStrategy.MultiStrategyConditions;
                this.dg_actions.ItemsSource = model.ItemsSelectedMultiStrategy.MultiStrategyActions;
                if (model.ItemsSelectedMultiStrategy.ItemsSelectedAction == null)
                {
                    this.dg_params.ItemsSource = new List<ViewModelParams>();
                    this.dg_instruments.ItemsSource = new List<ViewModelInstruments>();
                }
                else
                {
                    // Parameters whose tooltip is exactly "##" are never shown. FindAll builds a
                    // new list, so edits to a row change the shared ViewModelParams object, but
                    // rows added to or removed from ActionParams appear only after the next
                    // rebind.
                    this.dg_params.ItemsSource = model.ItemsSelectedMultiStrategy.ItemsSelectedAction.ActionParams.FindAll(delegate (ViewModelParams x)
                    {
                        return x.ParamTooltip != "##";
                    });
                    // Only the terminal's instruments that are selected and not marked
                    // InstrumentFilter are listed; a terminal with none gives an empty grid.
                    this.dg_instruments.ItemsSource = model.ItemsSelectedMultiStrategy.ItemsSelectedAction.ActionTerminal.TerminalInstruments.FindAll(delegate (ViewModelInstruments x)
                    {
                        return x.IsSelected && !x.InstrumentFilter;
                    });
                }
                // The header checkboxes bind isAllItemsActions and isAllItemsConditions, which live
                // on the strategy, so they follow the current selection.
                this.checkall_actions.DataContext = model.ItemsSelectedMultiStrategy;
                this.checkall_conditions.DataContext = model.ItemsSelectedMultiStrategy;
            }

            if (bRefresh)
            {
                try
                {
                    // The predicate keeps every strategy; FindAll is used to hand the grid a fresh
                    // list, so strategies inserted or removed since the last call become visible.
                    this.dg_multistrategies.ItemsSource = this.model.ItemsMultiStrategies.FindAll(delegate (ViewModelMultiStrategies x)
                    {
                        return true;
                    });

                    // Refresh on a DataGrid that still has an item in edit throws
                    // InvalidOperationException, which the catch below handles by cancelling edits
                    // on all five grids.
                    this.dg_multistrategies.Items.Refresh();
                    this.dg_conditions.Items.Refresh();
                    this.dg_actions.Items.Refresh();
                    this.dg_params.Items.Refresh();
                    this.dg_instruments.Items.Refresh();
                }
                catch (Exception ex)
                {
                    dg_multistrategies.CancelEdit();
                    dg_conditions.CancelEdit();
                    dg_actions.CancelEdit();
                    dg_params.CancelEdit();
                    dg_instruments.CancelEdit();
                    // Frame 0 of a new StackTrace is this method itself, so the file and line
                    // reported are those of this catch block, not where ex was thrown.
                    Global.PushException(ex.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                    return;
                }
            }
        }

        /// <summary>
        /// Callback for an action whose terminal or expert changed, with sUpdate naming the
        /// property. It resets the dependent data on the action, makes it the selected action and
        /// rebinds the detail grids without rebuilding the strategies list.
        /// </summary>
        public void UpdateTerminalExpert(ViewModelActions action, string sUpdate)
        {
            if (sUpdate == "ActionTerminal")
            { action.ActionInstrument = ""; }
            if (sUpdate == "ActionExpert")
            { action.ActionParams = action.ActionExpert.CloneParams(); }

            // The resets above apply even when no strategy is selected; only the selection and
            // rebind are skipped.
            if (model.ItemsSelectedMultiStrategy == null)
            { return; }
            model.ItemsSelectedMultiStrategy.ItemsSelectedAction = action;
            UpdateView(false);
        }

        #region MAIN CONTROL
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }
        #endregion

        #region MULTISTRATEGIES EVENTS
        /// <summary>
        /// With oldStrategy null, this creates a disabled strategy holding one condition, the
        /// conditions' "+" row and the actions' "+" row, which is marked ActionLastRow; both have
        /// ID -1. Otherwise it copies the name and clones the actions and conditions of oldStrategy.
        /// The new ID is random in both cases.
        /// </summary>
        private void AddMultiStrategy(ViewModelMultiStrategies oldStrategy)
        {
            ViewModelMultiStrategies newMultiStrategy = new ViewModelMultiStrategies();
            newMultiStrategy.MultiStrategyID = Global.GetRandom();
            // The name is taken from the first country's Name, or "AT" when there are no
            // countries; a copy overwrites it with the source's name below.
            newMultiStrategy.MultiStrategyName = (model.ItemsConditionCountries.Count > 0 ? model.ItemsConditionCountries[0].Name : "AT");
            newMultiStrategy.MultiStrategyLastRow = false;
            newMultiStrategy.MultiStrategyEnabled = false;
            newMultiStrategy.MultiStrategyUpdated = "";
            if (oldStrategy == null)
            {
                newMultiStrategy.MultiStrategyActions = new List<ViewModelActions>();
                newMultiStrategy.MultiStrategyConditions = new List<ViewModelConditions>();
                newMultiStrategy.MultiStrategyConditions.Add(new ViewModelConditions() { ConditionID = Global.GetRandom(), ConditionCountry = (model.ItemsConditionCountries.Count > 0 ? model.ItemsConditionCountries[0] : new ViewModelConditionCountry()), ConditionEvent = new ViewModelConditionEvent() });
                // The "+" condition row shares the same country object as the real condition just
                // added.
                newMultiStrategy.MultiStrategyConditions.Add(new ViewModelConditions() { ConditionID = -1, ConditionCountry = newMultiStrategy.MultiStrategyConditions[0].ConditionCountry, ConditionEvent = new ViewModelConditionEvent() });
                // The "+" action row takes the last expert and terminal and the first action type;
                // with any of those lists empty these indexers throw ArgumentOutOfRangeException.
                newMultiStrategy.MultiStrategyActions.Add(new ViewModelActions() { ActionID = -1, ActionExpert = model.ItemsExperts[model.ItemsExperts.Count - 1], ActionTerminal = model.ItemsTerminals[model.ItemsTerminals.Count - 1], ActionType = model.ItemsActionTypes[0], ActionLastRow = true });
            }
            else
            {
                newMultiStrategy.MultiStrategyName = oldStrategy.MultiStrategyName;
                newMultiStrategy.MultiStrategyActions = oldStrategy.CloneActions();
                newMultiStrategy.MultiStrategyConditions = oldStrategy.CloneConditions();
            }
            // Only the model changes here; callers follow with UpdateView(true) so the copied grid
            // source picks up the new strategy.
            model.InsertMultiStrategy(newMultiStrategy);
        }

        private void dg_multistrategies_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (e.AddedCells.Count > 0)
            {
                // The grid can report items that are not strategies, such as its new-item
                // placeholder; the exact type check skips them.
                if (e.AddedCells[0].Item.GetType() != typeof(ViewModelMultiStrategies))
                {
                    return;
                }
                ViewModelMultiStrategies multistrategy = (ViewModelMultiStrategies)e.AddedCells[0].Item;
                if (multistrategy == null)
                { return; }

                if (model.ItemsSelectedMultiStrategy != null)
                {
                    // Reselecting the same strategy, compared by ID rather than reference, does
                    // nothing, so the detail grids and combos are not rebuilt on every cell click.
                    if (model.ItemsSelectedMultiStrategy.MultiStrategyID == multistrategy.MultiStrategyID)
                    { return; }
                }

                model.ItemsSelectedMultiStrategy = multistrategy;
                // An enabled strategy opens with read-only detail grids. Within this file
                // IsReadOnly is set only here, so loading or unloading a strategy changes it at
                // the next selection, not at once.
                this.dg_conditions.IsReadOnly = multistrategy.MultiStrategyEnabled;
                this.dg_actions.IsReadOnly = multistrategy.MultiStrategyEnabled;
                this.dg_params.IsReadOnly = multistrategy.MultiStrategyEnabled;
                this.dg_instruments.IsReadOnly = multistrategy.MultiStrategyEnabled;
                // The load and unload buttons act on their DataContext, so they are pointed at the
                // strategy just selected.
                this.btn_actionloadmultistrategy.DataContext = multistrategy;
                this.btn_actionunloadmultistrategy.DataContext = multistrategy;
                // The grids show the new strategy before the combo lists are replaced, so the
                // previous strategy's conditions are never matched against the new lists.
                UpdateView(false);
                // Events are limited to the first condition's country: if it has Name "US", only
                // events whose Country is "US" remain. A strategy with no conditions lists every
                // event.
                this.cmb_events.ItemsSource = model.ItemsConditionEvents.FindAll(
                    delegate (ViewModelConditionEvent x)
                    {
                        if (multistrategy.MultiStrategyConditions.Count > 0)
                        {
                            return x.Country == multistrategy.MultiStrategyConditions[0].ConditionCountry.Name;
                        }
                        return true;
                    });
                this.cmb_countries.ItemsSource = model.ItemsConditionCountries.FindAll(
                    delegate (ViewModelConditionCountry x)
                    {
                        return true;
                    });

                // With at most one row, the row is only the "+" entry, so the bulk-action toolbar
                // is hidden; a strategy with rows shows it again.
                if (model.ItemsSelectedMultiStrategy.MultiStrategyActions.Count > 1)
                {
                    // Passes the second row's own IsSelected back through setSelected, re-applying
                    // its current state. The toolbar is reached through
                    // App.rockyModel.sheetMultiStrategies rather than this, so it is that
                    // registered sheet's toolbar that changes.
                    model.ItemsSelectedMultiStrategy.MultiStrategyActions[1].setSelected(model.ItemsSelectedMultiStrategy.MultiStrategyActions[1].IsSelected);
                    App.rockyModel.sheetMultiStrategies.tbst_actions.Visibility = Visibility.Visible;
                }
                else
                {
                    App.rockyModel.sheetMultiStrategies.tbst_actions.Visibility = Visibility.Hidden;
                }

                if (model.ItemsSelectedMultiStrategy.MultiStrategyConditions.Count > 1)
                {
                    model.ItemsSelectedMultiStrategy.MultiStrategyConditions[1].setSelected(model.ItemsSelectedMultiStrategy.MultiStrategyConditions[1].IsSelected);
                    App.rockyModel.sheetMultiStrategies.tbst_conditions.Visibility = Visibility.Visible;
                }
                else
                {
                    App.rockyModel.sheetMultiStrategies.tbst_conditions.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Runs only for the strategy row with ID -1: the row is made focusable, focused, and
        /// keyboard focus is then moved to the next element in tab order. The event is not marked
        /// handled, so the grid still processes the click.
        /// </summary>
        private void DataGridRow_PreviewMouseLeftButtonDownMultiStrategies(object sender, MouseButtonEventArgs e)
        {
            DataGridRow dgr = sender as DataGridRow;
            if (dgr == null)
            { return; }
            ViewModelMultiStrategies multistrategy = dgr.DataContext as ViewModelMultiStrategies;
            if (multistrategy.MultiStrategyID != -1)
            { return; }

            dgr.Focusable = true;
            dgr.Focus();
            TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
            UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
            if (keyboardFocus != null)
            {
                keyboardFocus.MoveFocus(tRequest);
            }
        }

        private void Button_ClickAddMultiStrategy(object sender, RoutedEventArgs e)
        {
            AddMultiStrategy(null);
            UpdateView(true);
        }

        /// <summary>
        /// Click and Unchecked call the same method with no argument, so what gets selected depends
        /// on state held by the model, such as isAllItemsMultiStrategies.
        /// </summary>
        private void checkall_multistrategies_Click(object sender, RoutedEventArgs e)
        { App.rockyModel.mainModel.SelectAllMultiStrategies(); }

        private void checkall_multistrategies_Unchecked(object sender, RoutedEventArgs e)
        { App.rockyModel.mainModel.SelectAllMultiStrategies(); }

        private void BtnUnselectAllMultiStrategies_Click(object sender, RoutedEventArgs e)
        {
            // The same call as the header box, made after forcing isAllItemsMultiStrategies to
            // false.
            this.model.isAllItemsMultiStrategies = false;
            this.model.SelectAllMultiStrategies();
        }

        private void BtnDuplicateSelectedMultiStrategies_Click(object sender, RoutedEventArgs e)
        {
            // Count is read once, so only the first nCount positions are visited; which originals
            // those positions hold depends on where InsertMultiStrategy places each copy. The "+"
            // row is never copied.
            int nCount = model.ItemsMultiStrategies.Count;
            for (int i = 0; i < nCount; i++)
            {
                if (model.ItemsMultiStrategies[i].MultiStrategyID != -1)
                {
                    if (model.ItemsMultiStrategies[i].IsSelected)
                    {
                        this.AddMultiStrategy(model.ItemsMultiStrategies[i]);
                    }
                }
            }
            UpdateView(true);
        }

        private void BtnDeleteSelectedMultiStrategies_Click(object sender, RoutedEventArgs e)
        {
            // Count is read each pass and i steps back after a successful removal, so the item
            // that slid into position i is checked too. With selected items at 2 and 3: 2 is
            // removed, i goes back to 1, the loop moves to 2, which is now the former 3.
            for (int i = 0; i < model.ItemsMultiStrategies.Count; i++)
            {
                if (model.ItemsMultiStrategies[i].MultiStrategyID != -1)
                {
                    if (model.ItemsMultiStrategies[i].IsSelected)
                    {
                        if (model.RemoveMultiStrategy(model.ItemsMultiStrategies[i], true))
                        {
                            i--;
                        }
                    }
                }
            }
            UpdateView(true);
        }

        private void Button_ClickLoadMultiStrategy(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the strategy set in
            // dg_multistrategies_SelectedCellsChanged; with none set yet the click does nothing.
            ViewModelMultiStrategies multistrategy = ((Button)sender).DataContext as ViewModelMultiStrategies;
            if (multistrategy == null)
            { return; }
            // Only the flag changes; the detail grids stay editable until the strategy is selected
            // again.
            multistrategy.MultiStrategyEnabled = true;
        }

        private void Button_ClickUnloadMultiStrategy(object sender, RoutedEventArgs e)
        {
            ViewModelMultiStrategies multistrategy = ((Button)sender).DataContext as ViewModelMultiStrategies;
            if (multistrategy == null)
            { return; }
            multistrategy.MultiStrategyEnabled = false;
        }

        private void dg_conditions_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (e.AddedCells.Count > 0)
            {
                if (e.AddedCells[0].Item.GetType() != typeof(ViewModelConditions))
                {
                    return;
                }
                ViewModelConditions condition = (ViewModelConditions)e.AddedCells[0].Item;
                if (model.ItemsSelectedMultiStrategy == null || condition == null)
                { return; }

                if (model.ItemsSelectedMultiStrategy.ItemsSelectedCondition != null)
                {
                    // Reselecting the same condition, compared by ID, skips the rebind.
                    if (model.ItemsSelectedMultiStrategy.ItemsSelectedCondition.ConditionID == condition.ConditionID)
                    { return; }
                }

                // The selected condition is stored on the strategy, so each strategy keeps its own
                // selection when the user switches between strategies.
                model.ItemsSelectedMultiStrategy.ItemsSelectedCondition = condition;
                UpdateView(false);
            }
        }

        /// <summary>
        /// Same focus handling as for strategies, applied to the condition row with ID -1.
        /// </summary>
        private void DataGridRow_PreviewMouseLeftButtonDownConditions(object sender, MouseButtonEventArgs e)
        {
            DataGridRow dgr = sender as DataGridRow;
            if (dgr == null)
            { return; }
            ViewModelConditions condition = dgr.DataContext as ViewModelConditions;
            if (condition.ConditionID != -1)
            { return; }

            dgr.Focusable = true;
            dgr.Focus();
            TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
            UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
            if (keyboardFocus != null)
            {
                keyboardFocus.MoveFocus(tRequest);
            }
        }

        /// <summary>
        /// Adds a real condition before the "+" row. A new one starts like the first condition of
        /// a new strategy (first country, empty event); a duplicate copies country and event.
        /// </summary>
        private void AddCondition(ViewModelConditions oldCondition)
        {
            if (model.ItemsSelectedMultiStrategy == null)
            {
                // Reports the error and adds nothing; callers still run UpdateView afterwards.
                Global.PushError("Auto-Trading not selected");
                return;
            }

            ViewModelConditions newCondition = new ViewModelConditions();
            newCondition.ConditionID = Global.GetRandom();
            if (oldCondition == null)
            {
                newCondition.ConditionCountry = (model.ItemsConditionCountries.Count > 0 ? model.ItemsConditionCountries[0] : new ViewModelConditionCountry());
                newCondition.ConditionEvent = new ViewModelConditionEvent();
            }
            else
            {
                // The copy shares the country and event objects with the source condition; nothing
                // is cloned.
                newCondition.ConditionCountry = oldCondition.ConditionCountry;
                newCondition.ConditionEvent = oldCondition.ConditionEvent;
            }
            this.model.ItemsSelectedMultiStrategy.AddConditions(newCondition);
            // A real condition now exists, so the bulk toolbar hidden for "+"-only strategies is
            // shown again.
            this.tbst_conditions.Visibility = Visibility.Visible;
        }

        private void Button_ClickAddCondition(object sender, RoutedEventArgs e)
        {
            // Adding is refused while the selected strategy is enabled.
            if (model.ItemsSelectedMultiStrategy != null)
            {
                if (model.ItemsSelectedMultiStrategy.MultiStrategyEnabled)
                { return; }
            }

            // With no strategy selected, AddCondition reports the error and the refresh still
            // runs.
            AddCondition(null);
            UpdateView(true);
        }

        private void checkall_conditions_Click(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.mainModel.ItemsSelectedMultiStrategy == null)
            { return; }
            App.rockyModel.mainModel.ItemsSelectedMultiStrategy.SelectAllConditions();
        }

        private void checkall_conditions_Unchecked(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.mainModel.ItemsSelectedMultiStrategy == null)
            { return; }
            App.rockyModel.mainModel.ItemsSelectedMultiStrategy.SelectAllConditions();
        }

        private void BtnUnselectAllConditions_Click(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.mainModel.ItemsSelectedMultiStrategy == null)
            { return; }
            this.model.ItemsSelectedMultiStrategy.isAllItemsConditions = false;
            this.model.ItemsSelectedMultiStrategy.SelectAllConditions();
        }

        private void BtnDuplicateSelectedConditions_Click(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.mainModel.ItemsSelectedMultiStrategy == null)
            { return; }
            // Count is read once so that conditions added during the loop are not visited; the "+"
            // row is skipped.
            int nCount = model.ItemsSelectedMultiStrategy.MultiStrategyConditions.Count;
            for (int i = 0; i < nCount; i++)
            {
                if (model.ItemsSelectedMultiStrategy.MultiStrategyConditions[i].ConditionID != -1)
                {
                    if (model.ItemsSelectedMultiStrategy.MultiStrategyConditions[i].IsSelected)
                    {
                        this.AddCondition(model.ItemsSelectedMultiStrategy.MultiStrategyConditions[i]);
                    }
                }
            }
            UpdateView(true);
        }

        private void BtnDeleteSelectedConditions_Click(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.mainModel.ItemsSelectedMultiStrategy == null)
            { return; }
            // Count is re-read each pass and i steps back after a removal, as with strategies.
            for (int i = 0; i < model.ItemsSelectedMultiStrategy.MultiStrategyConditions.Count; i++)
            {
                if (model.ItemsSelectedMultiStrategy.MultiStrategyConditions[i].IsSelected)
                {
                    if (model.ItemsSelectedMultiStrategy.RemoveCondition(model.ItemsSelectedMultiStrategy.MultiStrategyConditions[i]))
                    {
                        i--;
                    }
                }
            }
            UpdateView(true);
        }
        #endregion

        #region ACTIONS
        /// <summary>
        /// Sets the search placeholders and gives each combo a copied list. Experts and terminals
        /// with ID -1 are left out; the other lists are complete. The events list here is
        /// unfiltered, unlike the per-country list set when a strategy is selected.
        /// </summary>
        public void UpdateComboFilter()
        {
            cmb_experts.m_sPlaceHolder = "Search for Expert Advisors";
            cmb_terminals.m_sPlaceHolder = "Search for Terminals";
            cmb_events.m_sPlaceHolder = "Search for Events";
            cmb_countries.m_sPlaceHolder = "Search for Countries";
            this.cmb_countries.ItemsSource = model.ItemsConditionCountries.FindAll(
                    delegate (ViewModelConditionCountry x)
                    {
                        return true;
                    });
            this.cmb_events.ItemsSource = model.ItemsConditionEvents.FindAll(
                    delegate (ViewModelConditionEvent x)
                    {
                        return true;
                    });
            this.cmb_experts.ItemsSource = model.ItemsExperts.FindAll(
                    delegate (ViewModelExperts x)
                    {
                        return !(x.ExpertID == -1);
                    });
            this.cmb_terminals.ItemsSource = model.ItemsTerminals.FindAll(
                    delegate (ViewModelTerminals x)
                    {
                        return !(x.TerminalID == -1);
                    });
            this.cmb_actions.ItemsSource = model.ItemsActionTypes.FindAll(
                    delegate (ViewModelActionType x)
                    {
                        return true;
                    });
        }

        /// <summary>
        /// Adds an action to the selected strategy: a new one takes the first expert, terminal and
        /// action type and a clone of that expert's parameters; a duplicate shares the source's
        /// expert, terminal and type and clones its parameters.
        /// </summary>
        private void AddAction(ViewModelActions oldAction)
        {
            if (model.ItemsSelectedMultiStrategy == null)
            {
                Global.PushError("Auto-Trading not selected");
                return;
            }
            // At least two terminals and two experts are required; with one or none the add is
            // refused with an error.
            if (model.ItemsTerminals.Count <= 1)
            {
                Global.PushError("Terminals not defined");
                return;
            }
            if (model.ItemsExperts.Count <= 1)
            {
                Global.PushError("ExpertAdvisor not defined");
                return;
            }

            ViewModelActions newAction = new ViewModelActions();
            newAction.ActionID = Global.GetRandom();
            newAction.ActionLastRow = false;
            if (oldAction == null)
            {
                newAction.ActionExpert = this.model.ItemsExperts[0];
                newAction.ActionTerminal = this.model.ItemsTerminals[0];
                // ItemsActionTypes is not checked; with it empty this indexer throws
                // ArgumentOutOfRangeException.
                newAction.ActionType = model.ItemsActionTypes[0];
                newAction.ActionParams = newAction.ActionExpert.CloneParams();
            }
            else
            {
                newAction.ActionExpert = oldAction.ActionExpert;
                newAction.ActionTerminal = oldAction.ActionTerminal;
                newAction.ActionType = oldAction.ActionType;
                newAction.ActionParams = oldAction.CloneParams();
            }
            this.model.ItemsSelectedMultiStrategy.AddActions(newAction);
            // As with conditions, a real action now exists, so the actions toolbar is shown.
            this.tbst_actions.Visibility = Visibility.Visible;
        }

        private void dg_actions_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (e.AddedCells.Count > 0)
            {
                if (e.AddedCells[0].Item.GetType() != typeof(ViewModelActions))
                {
                    return;
                }
                ViewModelActions action = (ViewModelActions)e.AddedCells[0].Item;
                if (model.ItemsSelectedMultiStrategy == null || action == null)
                { return; }

                if (model.ItemsSelectedMultiStrategy.ItemsSelectedAction != null)
                {
                    // Reselecting the same action, compared by ID, skips the rebind of the params
                    // and instruments grids.
                    if (model.ItemsSelectedMultiStrategy.ItemsSelectedAction.ActionID == action.ActionID)
                    { return; }
                }

                model.ItemsSelectedMultiStrategy.ItemsSelectedAction = action;
                this.UpdateView(false);
            }
        }

        /// <summary>
        /// Same focus handling as for strategies, applied to the action row with ID -1.
        /// </summary>
        private void DataGridRow_PreviewMouseLeftButtonDownActions(object sender, MouseButtonEventArgs e)
        {
            DataGridRow dgr = sender as DataGridRow;
            if (dgr == null)
            { return; }
            ViewModelActions action = dgr.DataContext as ViewModelActions;
            if (action.ActionID != -1)
            { return; }

            dgr.Focusable = true;
            dgr.Focus();
            TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
            UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
            if (keyboardFocus != null)
            {
                keyboardFocus.MoveFocus(tRequest);
            }
        }


        private void Button_ClickAddAction(object sender, RoutedEventArgs e)
        {
            // Adding is refused while the selected strategy is enabled; with none selected,
            // AddAction reports the error and the refresh still runs.
            if (model.ItemsSelectedMultiStrategy != null)
            {
                if (model.ItemsSelectedMultiStrategy.MultiStrategyEnabled)
                { return; }
            }

            AddAction(null);
            UpdateView(true);
        }
        #endregion

        #region ACTION EVENTS
        private void checkall_actions_Click(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.mainModel.ItemsSelectedMultiStrategy == null)
            { return; }
            App.rockyModel.mainModel.ItemsSelectedMultiStrategy.SelectAllActions();
        }

        private void checkall_actions_Unchecked(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.mainModel.ItemsSelectedMultiStrategy == null)
            { return; }
            App.rockyModel.mainModel.ItemsSelectedMultiStrategy.SelectAllActions();
        }

        private void BtnUnselectAllActions_Click(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.mainModel.ItemsSelectedMultiStrategy == null)
            { return; }
            this.model.ItemsSelectedMultiStrategy.isAllItemsActions = false;
            this.model.ItemsSelectedMultiStrategy.SelectAllActions();
        }

        private void BtnDuplicateSelectedActions_Click(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.mainModel.ItemsSelectedMultiStrategy == null)
            { return; }
            // Count is read once so that copies appended during the loop are not duplicated again;
            // the "+" row is skipped.
            int nCount = model.ItemsSelectedMultiStrategy.MultiStrategyActions.Count;
            for (int i = 0; i < nCount; i++)
            {
                if (model.ItemsSelectedMultiStrategy.MultiStrategyActions[i].ActionID != -1)
                {
                    if (model.ItemsSelectedMultiStrategy.MultiStrategyActions[i].IsSelected)
                    {
                        this.AddAction(model.ItemsSelectedMultiStrategy.MultiStrategyActions[i]);
                    }
                }
            }
            UpdateView(true);
        }

        private void BtnDeleteSelectedActions_Click(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.mainModel.ItemsSelectedMultiStrategy == null)
            { return; }
            // The "+" row is skipped, and i steps back after each removal so the item that slid
            // into position i is still checked.
            for (int i = 0; i < model.ItemsSelectedMultiStrategy.MultiStrategyActions.Count; i++)
            {
                if (model.ItemsSelectedMultiStrategy.MultiStrategyActions[i].ActionID != -1)
                {
                    if (model.ItemsSelectedMultiStrategy.MultiStrategyActions[i].IsSelected)
                    {
                        if (model.ItemsSelectedMultiStrategy.RemoveAction(model.ItemsSelectedMultiStrategy.MultiStrategyActions[i]))
                        {
                            i--;
                        }
                    }
                }
            }
            UpdateView(true);
        }

        private void dg_params_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {

        }

        /// <summary>
        /// Unlike Button_ClickLoadMultiStrategy, this acts on the current selection in the model
        /// rather than on the button's DataContext.
        /// </summary>
        private void Button_ClickActionLoadMultiStrategy(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.mainModel.ItemsSelectedMultiStrategy == null)
            { return; }
            App.rockyModel.mainModel.ItemsSelectedMultiStrategy.MultiStrategyEnabled = true;
        }

        private void Button_ClickActionUnloadMultiStrategy(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.mainModel.ItemsSelectedMultiStrategy == null)
            { return; }
            App.rockyModel.mainModel.ItemsSelectedMultiStrategy.MultiStrategyEnabled = false;
        }
        #endregion

        /// <summary>
        /// Copies the expert's parameter definitions and default values into the action. Without
        /// bForce, existing entries are overwritten in place by index, so ActionParams needs at
        /// least as many entries as ExpertParams; extra entries are left as they are. With bForce
        /// the list is rebuilt from scratch. Actions with ID -1 are ignored.
        /// </summary>
        public void LoadDefaultParams(ViewModelActions action, bool bForce = false)
        {
            if (action == null)
            {
                Global.PushError("No action selected");
                return;
            }
            if (action.ActionID == -1)
            { return; }

            if (bForce)
            { action.ActionParams = new List<ViewModelParams>(); }
            for (int i = 0; i < action.ActionExpert.ExpertParams.Count; i++)
            {
                if (!bForce)
                {
                    // Each copied string field of the expert's parameter must be non-null, since
                    // Clone is called on it.
                    action.ActionParams[i].ParamType = (string)action.ActionExpert.ExpertParams[i].ParamType.Clone();
                    action.ActionParams[i].ParamName = (string)action.ActionExpert.ExpertParams[i].ParamName.Clone();
                    action.ActionParams[i].ParamMandatory = action.ActionExpert.ExpertParams[i].ParamMandatory;
                    action.ActionParams[i].ParamNickname = (string)action.ActionExpert.ExpertParams[i].ParamNickname.Clone();
                    action.ActionParams[i].ParamTooltip = (string)action.ActionExpert.ExpertParams[i].ParamTooltip.Clone();
                    action.ActionParams[i].ParamValue = (string)action.ActionExpert.ExpertParams[i].ParamValue.Clone();
                }
                else
                {
                    action.ActionParams.Add(new ViewModelParams() { ParamType = (string)action.ActionExpert.ExpertParams[i].ParamType.Clone(), ParamName = (string)action.ActionExpert.ExpertParams[i].ParamName.Clone(), ParamMandatory = action.ActionExpert.ExpertParams[i].ParamMandatory, ParamNickname = (string)action.ActionExpert.ExpertParams[i].ParamNickname.Clone(), ParamTooltip = (string)action.ActionExpert.ExpertParams[i].ParamTooltip.Clone(), ParamValue = (string)action.ActionExpert.ExpertParams[i].ParamValue.Clone() });
                }
            }
        }
    }
}
