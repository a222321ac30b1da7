/*
 * Holds the main window's state: the lists of terminals, experts, strategies, news, positions and
 * multi-strategies, the condition and action lists, user settings, login data, window layout and
 * connection flags. Each property's Persist attribute marks whether it is stored (Ignore = false)
 * or skipped. Setters raise PropertyChanged, and for list names OnPropertyChanged also refreshes
 * the matching data grids on the App.rockyModel sheets, because List<T> sends no change events of
 * its own. The Insert and Remove methods keep an ID -1 placeholder row at the end of the lists and
 * adjust terminal and expert reference counts. A protocol queue is flushed to files by
 * WriteProtocols, at most one entry per file path per call.
 */
using elios.Persist;
using JalsaTra;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace MacroTrader.Domain
{
    public class MainWindowViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        #region Domain Values
        /// <summary>
        /// Backing lists for the collection properties. They stay null until InitViewModel assigns
        /// them, so the constructor must run it before any list property is read.
        /// </summary>
        List<ViewModelTerminals> _items_terminals = null;
        List<ViewModelExperts> _items_experts = null;
        List<ViewModelStrategies> _items_strategies = null;
        List<ViewModelNews> _items_news = null;
        List<ViewModelMultiStrategies> _items_multistrategies = null;
        List<ViewModelPositions> _items_positions = null;
        List<ViewModelConditionCountry> _items_condition_countries = null;
        List<ViewModelConditionEvent> _items_condition_events = null;
        List<ViewModelActionType> _items_action_types = null;
        List<ProtocolInfo> _items_protocols = null;

        /// <summary>
        /// "Select all" checkbox states. The SelectAll methods read these fields after a toggle;
        /// setting one does not change any item on its own.
        /// </summary>
        bool _isAllItemsStrategies = false;
        bool _isAllItemsExperts = false;
        bool _isAllItemsTerminals = false;
        bool _isAllItemsPositions = false;
        bool _isAllItemsMultiStrategies = false;

        /// <summary>
        /// Current row selections. The Remove methods clear a selection when the removed item has
        /// the same ID, not only the same reference.
        /// </summary>
        ViewModelStrategies _items_selected_strategies = null;
        ViewModelExperts _items_selected_experts = null;
        ViewModelTerminals _items_selected_terminals = null;
        ViewModelNews _items_selected_news = null;
        ViewModelMultiStrategies _items_selected_multistrategy = null;

        /// <summary>
        /// Set only through SetDemoItems and never persisted.
        /// </summary>
        DemoItem[] _items_demo = null;

        /// <summary>
        /// Choice lists for the stop-loss and take-profit pickers, exposed both as public fields
        /// and through itemsSettingSL/itemsSettingTP. InitViewModel fills them.
        /// </summary>
        public List<int> _items_settings_sl = null;
        int _setting_sl;
        public List<int> _items_settings_tp = null;
        int _setting_tp;
        bool _setting_posmodstrategy = false;
        bool _setting_posmodterminal = false;
        bool _setting_rememberpassword = false;
        bool _setting_loaddefault = false;

        /// <summary>
        /// loginUsername is persisted as plain text. The password reaches the config only through
        /// loginPasswordProtected.
        /// </summary>
        string _login_username;
        string _login_password;
        /// <summary>
        /// Window geometry and splitter position, persisted so the layout can be restored.
        /// </summary>
        int _window_width;
        int _window_height;
        bool _window_maximized;
        int _split_height;

        int _positions_height;

        /// <summary>
        /// Connection flags. They are not persisted and start false on every run.
        /// </summary>
        bool _server_alive;
        bool _socket_authorized;
        bool _param_filter = false;
        string _instrument_filter;
        #endregion

        #region Construct & Destruct
        /// <summary>
        /// Sets defaults, then calls InitViewModel(false). The SL/TP lists have to exist before
        /// that call because InitViewModel appends to them. Positions start with "select all" on,
        /// unlike the other lists.
        /// </summary>
        public MainWindowViewModel()
        {
            _items_selected_experts = null;
            _items_selected_strategies = null;
            _items_selected_terminals = null;
            _items_selected_news = null;
            _items_selected_multistrategy = null;
            _items_positions = null;

            // The protocol queue is created here and not in InitViewModel, so a later
            // re-initialisation keeps the commands already queued.
            _items_protocols = new List<ProtocolInfo>();

            _items_settings_sl = new List<int>();
            _items_settings_tp = new List<int>();

            _login_username = "";
            _login_password = "";

            _server_alive = false;
            _socket_authorized = false;

            _isAllItemsStrategies = false;
            _isAllItemsExperts = false;
            _isAllItemsTerminals = false;
            _isAllItemsPositions = true;
            _isAllItemsMultiStrategies = false;
            _param_filter = false;

            _positions_height = 300;

            _instrument_filter = "";

            // false produces empty lists with no placeholder rows.
            InitViewModel(false);
        }

        /// <summary>
        /// Keeps the array reference that is passed in; the caller's array is not copied.
        /// </summary>
        public void SetDemoItems(DemoItem[] DemoItems)
        {
            this._items_demo = DemoItems;
        }
        [Persist("ItemsDemo", Ignore = true)]
        public DemoItem[] ItemsDemo
        {
            get
            { return _items_demo; }
        }

        /// <summary>
        /// With bData false, every list starts empty. With bData true, the lists are rebuilt around
        /// ID -1 placeholder rows, and the condition, event and action-type lists keep whatever
        /// they held before. Both paths append the SL/TP choices and reset the defaults. The method
        /// always returns true.
        /// </summary>
        public bool InitViewModel(bool bData)
        {
            if (bData == false)
            {
                // Empty lists matter for the Insert methods: InsertExpert, InsertTerminal and
                // InsertMultiStrategy add nothing while their list has zero items.
                _items_terminals = new List<ViewModelTerminals>();
                _items_experts = new List<ViewModelExperts>();
                _items_news = new List<ViewModelNews>();
                _items_strategies = new List<ViewModelStrategies>();
                _items_positions = new List<ViewModelPositions>();
                _items_multistrategies = new List<ViewModelMultiStrategies>();
                _items_condition_countries = new List<ViewModelConditionCountry>();
                _items_condition_events = new List<ViewModelConditionEvent>();
                _items_action_types = new List<ViewModelActionType>();
            }
            else
            {
                // The order of these calls matters. CreateStrategies reads the last row of
                // ItemsTerminals, ItemsExperts and ItemsNews through the properties, so those
                // three lists must be assigned first.
                _items_terminals = CreateTerminals();
                _items_experts = CreateExperts();
                _items_news = CreateNews();
                _items_strategies = CreateStrategies();
                _items_positions = CreatePositions();
                // CreateMultiStrategies returns an empty list with no placeholder. Because of
                // that, InsertMultiStrategy skips its insert until the list holds an entry.
                _items_multistrategies = CreateMultiStrategies();
            }

            // i runs 0, 5, …, 35, so each list gets 5, 10, …, 40 (eight values). Nothing is
            // cleared first, so calling InitViewModel a second time appends another eight values
            // to each list.
            for (int i = 0; i < 40; i += 5) _items_settings_sl.Add(i + 5);
            for (int i = 0; i < 40; i += 5) _items_settings_tp.Add(i + 5);

            // The defaults, 30 and 20, are both among the generated choices, so a picker bound to
            // these lists can show them.
            _setting_sl = 30;
            _setting_tp = 20;

            // These settings are reset on every InitViewModel call, replacing any value assigned
            // before it.
            _setting_posmodstrategy = false;
            _setting_posmodterminal = true;
            _setting_rememberpassword = true;
            _setting_loaddefault = false;


            return true;
        }
        #endregion

        #region Properties & Fields
        /// <summary>
        /// Persisted stop-loss choice. The setter returns early on an equal value, so re-setting
        /// the same number raises no event.
        /// </summary>
        [Persist("settingSL", Ignore = false)]
        public int settingSL
        {
            get
            {
                return _setting_sl;
            }
            set
            {
                if (_setting_sl == value)
                    return;

                _setting_sl = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Not persisted: InitViewModel regenerates the choices. The setter compares list
        /// references, so editing the list in place raises nothing.
        /// </summary>
        [Persist("itemsSettingSL", Ignore = true)]
        public List<int> itemsSettingSL
        {
            get
            {
                return _items_settings_sl;
            }
            set
            {
                if (_items_settings_sl == value) return;
                _items_settings_sl = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted take-profit choice. Like settingSL, it raises PropertyChanged only when the
        /// value actually changes.
        /// </summary>
        [Persist("settingTP", Ignore = false)]
        public int settingTP
        {
            get
            {
                return _setting_tp;
            }
            set
            {
                if (_setting_tp == value)
                    return;

                _setting_tp = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Same pattern as itemsSettingSL: not stored, and change is detected by reference only.
        /// </summary>
        [Persist("itemsSettingTP", Ignore = true)]
        public List<int> itemsSettingTP
        {
            get
            {
                return _items_settings_tp;
            }
            set
            {
                if (_items_settings_tp == value) return;
                _items_settings_tp = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted flag. The constructor path sets it to false through InitViewModel.
        /// </summary>
        [Persist("settingPosModStrategy", Ignore = false)]
        public bool settingPosModStrategy
        {
            get { return _setting_posmodstrategy; }
            set
            {
                if (_setting_posmodstrategy == value) return;
                _setting_posmodstrategy = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted flag. InitViewModel sets it to true.
        /// </summary>
        [Persist("settingPosModTerminal", Ignore = false)]
        public bool settingPosModTerminal
        {
            get { return _setting_posmodterminal; }
            set
            {
                if (_setting_posmodterminal == value) return;
                _setting_posmodterminal = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted flag. InitViewModel defaults it to true, so new configs remember the password
        /// unless the user turns it off.
        /// </summary>
        [Persist("settingRememberPassword", Ignore = false)]
        public bool settingRememberPassword
        {
            get { return _setting_rememberpassword; }
            set
            {
                if (_setting_rememberpassword == value) return;
                _setting_rememberpassword = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted flag. InitViewModel defaults it to false.
        /// </summary>
        [Persist("settingLoadDefault", Ignore = false)]
        public bool settingLoadDefault
        {
            get { return _setting_loaddefault; }
            set
            {
                if (_setting_loaddefault == value) return;
                _setting_loaddefault = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted username. Its string comparison is by value, so assigning the same text again
        /// raises no event.
        /// </summary>
        [Persist("loginUsername", Ignore = false)]
        public string loginUsername
        {
            get
            {
                return _login_username;
            }
            set
            {
                if (_login_username == value)
                    return;

                _login_username = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The remembered password in memory; the config keeps it only as loginPasswordProtected.
        /// </summary>
        [Persist("loginPassword", Ignore = true)]
        public string loginPassword
        {
            get
            {
                return _login_password;
            }
            set
            {
                if (_login_password == value)
                    return;

                // Only the plain field changes here. loginPasswordProtected computes its encrypted
                // form from this field on every read.
                _login_password = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// loginPassword encrypted for the Windows user (DPAPI). A value this user can't decrypt,
        /// such as one from another user's config, reads as no password.
        /// </summary>
        [Persist("loginPasswordProtected", Ignore = false)]
        public string loginPasswordProtected
        {
            // The empty or null case returns "" instead of encrypting zero bytes. The setter reads
            // "" back as no password, so the round trip stays consistent.
            get
            {
                if (string.IsNullOrEmpty(_login_password)) return "";
                // Steps: UTF-8 bytes, then DPAPI Protect with no extra entropy and CurrentUser
                // scope, then Base64 so the ciphertext fits in a text config value.
                return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(_login_password), null, DataProtectionScope.CurrentUser));
            }
            // This reverses the getter: Base64 decode, Unprotect, then UTF-8 decode. It writes the
            // field directly and raises no PropertyChanged, so a binding on loginPassword is not
            // notified when the config loads it.
            set
            {
                // Malformed Base64 and a failed DPAPI decryption both fall into the catch.
                try
                {
                    _login_password = string.IsNullOrEmpty(value) ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
                }
                catch (Exception)
                {
                    _login_password = "";
                }
            }
        }

        /// <summary>
        /// Persisted window width. It is never initialised here, so it starts at 0 until a config
        /// supplies a value.
        /// </summary>
        [Persist("windowWidth", Ignore = false)]
        public int windowWidth
        {
            get { return _window_width; }
            set
            {
                if (_window_width == value) return;
                _window_width = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted window height. Like the width, it starts at 0.
        /// </summary>
        [Persist("windowHeight", Ignore = false)]
        public int windowHeight
        {
            get { return _window_height; }
            set
            {
                if (_window_height == value) return;
                _window_height = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted maximised state.
        /// </summary>
        [Persist("windowMaximized", Ignore = false)]
        public bool windowMaximized
        {
            get { return _window_maximized; }
            set
            {
                if (_window_maximized == value) return;
                _window_maximized = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted splitter height. It starts at 0 unless loaded.
        /// </summary>
        [Persist("splitHeight", Ignore = false)]
        public int splitHeight
        {
            get { return _split_height; }
            set
            {
                if (_split_height == value) return;
                _split_height = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted height of the positions pane. The constructor default is 300.
        /// </summary>
        [Persist("positionsHeight", Ignore = false)]
        public int positionsHeight
        {
            get
            {
                return _positions_height;
            }
            set
            {
                if (_positions_height == value)
                    return;

                _positions_height = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Session-only "select all" flags. These setters skip the equality check and raise
        /// PropertyChanged on every assignment.
        /// </summary>
        [Persist("isAllItemsStrategies", Ignore = true)]
        public bool isAllItemsStrategies
        {
            get
            {
                return _isAllItemsStrategies;
            }
            set
            {
                _isAllItemsStrategies = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Same pattern as isAllItemsStrategies: not persisted, always notifies.
        /// </summary>
        [Persist("isAllItemsExperts", Ignore = true)]
        public bool isAllItemsExperts
        {
            get
            {
                return _isAllItemsExperts;
            }
            set
            {
                _isAllItemsExperts = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Same pattern: not persisted, always notifies.
        /// </summary>
        [Persist("isAllItemsTerminals", Ignore = true)]
        public bool isAllItemsTerminals
        {
            get
            {
                return _isAllItemsTerminals;
            }
            set
            {
                _isAllItemsTerminals = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Same pattern. The constructor starts this flag true.
        /// </summary>
        [Persist("isAllItemsPositions", Ignore = true)]
        public bool isAllItemsPositions
        {
            get
            {
                return _isAllItemsPositions;
            }
            set
            {
                _isAllItemsPositions = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Same pattern: not persisted, always notifies.
        /// </summary>
        [Persist("isAllItemsMultiStrategies", Ignore = true)]
        public bool isAllItemsMultiStrategies
        {
            get
            {
                return _isAllItemsMultiStrategies;
            }
            set
            {
                _isAllItemsMultiStrategies = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Selections are session-only. Each setter compares references before notifying.
        /// </summary>
        [Persist("ItemsSelectedStrategy", Ignore = true)]
        public ViewModelStrategies ItemsSelectedStrategy
        {
            get { return _items_selected_strategies; }
            set
            {
                if (_items_selected_strategies == value) return;
                _items_selected_strategies = value; OnPropertyChanged();
            }
        }

        [Persist("ItemsSelectedTerminal", Ignore = true)]
        public ViewModelTerminals ItemsSelectedTerminal
        {
            get { return _items_selected_terminals; }
            set
            {
                if (_items_selected_terminals == value) return;
                _items_selected_terminals = value; OnPropertyChanged();
            }
        }

        [Persist("ItemsSelectedExperts", Ignore = true)]
        public ViewModelExperts ItemsSelectedExperts
        {
            get { return _items_selected_experts; }
            set
            {
                if (_items_selected_experts == value) return;
                _items_selected_experts = value; OnPropertyChanged();
            }
        }

        [Persist("ItemsSelectedNews", Ignore = true)]
        public ViewModelNews ItemsSelectedNews
        {
            get { return _items_selected_news; }
            set
            {
                if (_items_selected_news == value) return;
                _items_selected_news = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// VisibilityMultiStrategyAction is derived from this field, so its change is raised here
        /// as well.
        /// </summary>
        [Persist("ItemsSelectedMultiStrategy", Ignore = true)]
        public ViewModelMultiStrategies ItemsSelectedMultiStrategy
        {
            get { return _items_selected_multistrategy; }
            set
            {
                if (_items_selected_multistrategy == value) return;
                // Without the second notification, the action panel bound to
                // VisibilityMultiStrategyAction would keep its old visibility after the selection
                // changes.
                _items_selected_multistrategy = value; OnPropertyChanged(); OnPropertyChanged("VisibilityMultiStrategyAction");
            }
        }

        /// <summary>
        /// Returns the text of a visibility value. It gives "Hidden" both for no selection and for
        /// the ID -1 placeholder row, so actions appear only for a real multi-strategy.
        /// </summary>
        [Persist("VisibilityMultiStrategyAction", Ignore = true)]
        public string VisibilityMultiStrategyAction
        {
            get
            {
                if (_items_selected_multistrategy != null && _items_selected_multistrategy.MultiStrategyID != -1)
                    return "Visible";
                else
                    return "Hidden";
            }
        }

        /// <summary>
        /// Persisted with one "Country" child per entry. Only InitViewModel(false) creates this
        /// list.
        /// </summary>
        [Persist("ConditionCountries", ChildName = "Country", Ignore = false)]
        public List<ViewModelConditionCountry> ItemsConditionCountries
        {
            get { return _items_condition_countries; }
            set
            {
                if (_items_condition_countries == value) return;
                _items_condition_countries = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted with one "Event" child per entry, the same as the countries list.
        /// </summary>
        [Persist("ConditionEvents", ChildName = "Event", Ignore = false)]
        public List<ViewModelConditionEvent> ItemsConditionEvents
        {
            get { return _items_condition_events; }
            set
            {
                if (_items_condition_events == value) return;
                _items_condition_events = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted with one "Type" child per entry.
        /// </summary>
        [Persist("ActionTypes", ChildName = "Type", Ignore = false)]
        public List<ViewModelActionType> ItemsActionTypes
        {
            get { return _items_action_types; }
            set
            {
                if (_items_action_types == value) return;
                _items_action_types = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Copies the "select all" flag onto every strategy except the ID -1 placeholder. It walks
        /// the list of App.rockyModel.mainModel, not this instance's own list.
        /// </summary>
        public void SelectAllStrategies()
        {
            bool isAll = this._isAllItemsStrategies;

            foreach (ViewModelStrategies item in App.rockyModel.mainModel.ItemsStrategies)
            {
                if (item.StrategyID != -1)
                {
                    item.setSelected(isAll);
                }
            }
        }

        /// <summary>
        /// Same as SelectAllStrategies, for experts, again skipping the placeholder.
        /// </summary>
        public void SelectAllExperts()
        {
            bool isAll = this._isAllItemsExperts;

            foreach (ViewModelExperts item in App.rockyModel.mainModel.ItemsExperts)
            {
                if (item.ExpertID != -1)
                {
                    item.setSelected(isAll);
                }
            }
        }

        /// <summary>
        /// Same as SelectAllStrategies, for terminals, skipping the placeholder.
        /// </summary>
        public void SelectAllTerminals()
        {
            bool isAll = this._isAllItemsTerminals;

            foreach (ViewModelTerminals item in App.rockyModel.mainModel.ItemsTerminals)
            {
                if (item.TerminalID != -1)
                {
                    item.setSelected(isAll);
                }
            }
        }

        /// <summary>
        /// Positions have no placeholder row, so every item receives the flag without filtering.
        /// </summary>
        public void SelectAllPositions()
        {
            bool isAll = this._isAllItemsPositions;

            foreach (ViewModelPositions item in App.rockyModel.mainModel.ItemsPositions)
            {
                item.setSelected(isAll);
            }
        }

        /// <summary>
        /// Same pattern for multi-strategies, skipping ID -1.
        /// </summary>
        public void SelectAllMultiStrategies()
        {
            bool isAll = this._isAllItemsMultiStrategies;

            foreach (ViewModelMultiStrategies item in App.rockyModel.mainModel.ItemsMultiStrategies)
            {
                if (item.MultiStrategyID != -1)
                {
                    item.setSelected(isAll);
                }
            }
        }

        /// <summary>
        /// The list properties have no setters. Callers change the same List instance in place, and
        /// only InitViewModel replaces it.
        /// </summary>
        [Persist("Terminals", ChildName = "Terminal", Ignore = false)]
        public List<ViewModelTerminals> ItemsTerminals
        {
            get { return _items_terminals; }
        }

        [Persist("Strategies", ChildName = "Strategy", Ignore = false)]
        public List<ViewModelStrategies> ItemsStrategies
        {
            get { return _items_strategies; }
        }

        /// <summary>
        /// This attribute omits Ignore, unlike its neighbours.
        /// </summary>
        [Persist("Experts", ChildName = "Expert")]
        public List<ViewModelExperts> ItemsExperts
        {
            get { return _items_experts; }
        }

        /// <summary>
        /// This attribute also omits Ignore.
        /// </summary>
        [Persist("NewsList", ChildName = "NewsRef")]
        public List<ViewModelNews> ItemsNews
        {
            get { return _items_news; }
        }

        [Persist("Positions", ChildName = "Position", Ignore = false)]
        public List<ViewModelPositions> ItemsPositions
        {
            get
            {
                return _items_positions;
            }
        }

        [Persist("MultiStrategies", ChildName = "MultiStrategy", Ignore = false)]
        public List<ViewModelMultiStrategies> ItemsMultiStrategies
        {
            get { return _items_multistrategies; }
        }

        /// <summary>
        /// The protocol queue is runtime-only and is never written to the config.
        /// </summary>
        [Persist("ItemsProtocols", Ignore = true)]
        public List<ProtocolInfo> ItemsProtocols
        {
            get { return _items_protocols; }
        }
        #endregion

        #region Functions for binder
        /// <summary>
        /// Finds the parent row by StrategyUnique and copies the news from the row just before it.
        /// When that news has a datetime of at least 18 characters, it fills the schedule
        /// parameters from it. The new strategy is then inserted at the parent's index. Example:
        /// parent at index 3 takes news from index 2; the new row goes to 3 and the parent moves to
        /// 4. If no parent matches, nothing is inserted.
        /// </summary>
        public void InsertStrategy(ViewModelStrategies newStrategy, ViewModelStrategies parent)
        {
            int loop = 0;

            for (loop = 0; loop < ItemsStrategies.Count; loop++)
            {
                if (ItemsStrategies[loop].StrategyUnique == parent.StrategyUnique)
                {
                    newStrategy.StrategyNews = ItemsStrategies[loop - 1].StrategyNews;

                    // The substrings read characters 0–3, 5–6, 8–9, 11–12 and 14–15, which match a
                    // "yyyy-MM-dd HH:mm…" layout. The length check keeps Substring(14, 2) inside
                    // the string.
                    if (newStrategy.StrategyNews.EvtDatetime.Length >= 18)
                    {
                        int i;

                        for (i = 0; i < newStrategy.StrategyParams.Count; i++)
                        {
                            if (newStrategy.StrategyParams[i].ParamName == "SchYear")
                                newStrategy.StrategyParams[i].ParamValue = newStrategy.StrategyNews.EvtDatetime.Substring(0, 4);
                            else if (newStrategy.StrategyParams[i].ParamName == "SchMonth")
                                newStrategy.StrategyParams[i].ParamValue = newStrategy.StrategyNews.EvtDatetime.Substring(5, 2);
                            else if (newStrategy.StrategyParams[i].ParamName == "SchDay")
                                newStrategy.StrategyParams[i].ParamValue = newStrategy.StrategyNews.EvtDatetime.Substring(8, 2);
                            else if (newStrategy.StrategyParams[i].ParamName == "SchHour")
                                newStrategy.StrategyParams[i].ParamValue = newStrategy.StrategyNews.EvtDatetime.Substring(11, 2);
                            else if (newStrategy.StrategyParams[i].ParamName == "SchMinute")
                                newStrategy.StrategyParams[i].ParamValue = newStrategy.StrategyNews.EvtDatetime.Substring(14, 2);
                        }
                    }

                    ItemsStrategies.Insert(loop, newStrategy);
                    break;
                }
            }

            // This fires whether or not an insert happened. Its handler refreshes the strategies
            // grid.
            OnPropertyChanged("ItemsStrategies");

            // The ID -1 placeholder is inserted silently, without a user notice.
            if (newStrategy.StrategyID != -1)
                Global.PushNotice("New strategy added " + newStrategy.StrategyName);

        }
        /// <summary>
        /// Inserts just before the last row, the placeholder, so the placeholder stays at the end.
        /// Example: with 3 items, the insert is at index 2 and the placeholder moves to 3. An empty
        /// list gets nothing and no notice is shown.
        /// </summary>
        public void InsertExpert(ViewModelExperts newExpert)
        {
            if (ItemsExperts.Count > 0)
            {
                ItemsExperts.Insert(ItemsExperts.Count - 1, newExpert);
                OnPropertyChanged("ItemsExperts");

                Global.PushNotice("New expertadvisor added " + newExpert.ExpertName);
            }
        }
        /// <summary>
        /// Same placement rule as InsertExpert, applied to terminals.
        /// </summary>
        public void InsertTerminal(ViewModelTerminals newTerminal)
        {
            if (ItemsTerminals.Count > 0)
            {
                ItemsTerminals.Insert(ItemsTerminals.Count - 1, newTerminal);
                OnPropertyChanged("ItemsTerminals");

                Global.PushNotice("New terminal added " + newTerminal.TerminalName);
            }
        }

        /// <summary>
        /// Appends, since positions have no placeholder. Passing bNotify false lets a caller add
        /// many positions and refresh the grids once.
        /// </summary>
        public void InsertPosition(ViewModelPositions newPosition, bool bNotify)
        {
            ItemsPositions.Add( newPosition );

            if( bNotify )
            {
                OnPropertyChanged("ItemsPositions");
            }
        }

        /// <summary>
        /// Same placement rule as InsertExpert. This list starts empty after InitViewModel, so
        /// nothing is inserted until it has at least one row.
        /// </summary>
        public void InsertMultiStrategy(ViewModelMultiStrategies newMultiStrategy)
        {
            if (ItemsMultiStrategies.Count > 0)
            {
                ItemsMultiStrategies.Insert(ItemsMultiStrategies.Count - 1, newMultiStrategy);
                OnPropertyChanged("ItemsMultiStrategies");

                Global.PushNotice("New Auto-Trading added " + newMultiStrategy.MultiStrategyName);
            }
        }

        /// <summary>
        /// Refuses a running strategy and returns false. Otherwise it unloads the strategy from the
        /// sheet and clears a matching selection. It then releases the strategy's terminal and
        /// expert references and removes it from the list. bForce is not read.
        /// </summary>
        public bool RemoveStrategy(ViewModelStrategies strategy, bool bForce = false)
        {
            if (strategy.StrategyStatusRun == UserStatusCode.STRATEGY_RUN_YES)
            {
                Global.PushError("Unload the loaded strategy before removing");
                return false;
            }

            if (App.rockyModel != null)
            {
                App.rockyModel.sheetStrategies.UnloadStrategyManual(strategy);

                if (App.rockyModel.mainModel.ItemsSelectedStrategy != null &&
                        App.rockyModel.mainModel.ItemsSelectedStrategy.StrategyID == strategy.StrategyID)
                {
                    App.rockyModel.mainModel.ItemsSelectedStrategy = null;
                }
            }

            // RemoveTerminal and RemoveExpert refuse while these counts are above zero, so these
            // decrements are what later allow those rows to be deleted.
            strategy.StrategyTerminal.TerminalRefs--;
            strategy.StrategyExpert.ExpertRefs--;
            strategy.IsSelected = false;

            // List.Remove matches by reference. A strategy not in the list still has its
            // references decremented.
            ItemsStrategies.Remove(strategy);
            OnPropertyChanged("ItemsStrategies");

            if (strategy.StrategyID != -1)
                Global.PushNotice("Strategy removed " + strategy.StrategyName);

            return true;
        }
        /// <summary>
        /// The ID -1 placeholder reports success without being removed, which keeps it as the last
        /// row. An expert still used by strategies or actions is refused with an error.
        /// </summary>
        public bool RemoveExpert(ViewModelExperts expert)
        {
            if (expert.ExpertID == -1)
                return true;

            if (expert.ExpertRefs > 0)
            {
                Global.PushError(expert.ExpertName + " is already in use (" + expert.ExpertRefs + ")");
                return false;
            }

            if (App.rockyModel != null)
            {
                if (App.rockyModel.mainModel.ItemsSelectedExperts != null &&
                        App.rockyModel.mainModel.ItemsSelectedExperts.ExpertID == expert.ExpertID)
                {
                    App.rockyModel.mainModel.ItemsSelectedExperts = null;
                }
            }

            expert.IsSelected = false;

            ItemsExperts.Remove(expert);
            OnPropertyChanged("ItemsExperts");
            Global.PushNotice("Expertadvisor removed " + expert.ExpertName);

            return true;
        }
        /// <summary>
        /// Same rules as RemoveExpert: the placeholder is kept, and a terminal in use is refused.
        /// </summary>
        public bool RemoveTerminal(ViewModelTerminals terminal)
        {
            if (terminal.TerminalID == -1)
                return true;

            if (terminal.TerminalRefs > 0)
            {
                Global.PushError(terminal.TerminalName + " is already in use (" + terminal.TerminalRefs + ")");
                return false;
            }

            if (App.rockyModel != null)
            {
                if (App.rockyModel.mainModel.ItemsSelectedTerminal != null &&
                        App.rockyModel.mainModel.ItemsSelectedTerminal.TerminalID == terminal.TerminalID)
                {
                    App.rockyModel.mainModel.ItemsSelectedTerminal = null;
                }
            }

            terminal.IsSelected = false;

            ItemsTerminals.Remove(terminal);
            OnPropertyChanged("ItemsTerminals");
            Global.PushNotice("Terminal removed " + terminal.TerminalName);

            return true;
        }
        /// <summary>
        /// Returns true even when the position was not in the list.
        /// </summary>
        public bool RemovePosition(ViewModelPositions position)
        {
            ItemsPositions.Remove(position);

            OnPropertyChanged("ItemsPositions");

            return true;
        }


        /// <summary>
        /// Releases the terminal and expert references of every action, clears a matching
        /// selection, and removes the row. Unlike RemoveStrategy it does no running check. bNotice
        /// false suppresses only the user notice, not the grid refresh.
        /// </summary>
        public bool RemoveMultiStrategy(ViewModelMultiStrategies multiStrategy, bool bNotice = true)
        {
            int i;

            for (i = 0; i < multiStrategy.MultiStrategyActions.Count; i++)
            {
                multiStrategy.MultiStrategyActions[i].ActionTerminal.TerminalRefs--;
                multiStrategy.MultiStrategyActions[i].ActionExpert.ExpertRefs--;
            }

            if (App.rockyModel != null)
            {
                if (App.rockyModel.mainModel.ItemsSelectedMultiStrategy != null &&
                        App.rockyModel.mainModel.ItemsSelectedMultiStrategy.MultiStrategyID == multiStrategy.MultiStrategyID)
                {
                    App.rockyModel.mainModel.ItemsSelectedMultiStrategy = null;
                }
            }


            multiStrategy.IsSelected = false;
            ItemsMultiStrategies.Remove(multiStrategy);
            OnPropertyChanged("ItemsMultiStrategies");
            if (multiStrategy.MultiStrategyID != -1 && bNotice)
                Global.PushNotice("Auto-Trading removed " + multiStrategy.MultiStrategyName);

            return true;
        }

        /// <summary>
        /// An entry whose content, description and file path all match one already queued is
        /// dropped. string.Compare here is culture-sensitive and case-sensitive, and two nulls
        /// compare as equal.
        /// </summary>
        public void PushProtocol(ProtocolInfo protocol)
        {
            // 중복 체크
            for (int i = 0; i < ItemsProtocols.Count; i++)
            {
                if (string.Compare(ItemsProtocols[i].sContent, protocol.sContent) == 0 &&
                        string.Compare(ItemsProtocols[i].sDescription, protocol.sDescription) == 0 &&
                        string.Compare(ItemsProtocols[i].sFilePath, protocol.sFilePath) == 0)
                {
                    return;
                }
            }

            ItemsProtocols.Add(protocol);
        }
        /// <summary>
        /// Removes by reference and shows the protocol's description as a notice. It always returns
        /// true.
        /// </summary>
        public bool PopProtocol(ProtocolInfo protocol)
        {
            ItemsProtocols.Remove(protocol);
            Global.PushNotice(protocol.sDescription);

            return true;
        }
        /// <summary>
        /// Writes the oldest queued command of each terminal to its protocol.json once the file is
        /// gone (the EA takes it away when it has read it), then pops it. Called once a second.
        /// </summary>
        public void WriteProtocols()
        {
            // Records which paths have been handled, so each file gets at most one write per call.
            // The queue is in insertion order, so the first entry for a path is its oldest.
            List<string> listPaths = new List<string>();
            // The loop runs over a snapshot because PopProtocol removes items from ItemsProtocols
            // while it runs.
            foreach (ProtocolInfo protocol in ItemsProtocols.ToArray())
            {
                // The path is recorded before the existence check, so later entries for a busy
                // path also wait until the next call.
                if (listPaths.Contains(protocol.sFilePath)) continue;
                listPaths.Add(protocol.sFilePath);
                try
                {
                    // An existing file means the previous command for that path has not been
                    // consumed yet, so this entry stays queued.
                    if (System.IO.File.Exists(protocol.sFilePath)) continue;
                    System.IO.File.WriteAllText(protocol.sFilePath, protocol.sContent);
                    // The entry is popped only after the write succeeds. If the write throws, it
                    // is logged and retried on the next call.
                    PopProtocol(protocol);
                }
                catch (Exception ex)
                {
                    // The stack trace's frame 0 is this method, giving the log a file and line.
                    // Both stay empty without debug symbols.
                    Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
                }
            }
        }
        /// <summary>
        /// Drops every queued protocol whose file path contains strDatapath as a substring.
        /// Decrementing i after RemoveAt rechecks the same index. Example: if entries 0 and 1 both
        /// match, entry 0 is removed, i returns to 0, and the former entry 1 is checked there.
        /// </summary>
        public bool RemoveProtocol(string strDatapath)
        {
            for (int i = 0; i < ItemsProtocols.Count; i++)
            {
                var pos = ItemsProtocols[i].sFilePath.IndexOf(strDatapath);

                if (pos > -1)
                    ItemsProtocols.RemoveAt(i--);
            }

            return true;
        }
        #endregion

        #region INotify
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// When nothing is subscribed, this returns without refreshing any grid either. For the
        /// list property names, it also refreshes the bound data grids on the sheets. A refresh
        /// throws while a row is being edited, so the catch cancels the edit and logs instead.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

                // Grids bound to plain List<T> do not see items added or removed, so this explicit
                // Items.Refresh is what makes those changes visible.
                if (propertyName == "ItemsStrategies")
                {
                    try
                    {
                        App.rockyModel.sheetStrategies.dg_strategies.Items.Refresh();
                    }
                    catch (Exception ex)
                    {
                        App.rockyModel.sheetStrategies.dg_strategies.CancelEdit();
                        Global.PushException(ex.Message,
                                                new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(),
                                                new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                    }
                }
                else if (propertyName == "ItemsExperts")
                {
                    // Refresh list
                    try
                    {
                        App.rockyModel.sheetExperts.dg_experts.Items.Refresh();
                    }
                    catch (Exception ex)
                    {
                        App.rockyModel.sheetExperts.dg_experts.CancelEdit();
                        Global.PushException(ex.Message,
                                                new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(),
                                                new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                    }

                    // Update filter contents
                    App.rockyModel.sheetStrategies.UpdateComboFilter();
                    // The strategy and multi-strategy sheets offer experts in their combo filters,
                    // so both filters are rebuilt.
                    App.rockyModel.sheetMultiStrategies.UpdateComboFilter();
                }
                else if (propertyName == "ItemsTerminals")
                {
                    // Refresh list
                    try
                    {
                        App.rockyModel.sheetTerminals.dg_terminals.Items.Refresh();
                    }
                    catch (Exception ex)
                    {
                        App.rockyModel.sheetTerminals.dg_terminals.CancelEdit();
                        Global.PushException(ex.Message,
                                                new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(),
                                                new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                    }

                    // Update filter contents
                    App.rockyModel.sheetStrategies.UpdateComboFilter();
                    // The same two filters also list terminals, so both are rebuilt for terminal
                    // changes.
                    App.rockyModel.sheetMultiStrategies.UpdateComboFilter();
                }
                else if (propertyName == "ItemsPositions")
                {
                    // Refresh list
                    try
                    {
                        // Positions appear on both the strategies sheet and the positions sheet,
                        // so both grids are refreshed and, on failure, both edits are cancelled.
                        App.rockyModel.sheetStrategies.dg_positions.Items.Refresh();
                        App.rockyModel.sheetPositions.dg_positions.Items.Refresh();
                    }
                    catch (Exception ex)
                    {
                        App.rockyModel.sheetStrategies.dg_positions.CancelEdit();
                        App.rockyModel.sheetPositions.dg_positions.CancelEdit();
                        Global.PushException(ex.Message,
                                                new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(),
                                                new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                    }
                }
                else if (propertyName == "ItemsMultiStrategies")
                {
                    // Refresh list
                    try
                    {
                        // The multi-strategy grid is refreshed the same way.
                        App.rockyModel.sheetMultiStrategies.dg_multistrategies.Items.Refresh();
                    }
                    catch (Exception ex)
                    {
                        App.rockyModel.sheetMultiStrategies.dg_multistrategies.CancelEdit();
                        Global.PushException(ex.Message,
                                                new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(),
                                                new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                    }
                }
            }
        }
        #endregion

        #region Getter
        /// <summary>
        /// Linear search that returns the first expert with this ID, or null. Passing -1 returns
        /// the placeholder row.
        /// </summary>
        public ViewModelExperts GetExpertInfo(int nExpertID)
        {
            for (int i = 0; i < ItemsExperts.Count; i++)
            {
                if (ItemsExperts[i].ExpertID == nExpertID)
                {
                    return ItemsExperts[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Same search for terminals. Unmatched IDs give null.
        /// </summary>
        public ViewModelTerminals GetTerminalInfo(int nTerminalID)
        {
            for (int i = 0; i < ItemsTerminals.Count; i++)
            {
                if (ItemsTerminals[i].TerminalID == nTerminalID)
                {
                    return ItemsTerminals[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Same search for strategies, returning the first match.
        /// </summary>
        public ViewModelStrategies GetStrategyInfo(int nStrategyID)
        {
            for (int i = 0; i < ItemsStrategies.Count; i++)
            {
                if (ItemsStrategies[i].StrategyID == nStrategyID)
                {
                    return ItemsStrategies[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Two string properties are derived from this flag, so their change events are raised with
        /// it.
        /// </summary>
        [Persist("serverAlive", Ignore = true)]
        public bool serverAlive
        {
            get
            {
                return _server_alive;
            }
            set
            {
                if (_server_alive == value) return;
                _server_alive = value;

                OnPropertyChanged();
                OnPropertyChanged("serverAliveYes");
                OnPropertyChanged("serverAliveNo");
            }
        }
        /// <summary>
        /// "Visible" while the server is alive. It is always the opposite of serverAliveNo, so
        /// exactly one of the two indicators shows.
        /// </summary>
        [Persist("serverAliveYes", Ignore = true)]
        public string serverAliveYes
        {
            get
            {
                if (_server_alive == false) return "Hidden";
                else return "Visible";
            }
        }
        /// <summary>
        /// "Visible" while the server is down.
        /// </summary>
        [Persist("serverAliveNo", Ignore = true)]
        public string serverAliveNo
        {
            get
            {
                if (_server_alive == false) return "Visible";
                else return "Hidden";
            }
        }

        /// <summary>
        /// Session-only flag that notifies only on a real change.
        /// </summary>
        [Persist("socketAuthorized", Ignore = true)]
        public bool socketAuthorized
        {
            get
            {
                return _socket_authorized;
            }
            set
            {
                if (_socket_authorized == value) return;
                _socket_authorized = value;

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Persisted parameter filter, unlike instrumentFilter below.
        /// </summary>
        [Persist("paramFilter", Ignore = false)]
        public bool paramFilter
        {
            get
            {
                return _param_filter;
            }
            set
            {
                if (_param_filter == value) return;
                _param_filter = value;

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The instrument filter text is not persisted and starts as "" each run.
        /// </summary>
        [Persist("instrumentFilter", Ignore = true)]
        public string instrumentFilter
        {
            get
            {
                return _instrument_filter;
            }
            set
            {
                if (_instrument_filter == value) return;
                _instrument_filter = value;

                OnPropertyChanged();
            }
        }
        #endregion

        #region Misc
        /// <summary>
        /// Builds a list holding only the ID -1 placeholder, marked as the last row. InsertExpert
        /// places new experts ahead of it.
        /// </summary>
        private List<ViewModelExperts> CreateExperts()
        {
            var items = new List<ViewModelExperts>()
            {
                new ViewModelExperts()
                {
                    ExpertID = -1,
                    ExpertName = "",
                    ExpertLastRow = true,
                }
            };

            return items;
        }
        /// <summary>
        /// Same placeholder pattern for terminals.
        /// </summary>
        private List<ViewModelTerminals> CreateTerminals()
        {
            var items = new List<ViewModelTerminals>()
            {
                new ViewModelTerminals()
                {
                    TerminalID = -1,
                    TerminalName = "",
                    TerminalLastRow = true,
                }
            };

            return items;
        }
        /// <summary>
        /// The news placeholder uses the string "-1" for both IDs, not a numeric -1.
        /// </summary>
        private List<ViewModelNews> CreateNews()
        {
            var items = new List<ViewModelNews>()
            {
                new ViewModelNews()
                {
                    EvtID = "-1",
                    EvtReportID = "-1",
                }
            };

            return items;
        }
        /// <summary>
        /// Links the placeholder strategy to the last terminal, expert and news rows. Each of those
        /// lists must already hold at least one item, since Count-1 is -1 on an empty list.
        /// </summary>
        private List<ViewModelStrategies> CreateStrategies()
        {
            var items = new List<ViewModelStrategies>()
            {
                new ViewModelStrategies()
                {
                    StrategyID = -1,
                    StrategyName = "",
                    StrategyTerminal = ItemsTerminals[ItemsTerminals.Count-1],
                    StrategyExpert = ItemsExperts[ItemsExperts.Count-1],
                    StrategyNews = ItemsNews[ItemsNews.Count-1],
                    StrategyLastRow = true,
                }
            };

            return items;
        }

        /// <summary>
        /// No placeholder here, which fits SelectAllPositions applying the flag to every position
        /// without filtering.
        /// </summary>
        List<ViewModelPositions> CreatePositions()
        {
            var items = new List<ViewModelPositions>();

            return items;
        }
        /// <summary>
        /// Empty with no placeholder row.
        /// </summary>
        private List<ViewModelMultiStrategies> CreateMultiStrategies()
        {
            var items = new List<ViewModelMultiStrategies>();

            return items;
        }
        #endregion
    }
}
