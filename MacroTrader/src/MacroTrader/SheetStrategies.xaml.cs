/*
 * Runs a WPF sheet that shows trading strategies grouped under news events, along with their
 * parameters, instruments and open positions, all kept in the shared MainWindowViewModel. To load
 * a strategy into a MetaTrader terminal, it unpacks an expert archive into the terminal's MQL
 * folders, writes a chart template and queues a JSON command through PushProtocol. Unloading and
 * position actions queue further commands the same way. A one-second timer started by InitModel
 * reads each strategy's chart files to set its run status. Every 300 ticks the same timer
 * downloads news, loads strategies whose scheduled time has passed and applies multi-strategy
 * rules. In ItemsStrategies each event group is a header row and a last row, both with StrategyID
 * -1, with the real strategies between them; most methods skip ID -1 rows and depend on this
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MacroTrader.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalsaTra;
using ShareLib.Mx4Manager;
using static JalsaTra.Global;
using static System.Globalization.CultureInfo;

namespace MacroTrader
{
    /// <summary>
    /// Interaction logic for SheetStrategies.xaml
    /// </summary>
    public partial class SheetStrategies : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set to true on the first timer tick through App.rockyModel.sheetStrategies, before the
        /// first news download has finished.
        /// </summary>
        public bool bNewsDownloaded;
        /// <summary>
        /// The shared view model, taken from DataContext in the constructor; every list and
        /// selection this sheet shows lives there.
        /// </summary>
        private MainWindowViewModel _model;
        /// <summary>
        /// Counts timer ticks modulo 300; the periodic block in dispatcherTimer_Tick runs when it
        /// is zero, so on the first tick and then once every 300 ticks.
        /// </summary>
        private int _tickCount;
        /// <summary>
        /// True between dg_positions_BeginningEdit and the matching CellEditEnding or FinishEditing
        /// call; dg_positions_CellEditEnding acts only while it is set.
        /// </summary>
        public bool isInEditing;

        /// <summary>
        /// Binds to the application's main model, then colours the parameter-filter icon: the
        /// Deactive brush when paramFilter is on and the Active brush when it is off, the same
        /// mapping Button_ClickParamFilter uses.
        /// </summary>
        public SheetStrategies()
        {
            DataContext = App.rockyModel.mainModel;
            _model = (MainWindowViewModel)DataContext;

            InitializeComponent();
            if (_model.paramFilter)
            {
                icon_param_filter.Foreground = (SolidColorBrush)(System.Windows.Application.Current.Resources["ColorBtnParamProDeactive"]);
            }
            else
            {
                icon_param_filter.Foreground = (SolidColorBrush)(System.Windows.Application.Current.Resources["ColorBtnParamProActive"]);
            }
        }

        /// <summary>
        /// Completes setup after construction. It fills the expert and terminal search boxes, binds
        /// the two select-all checkboxes, registers UpdateTerminalExpert as the static callback
        /// ViewModelStrategies invokes, and starts the one-second status timer. Each call creates
        /// and starts a further timer of its own.
        /// </summary>
        public void InitModel()
        {
            UpdateComboFilter();

            checkall_strategies.DataContext = DataContext;
            isInEditing = false;
            checkall_positions.DataContext = DataContext;
            ViewModelStrategies.handlerUpdateTerminalExpert = UpdateTerminalExpert;
            var dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            // One-second interval; dispatcherTimer_Tick counts these ticks to space out the
            // heavier periodic work.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 1);
            dispatcherTimer.Start();
        }

        /// <summary>
        /// Rebinds the parameter and instrument grids for the selected strategy. When bRefresh is
        /// true it also rebinds and refreshes the strategy grid. Callers pass false when only the
        /// selected strategy changed, and true after rows are added, removed or filtered
        /// differently.
        /// </summary>
        public void UpdateView(bool bRefresh)
        {
            // With no selection, both detail grids get fresh empty lists instead of keeping the
            // previous strategy's rows.
            if (_model.ItemsSelectedStrategy == null)
            {
                this.dg_params.ItemsSource = new List<ViewModelParams>();
                this.dg_instruments.ItemsSource = new List<ViewModelInstruments>();
            }
            else
            {
                // Shows every parameter when paramFilter is true and only mandatory ones when it
                // is false; a parameter whose tooltip is "##" is hidden in both cases.
                dg_params.ItemsSource = _model.ItemsSelectedStrategy.StrategyParams.FindAll(
                    x => (_model.paramFilter == true || x.ParamMandatory == true) && x.ParamTooltip != "##");
                // The typed filter applies only when the terminal has instruments at all. It is
                // uppercased before the substring test, so typing "usd" looks for "USD" inside
                // each name.
                var sFilter = "";
                if (_model.ItemsSelectedStrategy.StrategyTerminal.TerminalInstruments.Count > 0)
                {
                    sFilter = _model.instrumentFilter;
                }
                sFilter = sFilter.ToUpper();
                // && binds tighter than ||, so the filter row (InstrumentFilter true) is always
                // listed, while every other row must be selected and contain the filter text, or
                // the filter must be empty.
                dg_instruments.ItemsSource = _model.ItemsSelectedStrategy.StrategyTerminal.TerminalInstruments.FindAll(
                    x => x.InstrumentFilter == true || x.IsSelected == true && (sFilter=="" || x.InstrumentName.IndexOf(sFilter)>-1));
                // Highlights the row whose name equals the strategy's instrument, leaving the
                // filter row out; Find returns null when nothing matches, which clears the
                // selection.
                dg_instruments.SelectedItem = ((List<ViewModelInstruments>)dg_instruments.ItemsSource).Find(
                    x => x.InstrumentFilter == false && x.InstrumentName == _model.ItemsSelectedStrategy.StrategyInstrument);
                // Rows are counted at 24 px each against the grid height less 32 px for the
                // header. When they overflow, the filter box gets an 18 px right margin. For
                // example, 10 rows in a 200 px grid give 240 > 168, so the margin is 18.
                if (this.dg_instruments.Items.Count * 24 > (this.dg_instruments.ActualHeight - 32))
                {
                    this.filter_instrument.Margin = new Thickness(0, 32, 18, 0);
                }
                else
                {
                    this.filter_instrument.Margin = new Thickness(0, 32, 0, 0);
                }
            }

            if (bRefresh)
            {
                try
                {
                    if (_model.ItemsSelectedNews != null)
                    {
                        // Only rows whose news display text equals the selected news are listed,
                        // which includes that group's header and last rows.
                        this.dg_strategies.ItemsSource = _model.ItemsStrategies.FindAll(
                            x => x.StrategyNews.EvtDispText == _model.ItemsSelectedNews.EvtDispText);
                    }
                    else
                    {
                        // FindAll with an always-true predicate builds a new list holding every
                        // row, so the grid is bound to a copy of the list and not to
                        // ItemsStrategies itself.
                        this.dg_strategies.ItemsSource = _model.ItemsStrategies.FindAll(
                            x => true);
                    }

                    dg_strategies.Items.Refresh();
                    dg_params.Items.Refresh();
                    dg_instruments.Items.Refresh();
                }
                catch (Exception e)
                {
                    // On failure, pending edits in all three grids are cancelled before the error
                    // is reported.
                    dg_strategies.CancelEdit();
                    dg_params.CancelEdit();
                    dg_instruments.CancelEdit();
                    // GetFrame(0) of a new StackTrace is the frame of the current method, so the
                    // report carries this file's name and line when debug symbols are present; the
                    // same pattern is used by every error report in this class.
                    Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                }
            }
        }

        /// <summary>
        /// Sets the placeholder texts and fills both search boxes, leaving out the entries whose ID
        /// is -1.
        /// </summary>
        public void UpdateComboFilter()
        {
            this.cmb_experts.m_sPlaceHolder = "Search for Expert Advisors";
            this.cmb_terminals.m_sPlaceHolder = "Search for Terminals";
            this.cmb_experts.ItemsSource = _model.ItemsExperts.FindAll(x => x.ExpertID != -1);
            this.cmb_terminals.ItemsSource = _model.ItemsTerminals.FindAll(x => x.TerminalID != -1);
        }

        /// <summary>
        /// Creates a strategy with a random ID and a name derived from it. It fills the strategy
        /// either from defaults (oldStrategy null) or as a copy of oldStrategy, then hands it to
        /// _model.InsertStrategy with parentStrategy as the anchor row. Returns null without
        /// inserting anything when no usable terminal or expert exists.
        /// </summary>
        private ViewModelStrategies AddStrategy(ViewModelStrategies oldStrategy, ViewModelStrategies parentStrategy)
        {
            var strategy = new ViewModelStrategies();
            strategy.StrategyID = GetRandom();
            // The name is "ST-" plus the ID padded to at least five digits: ID 42 gives
            // "ST-00042", and ID 123456 gives "ST-123456".
            strategy.StrategyName = "ST-" + string.Format("{0:00000}", strategy.StrategyID);
            strategy.StrategyLastRow = false;
            if(oldStrategy==null)
            {
                // The last terminal and the last expert entry are the ones AddNewsToStrategy gives
                // to header rows, so a new strategy takes the entry just before the last. With one
                // entry or none, there is nothing to take and an error is pushed.
                if (_model.ItemsTerminals.Count <= 1)
                {
                    Global.PushError("Terminals not defined");
                    return null;
                }
                if (_model.ItemsExperts.Count <= 1)
                {
                    Global.PushError("ExpertAdvisor not defined");
                    return null;
                }
                // A new strategy starts with no instrument, and LoadStrategy refuses to load it
                // until one is picked in the instrument grid.
                strategy.StrategyInstrument = "";
                strategy.StrategyTerminal = _model.ItemsTerminals[_model.ItemsTerminals.Count - 2];
                strategy.StrategyExpert = _model.ItemsExperts[_model.ItemsExperts.Count - 2];
                // New ViewModelParams objects are built from the expert's default list, so editing
                // this strategy's parameters does not touch the expert's own objects.
                strategy.StrategyParams = new List<ViewModelParams>();
                for (var i = 0; i < strategy.StrategyExpert.ExpertParams.Count; i++)
                {
                    strategy.AddParams(new ViewModelParams
                    {
                        ParamType = (string)strategy.StrategyExpert.ExpertParams[i].ParamType.Clone(),
                        ParamName = (string)strategy.StrategyExpert.ExpertParams[i].ParamName.Clone(),
                        ParamMandatory = strategy.StrategyExpert.ExpertParams[i].ParamMandatory,
                        ParamNickname = (string)strategy.StrategyExpert.ExpertParams[i].ParamNickname.Clone(),
                        ParamTooltip = (string)strategy.StrategyExpert.ExpertParams[i].ParamTooltip.Clone(),
                        ParamValue = (string)strategy.StrategyExpert.ExpertParams[i].ParamValue.Clone()
                    });
                }
            }
            else
            {
                // A copy keeps the terminal, expert, instrument, source multi-strategy and
                // schedule, and gets its own new parameter objects; run status and chart id are
                // not copied.
                strategy.StrategyInstrument = oldStrategy.StrategyInstrument;
                strategy.StrategyTerminal = oldStrategy.StrategyTerminal;
                strategy.StrategyExpert = oldStrategy.StrategyExpert;
                strategy.StrategySourceId = oldStrategy.StrategySourceId;
                strategy.StrategyScheduled = oldStrategy.StrategyScheduled;
                strategy.StrategyParams = new List<ViewModelParams>();
                for (var i = 0; i < oldStrategy.StrategyParams.Count; i++)
                {
                    strategy.AddParams(new ViewModelParams
                    {
                        ParamType = (string)oldStrategy.StrategyParams[i].ParamType.Clone(),
                        ParamName = (string)oldStrategy.StrategyParams[i].ParamName.Clone(),
                        ParamMandatory = oldStrategy.StrategyParams[i].ParamMandatory,
                        ParamNickname = (string)oldStrategy.StrategyParams[i].ParamNickname.Clone(),
                        ParamTooltip = (string)oldStrategy.StrategyParams[i].ParamTooltip.Clone(),
                        ParamValue = (string)oldStrategy.StrategyParams[i].ParamValue.Clone()
                    });
                }
            }

            _model.InsertStrategy(strategy, parentStrategy);
            return strategy;
        }

        /// <summary>
        /// Runs the whole load on a background thread: it checks the strategy, installs the
        /// archive's files into the terminal, writes a chart template named after the strategy ID,
        /// queues a strategy_load command and starts the terminal. Nothing is returned, and
        /// CheckStrategyStatus later sets the run status from the chart files. Most errors are
        /// reported and end the thread. Errors during file copying are ignored, and after a
        /// template error loading still goes on.
        /// </summary>
        private void LoadStrategy(ViewModelStrategies strategy)
        {
            var function = new ThreadStart(delegate
            {
                // Header and last rows of an event group have ID -1 and are never loaded, which
                // lets Button_ClickStartAll pass every row in.
                if (strategy.StrategyID == -1) return;
                if (strategy.StrategyInstrument == "")
                {
                    Global.PushError("Instrument not selected " + strategy.StrategyName);
                    return;
                }
                var terminal = strategy.StrategyTerminal;
                var expert = strategy.StrategyExpert;
                // A terminal marked as not installed cannot take the strategy, so loading stops
                // with an error before any file is read.
                if (terminal.TerminalStatusInstall == UserStatusCode.TERMINAL_INSTALLED_NO)
                {
                    Global.PushError("MacroTraderEa not loaded - [" + terminal.TerminalName + "]");
                    return;
                }

                // The expert archive is read from the profile's experts folder; FileMx4Manager
                // exposes its experts, indicators, files and libraries through filepack.
                var archive = new FileMx4Manager();
                try
                {
                    archive.ReadFromFile(Global.GetMTProfileFolder() + "experts\\" + expert.ExpertFile);
                }
                catch (Exception e)
                {
                    Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                    return;
                }
                try
                {
                    var isSupport = 0;
                    // The archive supports the terminal only if some expert file name contains
                    // ".ex" plus the terminal version, for example ".ex5" for version 5.
                    foreach (var ss in archive.filepack.listExperts)
                    {
                        if (ss.sFilename.IndexOf(".ex" + terminal.TerminalVersion) >= 0)
                        {
                            isSupport++;
                        }
                    }
                    if (isSupport == 0)
                    {
                        Global.PushError(expert.ExpertName + " not supported on MT" + terminal.TerminalVersion);
                        return;
                    }
                }
                catch (Exception e)
                {
                    Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                    return;
                }
                try
                {
                    // The target base is the terminal data path plus "MQL4" or "MQL5". Experts and
                    // indicators are copied only for the matching version, while every entry of
                    // listFiles is copied.
                    var mqlFolder = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion;
                    foreach (var ss in archive.filepack.listExperts)
                    {
                        if (ss.sFilename.IndexOf(".ex" + terminal.TerminalVersion) >= 0)
                        {
                            var expertPath = mqlFolder + @"\Experts\" + ss.sFilename;
                            // IsInsideFolder skips any archive entry whose name would resolve
                            // outside the target folder, such as a name beginning with "..\"; the
                            // remaining entries are still written.
                            if (!IsInsideFolder(mqlFolder + @"\Experts\", expertPath)) continue;
                            File.WriteAllBytes(expertPath, ss.sContent);
                        }
                    }

                    foreach (var ss in archive.filepack.listIndicators)
                    {
                        if (ss.sFilename.IndexOf(".ex" + terminal.TerminalVersion) >= 0)
                        {
                            var indicatorPath = mqlFolder + @"\Indicators\" + ss.sFilename;
                            if (!IsInsideFolder(mqlFolder + @"\Indicators\", indicatorPath)) continue;
                            File.WriteAllBytes(indicatorPath, ss.sContent);
                        }
                    }

                    foreach (var ss in archive.filepack.listFiles)
                    {
                        var filePath = mqlFolder + @"\Files\" + ss.sFilename;
                        if (!IsInsideFolder(mqlFolder + @"\Files\", filePath)) continue;
                        File.WriteAllBytes(filePath, ss.sContent);
                    }

                    foreach (var ss in archive.filepack.listLibraries)
                    {
                        // A terminal whose file name contains terminal.exe takes only .d32
                        // libraries, one with terminal64.exe takes only .d64 ones, and any other
                        // terminal file takes every library.
                        if (
                            (terminal.TerminalFile.IndexOf("terminal.exe") < 0 || ss.sFilename.IndexOf(".d32") >= 0)
                            && (terminal.TerminalFile.IndexOf("terminal64.exe") < 0 || ss.sFilename.IndexOf(".d64") >= 0)
                            )
                        {
                            // The last three characters of the name are replaced by "dll", so
                            // "tools.d64" is written as "tools.dll".
                            var libraryPath = mqlFolder + @"\Libraries\" + ss.sFilename.Substring(0, ss.sFilename.Length - 3) + "dll";
                            if (!IsInsideFolder(mqlFolder + @"\Libraries\", libraryPath)) continue;
                            //check update dll
                            if (Global.CheckIfFileExists(libraryPath))
                            {
                                var newHash = System.Security.Cryptography.MD5.Create().ComputeHash(ss.sContent);
                                var old = File.ReadAllBytes(libraryPath);
                                var oldHash = System.Security.Cryptography.MD5.Create().ComputeHash(old);
                                if (!newHash.SequenceEqual(oldHash))
                                {
                                    Global.TerminateProcessCustom(terminal.TerminalFile, true, terminal.TerminalName);
                                }
                            }

                            File.WriteAllBytes(libraryPath, ss.sContent);
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Default period values used when the strategy has no TimeFrame parameter; a
                // TimeFrame parameter replaces them through Global.GetTimeframeNumber4 or
                // GetTimeframeNumber5.
                var tf = "43200";
                if (terminal.TerminalVersion == 5)
                {
                    tf = "49153";
                }
                try
                {
                    string innerTemplate;
                    // The chart template comes from libs4 or libs5 in the profile folder and is
                    // filled by plain string replacement of its {NAME} placeholders.
                    string strategyTemplate = File.ReadAllText(Global.GetMTProfileFolder() + @"libs" +
                                                               terminal.TerminalVersion + @"\mseam.tpl");
                    // Digits come from the terminal's instrument with the same name as the
                    // strategy's; if no name matches, {DIGITS} stays in the text.
                    for (var j = 0; j < terminal.TerminalInstruments.Count; j++)
                    {
                        if (terminal.TerminalInstruments[j].InstrumentName == strategy.StrategyInstrument)
                        {
                            strategyTemplate = strategyTemplate.Replace("{DIGITS}",
                                terminal.TerminalInstruments[j].InstrumentDigits);
                        }
                    }
                    strategyTemplate = strategyTemplate.Replace("{SYMBOL}", strategy.StrategyInstrument);
                    // The expert name comes from the archive's first expert entry, whatever
                    // version that entry is for.
                    strategyTemplate = strategyTemplate.Replace("{EXPERT_ADVISOR}",
                        archive.filepack.listExperts[0].sDisplayname);
                    strategyTemplate = strategyTemplate.Replace("{STRATEGY_ID}", strategy.StrategyID.ToString());
                    // The pipe id and the strategy id are the same number.
                    strategyTemplate = strategyTemplate.Replace("{PIPE_ID}", strategy.StrategyID.ToString());
                    strategyTemplate = strategyTemplate.Replace("{SCRIPT_NAME}", expert.ExpertName);
                    if (terminal.TerminalVersion == 5)
                    {
                        // Only the first .ex5 entry has any effect: after its Replace the
                        // placeholder is gone, so later matches change nothing.
                        for (var i = 0; i < archive.filepack.listExperts.Count; i++)
                        {
                            if (archive.filepack.listExperts[i].sFilename.IndexOf(".ex5") >= 0)
                                strategyTemplate = strategyTemplate.Replace("{EXPERT_ADVISOR_FILE}",
                                    archive.filepack.listExperts[i].sFilename);
                        }
                    }
                    innerTemplate = "";
                    // Each parameter other than TimeFrame becomes a "Name=Value" line ending in
                    // CRLF; TimeFrame is turned into the period instead.
                    for (var j = 0; j < strategy.StrategyParams.Count; j++)
                    {
                        if (strategy.StrategyParams[j].ParamName == "TimeFrame")
                        {
                            if (terminal.TerminalVersion == 4)
                            {
                                tf = Global.GetTimeframeNumber4(strategy.StrategyParams[j].ParamValue);
                            }
                            else if (terminal.TerminalVersion == 5)
                            {
                                tf = Global.GetTimeframeNumber5(strategy.StrategyParams[j].ParamValue);
                            }
                        }
                        else
                        {
                            innerTemplate += strategy.StrategyParams[j].ParamName + "=" +
                                             strategy.StrategyParams[j].ParamValue + "\r\n";
                        }
                    }
                    strategyTemplate = strategyTemplate.Replace("{INPUT_PARAMETERS}", innerTemplate);
                    strategyTemplate = strategyTemplate.Replace("{PERIOD}", tf);
                    var estTime = Global.GetEstTime();
                    // Packs the time into one int: milliseconds mod 256 in bits 24-31, day in
                    // 19-23, hour in 14-18, minute in 8-13, and GetRandom mod 256 in the low byte.
                    // For 300 ms, day 15, 10:30 and random 5 this gives 44<<24 + 15<<19 + 10<<14 +
                    // 30<<8 + 5 = 738197504 + 7864320 + 163840 + 7680 + 5 = 746233349. A
                    // millisecond part of 128 or more sets the sign bit, so the number becomes
                    // negative.
                    int estTimeInt = (estTime.Millisecond % 256 << 24) + ((estTime.Day << 19) + (estTime.Hour << 14) + (estTime.Minute << 8)) + Global.GetRandom()%256;
                    strategyTemplate = strategyTemplate.Replace("{PIPE_DATA}",   estTimeInt.ToString());


                    string strategyInds = "";
                    for (var j = 0; j < archive.filepack.listIndicators.Count; j++)
                    {
                        if (archive.filepack.listIndicators[j].sFilename.IndexOf(".ex" + terminal.TerminalVersion) >= 0)
                        {
                            // Each indicator matching the terminal version adds a block from
                            // mseam_indi.tpl. Unlike the expert block, its parameter list also
                            // includes TimeFrame.
                            var indiTemplate = File.ReadAllText(Global.GetMTProfileFolder() + @"libs" + terminal.TerminalVersion + @"\mseam_indi.tpl");
                            indiTemplate = indiTemplate.Replace("{INDICATOR}", archive.filepack.listIndicators[j].sDisplayname);
                            indiTemplate = indiTemplate.Replace("{STRATEGY_ID}", strategy.StrategyID.ToString());
                            indiTemplate = indiTemplate.Replace("{INDI_PIPE_ID}", strategy.StrategyID.ToString());
                            indiTemplate = indiTemplate.Replace("{INDI_SCRIPT_NAME}", archive.filepack.listIndicators[j].sDisplayname);
                            if (terminal.TerminalVersion == 5)
                            {
                                indiTemplate = indiTemplate.Replace("{INDICATOR_FILE}", archive.filepack.listIndicators[j].sFilename);
                            }
                            innerTemplate = "";
                            for (var k = 0; k < strategy.StrategyParams.Count; k++)
                            {
                                innerTemplate += strategy.StrategyParams[k].ParamName + "=" +
                                                strategy.StrategyParams[k].ParamValue + "\r\n";
                            }
                            indiTemplate = indiTemplate.Replace("{INDICATOR_PARAMETERS}", innerTemplate);
                            estTime = Global.GetEstTime();
                            // Each indicator gets a fresh time value, packed the same way as
                            // {PIPE_DATA}.
                            estTimeInt = (estTime.Millisecond % 256 << 24) + ((estTime.Day << 19) + (estTime.Hour << 14) + (estTime.Minute << 8)) + Global.GetRandom()%256;
                            indiTemplate = indiTemplate.Replace("{INDI_PIPE_DATA}", estTimeInt.ToString());

                            strategyInds = strategyInds + indiTemplate;
                        }
                    }
                    // All indicator blocks are joined in archive order and put in place of
                    // {INDICATOR_SETS}; with no matching indicator the placeholder becomes empty.
                    strategyTemplate = strategyTemplate.Replace("{INDICATOR_SETS}", strategyInds);

                    // Version 4 templates go to templates\ under the data path and version 5 ones
                    // to MQL5\Profiles\Templates\; the file name is mseam_ plus the strategy ID.
                    if (terminal.TerminalVersion == 4)
                    {
                        File.WriteAllText(terminal.TerminalDataPath + @"templates\mseam_" + strategy.StrategyID + ".tpl",
                            strategyTemplate);
                    }
                    else
                    {
                        File.WriteAllText(
                            terminal.TerminalDataPath + @"MQL5\Profiles\Templates\mseam_" +
                            strategy.StrategyID + ".tpl", strategyTemplate);
                    }
                }
                catch (Exception e)
                {
                    Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                }
                
                // StrategyStatusReverse is set by CheckStrategyStatus from the ReverseTriggers
                // parameter, so it reflects the last timer pass. The message only warns through
                // the error channel, and the load continues.
                if (strategy.StrategyStatusReverse == UserStatusCode.STRATEGY_REVERSE_YES)
                {
                    Global.PushError("Reversed strategy " + expert.ExpertName + ", " + strategy.StrategyInstrument + " - [" + terminal.TerminalName + "]");
                }
                // The command carries the symbol, the period worked out above and the strategy id,
                // all as JSON strings.
                var sCmd = "{\"protocol\":\"strategy_load\",\"symbol\":\"" + strategy.StrategyInstrument + "\",\"timeframe\":\"" + tf + "\",\"strategy_id\":\"" + strategy.StrategyID + "\"}";

                try
                {
                    // PushProtocol receives the path of protocol.json in the terminal's
                    // Files\mseam folder, the command text and a description for the user.
                    _model.PushProtocol(new ProtocolInfo { sFilePath=terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + @"\Files\mseam\protocol.json", sContent=sCmd, sDescription= "Loading strategy " + expert.ExpertName + ", " + strategy.StrategyInstrument + " - [" + terminal.TerminalName + "]" });
                }
                catch (Exception e)
                {
                    Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                }

                // The terminal is started last, once its files, template and command are in place.
                Global.CreateProcessCustom(terminal.TerminalFile, terminal.TerminalName);

            });
            new Thread(function) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns true when path, resolved to a full path, lies under folder. A separator is added
        /// to the folder first, so a sibling such as Experts2 does not count as inside Experts, and
        /// the prefix test ignores case. For folder C:\T\Experts\ the path C:\T\Experts\..\x.ex4
        /// resolves to C:\T\x.ex4 and gives false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var fullFolder = Path.GetFullPath(folder);
            if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullFolder += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Queues a strategy_unload command naming the chart id that CheckStrategyStatus stored. It
        /// neither waits nor changes the status; the next timer tick reads the status from the
        /// chart files. An empty chart id is sent as it is.
        /// </summary>
        private void UnloadStrategy(ViewModelStrategies strategy)
        {
            var terminal = strategy.StrategyTerminal;
            var expert = strategy.StrategyExpert;

            var sCmd = "{\"protocol\":\"strategy_unload\",\"chart_id\":\"" + strategy.StrategyChartId + "\"}";
            try
            {
                _model.PushProtocol(new ProtocolInfo { sFilePath = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + @"\Files\mseam\protocol.json", sContent = sCmd, sDescription= "Unloading strategy " + expert.ExpertName + ", " + strategy.StrategyInstrument + " - [" + terminal.TerminalName + "]" });
            }
            catch (Exception e)
            {
                Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
            }
        }

        /// <summary>
        /// Detaches a strategy by deleting its chart file from the terminal's default profile
        /// instead of sending a command. It finds the expert's display name for the terminal
        /// version, then scans .chr files for that name, the strategy's label and its symbol. The
        /// file is deleted only when its chart id equals the stored, non-empty StrategyChartId.
        /// </summary>
        public void UnloadStrategyManual(ViewModelStrategies strategy)
        {
            if (strategy.StrategyID == -1) return;
            var terminal = strategy.StrategyTerminal;
            var expert = strategy.StrategyExpert;

            var archive = new FileMx4Manager();
            string name = "";
            try
            {
                archive.ReadFromFile(Global.GetMTProfileFolder() + "experts\\" + expert.ExpertFile);

                foreach (var ss in archive.filepack.listExperts)
                {
                    // If several expert entries match the version, the display name of the last
                    // one is kept.
                    if (ss.sFilename.IndexOf(".ex" + terminal.TerminalVersion) >= 0)
                    {
                        name = ss.sDisplayname;
                    }
                }
            }
            catch (Exception e)
            {
                // An unreadable archive marks the strategy as not running and stops here.
                strategy.StrategyStatusRun = UserStatusCode.STRATEGY_RUN_NO;
                strategy.StrategyStatusCode = strategy.StrategyStatusRun;
                Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                return;
            }

            // Chart files live in profiles\default for version 4 and in
            // MQL5\Profiles\Charts\Default for version 5.
            var chartsPath = terminal.TerminalDataPath + @"profiles\default";
            if (terminal.TerminalVersion == 5)
            {
                chartsPath = terminal.TerminalDataPath + @"MQL5\Profiles\Charts\Default";
            }
            string[] files = null;
            try
            {
                files = Directory.GetFiles(chartsPath);
            }
            catch (Exception e)
            {
                Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
            }
            if (files != null)
            {
                foreach (var file in files)
                {
                    try
                    {
                        var info = new System.IO.FileInfo(file);
                        if (info.Extension.ToLower() != ".chr")
                            continue;
                        string content = File.ReadAllText(file);
                        // All three tests are substring searches in the whole file text.
                        if (content.IndexOf(@"name=" + name) >= 0)
                        {
                            if (content.IndexOf(@"name=lbl_macrotraderea_" + strategy.StrategyID) >= 0
                                && content.IndexOf(@"symbol=" + strategy.StrategyInstrument) >= 0)
                            {
                                // The id sits on its own line after "\r\nid=", which is 5
                                // characters. If that text starts at index 10 and the next CRLF,
                                // searched from index 11 so the opening pair is passed over, is at
                                // 20, the id is content.Substring(15, 5).
                                int indexChartId = content.IndexOf("\r\nid=");
                                if(indexChartId>=0)
                                {
                                    int indexChartIdEnd = content.IndexOf("\r\n", indexChartId + 1);
                                    if(indexChartIdEnd>=0)
                                    {
                                        if(strategy.StrategyChartId != "" && strategy.StrategyChartId == content.Substring(indexChartId + 5, indexChartIdEnd - indexChartId - 5))
                                        {
                                            Global.DeleteFile(file);
                                            Global.PushNotice("Strategy detached " + expert.ExpertName + ", " + strategy.StrategyInstrument + " - [" + terminal.TerminalName + "]");
                                        }
                                    }
                                }
                                // The scan stops at the first file carrying the strategy's label
                                // and symbol, whether or not that file was deleted.
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                    }
                }
            }
        }

        /// <summary>
        /// Sets StrategyStatusRun and StrategyStatusCode, and also StrategyStatusReverse and
        /// StrategyChartId, from the expert archive and the terminal's chart files. A strategy
        /// counts as running only when all three hold: its terminal is running, a chart file
        /// carries its expert name, label and symbol, and the installed expert file has the same
        /// MD5 as the archive copy. The timer calls it for every strategy each second.
        /// </summary>
        private void CheckStrategyStatus(ViewModelStrategies strategy)
        {
            if (strategy.StrategyID == -1) return;
            var terminal = strategy.StrategyTerminal;
            var expert = strategy.StrategyExpert;

            var archive = new FileMx4Manager();
            string name = "";

            // Reverse is reset first, then set only if a ReverseTriggers parameter holds exactly
            // "true".
            strategy.StrategyStatusReverse = UserStatusCode.STRATEGY_REVERSE_NO;
            for(var i=0; i<strategy.StrategyParams.Count; i++)
            {
                if(strategy.StrategyParams[i].ParamName == "ReverseTriggers")
                {
                    if (strategy.StrategyParams[i].ParamValue == "true")
                    {
                        strategy.StrategyStatusReverse = UserStatusCode.STRATEGY_REVERSE_YES;
                    }
                }
            }

            try
            {
                archive.ReadFromFile(Global.GetMTProfileFolder() + "experts\\" + expert.ExpertFile);

                foreach (var ss in archive.filepack.listExperts)
                {
                    if (ss.sFilename.IndexOf(".ex" + terminal.TerminalVersion) >= 0)
                    {
                        name = ss.sDisplayname;
                    }
                }
            }
            catch (Exception e)
            {
                strategy.StrategyStatusRun = UserStatusCode.STRATEGY_RUN_NO;
                strategy.StrategyStatusCode = strategy.StrategyStatusRun;
                Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                return;
            }

            // Chart files are read only while the terminal is marked running; otherwise the
            // strategy is marked not running below.
            if (terminal.TerminalStatusRun == UserStatusCode.TERMINAL_RUN_YES)
            {
                var chartsPath = terminal.TerminalDataPath + @"profiles\default";
                if (terminal.TerminalVersion == 5)
                {
                    chartsPath = terminal.TerminalDataPath + @"MQL5\Profiles\Charts\Default";
                }
                string[] files = null;
                var bFind = false;
                try
                {
                    files = Directory.GetFiles(chartsPath);
                }
                catch (Exception e)
                {
                    Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                }
                if (files != null)
                {
                    foreach (var file in files)
                    {
                        try
                        {
                            var info = new System.IO.FileInfo(file);
                            if (info.Extension.ToLower() != ".chr")
                                continue;
                            string content = File.ReadAllText(file);
                            if (content.IndexOf(@"name=" + name) >= 0)
                            {
                                if (content.IndexOf(@"name=lbl_macrotraderea_" + strategy.StrategyID) >= 0
                                    && content.IndexOf(@"symbol=" + strategy.StrategyInstrument) >= 0)
                                {
                                    int indexChartId = content.IndexOf("\r\nid=");
                                    if (indexChartId >= 0)
                                    {
                                        int indexChartIdEnd = content.IndexOf("\r\n", indexChartId + 1);
                                        if (indexChartIdEnd >= 0)
                                        {
                                            // The chart id is stored for UnloadStrategy. If the id
                                            // line cannot be found, the old value stays, yet the
                                            // chart still counts as found.
                                            strategy.StrategyChartId = content.Substring(indexChartId + 5, indexChartIdEnd - indexChartId - 5);
                                        }
                                    }
                                    bFind = true;
                                    break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                        }
                    }
                }

                //compare newest file
                try
                {
                    // This pass takes the first matching expert entry and compares, by MD5, its
                    // installed file under MQL4 or MQL5\Experts with the archive bytes.
                    int l = 0;
                    for (l = 0; l < archive.filepack.listExperts.Count; l++)
                    {
                        if (archive.filepack.listExperts[l].sFilename.IndexOf(".ex" + terminal.TerminalVersion) >= 0)
                        {
                            name = archive.filepack.listExperts[l].sDisplayname;
                            break;
                        }
                    }
                    // If l reaches the count, no entry matched the version, so the strategy cannot
                    // be running.
                    if (l >= archive.filepack.listExperts.Count)
                    {
                        bFind = false;
                    }
                    else
                    {
                        var newHash = System.Security.Cryptography.MD5.Create().ComputeHash(archive.filepack.listExperts[l].sContent);
                        var old = File.ReadAllBytes(terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + @"\Experts\" + archive.filepack.listExperts[l].sFilename);
                        var oldHash = System.Security.Cryptography.MD5.Create().ComputeHash(old);
                        if (!newHash.SequenceEqual(oldHash))
                        {
                            bFind = false;
                        }
                    }
                }
                catch(Exception)
                {
                    // A missing or unreadable installed expert file also counts as not running.
                    bFind = false;
                }

                if (bFind)
                {
                    strategy.StrategyStatusRun = UserStatusCode.STRATEGY_RUN_YES;
                    strategy.StrategyStatusCode = strategy.StrategyStatusRun;
                }
                else
                {
                    strategy.StrategyStatusRun = UserStatusCode.STRATEGY_RUN_NO;
                    strategy.StrategyStatusCode = strategy.StrategyStatusRun;
                }
            }
            else
            {
                // When the terminal is not running, every strategy on it is marked not running
                // without reading any chart file.
                strategy.StrategyStatusRun = UserStatusCode.STRATEGY_RUN_NO;
                strategy.StrategyStatusCode = strategy.StrategyStatusRun;
            }

        }

        /// <summary>
        /// Resets a strategy's parameters to its expert's defaults. With bForce false, the existing
        /// parameter objects are overwritten in place, index by index, and the Sch* values are then
        /// taken from the news time; this needs StrategyParams to hold at least as many entries as
        /// ExpertParams. With bForce true, the list is rebuilt from new objects and no schedule
        /// values are filled.
        /// </summary>
        public void LoadDefaultParams(ViewModelStrategies strategy, bool bForce=false)
        {
            if (strategy == null)
            {
                Global.PushError("No strategy selected");
                return;
            }

            // Header and last rows (ID -1) are left alone, so a selection that includes them
            // passes through without changes.
            if (strategy.StrategyID == -1) return;
            if(bForce==true)
            {
                strategy.StrategyParams = new List<ViewModelParams>();
            }
            for (var i = 0; i < strategy.StrategyExpert.ExpertParams.Count; i++)
            {
                if (bForce == false)
                {
                    strategy.StrategyParams[i].ParamType = (string)strategy.StrategyExpert.ExpertParams[i].ParamType.Clone();
                    strategy.StrategyParams[i].ParamName = (string)strategy.StrategyExpert.ExpertParams[i].ParamName.Clone();
                    strategy.StrategyParams[i].ParamMandatory = strategy.StrategyExpert.ExpertParams[i].ParamMandatory;
                    strategy.StrategyParams[i].ParamNickname = (string)strategy.StrategyExpert.ExpertParams[i].ParamNickname.Clone();
                    strategy.StrategyParams[i].ParamTooltip = (string)strategy.StrategyExpert.ExpertParams[i].ParamTooltip.Clone();
                    strategy.StrategyParams[i].ParamValue = (string)strategy.StrategyExpert.ExpertParams[i].ParamValue.Clone();
                    if (strategy.StrategyParams[i].ParamName == "SchYear")
                    {
                        // The news datetime has the form yyyy-MM-dd HH:mm:ss, as set in
                        // Button_DownloadEvents. The year is at index 0 (4 characters), and the
                        // month, day, hour and minute are at 5, 8, 11 and 14 (2 characters each).
                        strategy.StrategyParams[i].ParamValue = strategy.StrategyNews.EvtDatetime.Substring(0, 4);
                    }
                    else if (strategy.StrategyParams[i].ParamName == "SchMonth")
                    {
                        strategy.StrategyParams[i].ParamValue = strategy.StrategyNews.EvtDatetime.Substring(5, 2);
                    }
                    else if (strategy.StrategyParams[i].ParamName == "SchDay")
                    {
                        strategy.StrategyParams[i].ParamValue = strategy.StrategyNews.EvtDatetime.Substring(8, 2);
                    }
                    else if (strategy.StrategyParams[i].ParamName == "SchHour")
                    {
                        strategy.StrategyParams[i].ParamValue = strategy.StrategyNews.EvtDatetime.Substring(11, 2);
                    }
                    else if (strategy.StrategyParams[i].ParamName == "SchMinute")
                    {
                        strategy.StrategyParams[i].ParamValue = strategy.StrategyNews.EvtDatetime.Substring(14, 2);
                    }
                }
                else
                {
                    strategy.AddParams(new ViewModelParams
                    {
                        ParamType = (string)strategy.StrategyExpert.ExpertParams[i].ParamType.Clone(),
                        ParamName = (string)strategy.StrategyExpert.ExpertParams[i].ParamName.Clone(),
                        ParamMandatory = strategy.StrategyExpert.ExpertParams[i].ParamMandatory,
                        ParamNickname = (string)strategy.StrategyExpert.ExpertParams[i].ParamNickname.Clone(),
                        ParamTooltip = (string)strategy.StrategyExpert.ExpertParams[i].ParamTooltip.Clone(),
                        ParamValue = (string)strategy.StrategyExpert.ExpertParams[i].ParamValue.Clone()
                    });
                }
            }
        }

        /// <summary>
        /// Runs each second on the UI thread. Every tick refreshes the run status of all
        /// strategies. On ticks where _tickCount is 0, it also starts a news download, loads
        /// scheduled strategies that are due and applies multi-strategy rules.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (App.rockyModel.sheetStrategies.bNewsDownloaded == false)
            {
                App.rockyModel.sheetStrategies.bNewsDownloaded = true;
            }

            for (var i = 0; i < _model.ItemsStrategies.Count; i++)
            {
                CheckStrategyStatus(_model.ItemsStrategies[i]);
            }

            if (_tickCount == 0)
            {
                // The download runs on its own thread, so the rules below work with the news list
                // as it stands at this moment; news from this download reach CheckMultiStrategies
                // on a later pass.
                Button_DownloadEvents(null, null);
                for (var i = 0; i < _model.ItemsStrategies.Count; i++)
                {
                    ViewModelStrategies strategy = _model.ItemsStrategies[i];
                    if (strategy.StrategyID == -1) continue;
                    // A strategy is due when its schedule is set (not DateTime.MaxValue), it is
                    // not running, and local time has reached the schedule. It stays due, and is
                    // passed to LoadStrategy on each such pass, until CheckStrategyStatus sees it
                    // running.
                    if (strategy.StrategyScheduled != DateTime.MaxValue && strategy.StrategyStatusRun == UserStatusCode.STRATEGY_RUN_NO
                        && DateTime.Now >= strategy.StrategyScheduled)
                   {
                        LoadStrategy(strategy);
                    }
                }

                CheckMultiStrategies();
            }

            // Wraps at 300, so with one-second ticks the periodic block runs about every five
            // minutes.
            _tickCount = (_tickCount + 1) % 300;
        }

        private bool CompareConditionFields(string sFieldLeft, string sFieldRight, string sCompare, bool bString)
        {
            bool bresult = true;
            if(bString)
            {
                if (sCompare == "=")
                {
                    bresult = String.Compare(sFieldLeft, sFieldRight) == 0;
                }
                else if (sCompare == "<>")
                {
                    bresult = String.Compare(sFieldLeft, sFieldRight) != 0;
                }
                else if (sCompare == ">")
                {
                    bresult = String.Compare(sFieldLeft, sFieldRight) > 0;
                }
                else if (sCompare == ">=")
                {
                    bresult = String.Compare(sFieldLeft, sFieldRight) >= 0;
                }
                else if (sCompare == "<")
                {
                    bresult = String.Compare(sFieldLeft, sFieldRight) < 0;
                }
                else if (sCompare == "<=")
                {
                    bresult = String.Compare(sFieldLeft, sFieldRight) <= 0;
                }
            }
            else
            {
                if (sCompare == "=")
                {
                    bresult = (Convert.ToDouble(sFieldLeft) == Convert.ToDouble(sFieldRight));
                }
                else if (sCompare == "<>")
                {
                    bresult = (Convert.ToDouble(sFieldLeft) != Convert.ToDouble(sFieldRight));
                }
                else if (sCompare == ">")
                {
                    bresult = (Convert.ToDouble(sFieldLeft) > Convert.ToDouble(sFieldRight));
                }
                else if (sCompare == ">=")
                {
                    bresult = (Convert.ToDouble(sFieldLeft) >= Convert.ToDouble(sFieldRight));
                }
                else if (sCompare == "<")
                {
                    bresult = (Convert.ToDouble(sFieldLeft) < Convert.ToDouble(sFieldRight));
                }
                else if (sCompare == "<=")
                {
                    bresult = (Convert.ToDouble(sFieldLeft) <= Convert.ToDouble(sFieldRight));
                }
            }
            return bresult;
        }

        /// <summary>
        /// Applies each multi-strategy rule. An enabled rule looks at news newer than its
        /// MultiStrategyUpdated mark. For each event that meets all its conditions and has no
        /// strategy from this rule yet, it adds one strategy per action into that news's group. A
        /// disabled rule removes every strategy it created, unloading running ones first. The
        /// method ends with a full UpdateView.
        /// </summary>
        public void CheckMultiStrategies()
        {
            for (var i = 0; i < _model.ItemsMultiStrategies.Count; i++)
            {
                ViewModelMultiStrategies ms = _model.ItemsMultiStrategies[i];
                if (ms.MultiStrategyID == -1) continue;
                if (ms.MultiStrategyEnabled)
                {
                    // News up to the time handled by the last check are old; news sharing a time
                    // are all handled in this one.
                    var sUpdated = ms.MultiStrategyUpdated;
                    for (var j = 0; j < _model.ItemsNews.Count; j++)
                    {
                        ViewModelNews news = _model.ItemsNews[j];
                        if (news.EvtParent) continue; //parent
                        if (sUpdated != "" && String.Compare(sUpdated,news.EvtDatetime)>=0) continue; //old
                        // The mark moves forward with every event reached, whether or not it
                        // matches; the news list is sorted by time, so the mark ends at the latest
                        // event.
                        ms.MultiStrategyUpdated = news.EvtDatetime;

                        bool bOk = true;
                        // Every condition must hold: its country must equal the news country and,
                        // when it names an event, the event name must match as well. A rule with
                        // no conditions matches every event.
                        for (var k = 0; k < ms.MultiStrategyConditions.Count; k++)
                        {
                            ViewModelConditions cond = ms.MultiStrategyConditions[k];
                            if (cond.ConditionID == -1) continue;
                            bOk = bOk && CompareConditionFields(news.EvtCountry, cond.ConditionCountry.Name, "=", true);
                            if(cond.ConditionEvent!=null)
                            {
                                bOk = bOk && CompareConditionFields(news.EvtName, cond.ConditionEvent.Name, "=", true);
                            }

                            if(bOk==false)
                            {
                                break;
                            }
                        }

                        if (bOk)
                        {
                            //check repeat
                            var bExist = false;
                            // A rule adds strategies for a given event only once, recognised by
                            // StrategySourceId and the news EvtID.
                            for (var k = 0; k < _model.ItemsStrategies.Count; k++)
                            {
                                ViewModelStrategies strategy = _model.ItemsStrategies[k];
                                if (strategy.StrategyID == -1) continue;
                                if (strategy.StrategySourceId == ms.MultiStrategyID && strategy.StrategyNews.EvtID == news.EvtID)
                                {
                                    bExist = true;
                                    break;
                                }
                            }
                            if (!bExist)
                            {
                                //add strategy
                                for (var k = 0; k < ms.MultiStrategyActions.Count; k++)
                                {
                                    var action = ms.MultiStrategyActions[k];
                                    if (action.ActionID == -1) continue;
                                    // This strategy is only a template. AddStrategy copies it into
                                    // a new one with a random ID under the group's last row, and
                                    // the template itself is never inserted.
                                    var strategy = new ViewModelStrategies();
                                    strategy.StrategyExpert = action.ActionExpert;
                                    strategy.StrategyExpert.ExpertRefs--;
                                    strategy.StrategyTerminal = action.ActionTerminal;
                                    strategy.StrategyTerminal.TerminalRefs--;
                                    strategy.StrategyInstrument = action.ActionInstrument;
                                    strategy.StrategySourceId = ms.MultiStrategyID;
                                    if(action.ActionType.Name=="Load")
                                    {
                                        // For a Load action the strategy is scheduled 10 minutes
                                        // before the news time, for dispatcherTimer_Tick to load
                                        // later; other action types do not set a schedule.
                                        strategy.StrategyScheduled = DateTime.Parse(news.EvtDatetime).Subtract(new TimeSpan(0, 10, 0));
                                    }
                                    strategy.StrategyParams = new List<ViewModelParams>();
                                    for (var l = 0; l < action.ActionParams.Count; l++)
                                    {
                                        strategy.AddParams(new ViewModelParams
                                        {
                                            ParamType = (string)action.ActionParams[l].ParamType.Clone(),
                                            ParamName = (string)action.ActionParams[l].ParamName.Clone(),
                                            ParamMandatory = action.ActionParams[l].ParamMandatory,
                                            ParamNickname = (string)action.ActionParams[l].ParamNickname.Clone(),
                                            ParamTooltip = (string)action.ActionParams[l].ParamTooltip.Clone(),
                                            ParamValue = (string)action.ActionParams[l].ParamValue.Clone()
                                        });
                                    }
                                    // AddNewsToStrategy creates the news group if needed and
                                    // returns its last row, which becomes the parent anchor for
                                    // the insert.
                                    strategy = AddStrategy(strategy, AddNewsToStrategy(news));
                                    strategy.StrategyInstrument = action.ActionInstrument;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Walks backwards, so removing a row does not shift the rows that are still to
                    // be visited.
                    for(var j=_model.ItemsStrategies.Count-1; j>=0; j--)
                    {
                        ViewModelStrategies strategy = _model.ItemsStrategies[j];
                        if (strategy.StrategyID == -1) continue;
                        if (strategy.StrategySourceId == -1) continue;
                        if (strategy.StrategySourceId == ms.MultiStrategyID)
                        {
                            if (strategy.StrategyStatusRun == UserStatusCode.STRATEGY_RUN_YES)
                            {
                                // The unload command is queued before the row is removed from the
                                // list.
                                UnloadStrategy(strategy);
                            }
                            _model.RemoveStrategy(strategy, true);
                        }
                    }
                }
            }
            UpdateView(true);
        }

        /// <summary>
        /// On a mouse click over an event header row (ID -1), focuses the row and moves keyboard
        /// focus to the next element; other rows are left to the grid. Any exception, such as one
        /// from a row whose DataContext is not a strategy, is ignored.
        /// </summary>
        private void SelectRowDetails(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var row = sender as DataGridRow;
                if (row == null) return;
                if ((row.DataContext as ViewModelStrategies).StrategyID != -1) return;
                row.Focusable = true;
                row.Focus();
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
                if (keyboardFocus != null)
                {
                    keyboardFocus.MoveFocus(tRequest);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does the same focus move for news rows, but only for day header rows and rows marked
        /// EvtShowAll.
        /// </summary>
        private void SelectRowDetailsNews(object sender, MouseButtonEventArgs e)
        {
            var row = sender as DataGridRow;
            if (row == null) return;
            ViewModelNews news = (row.DataContext as ViewModelNews);
            if (!news.EvtShowAll && !news.EvtParent) return;
            row.Focusable = true;
            row.Focus();
            TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
            UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
            if (keyboardFocus != null)
            {
                keyboardFocus.MoveFocus(tRequest);
            }
        }

        /// <summary>
        /// Makes the clicked strategy the selected one and refreshes only the detail grids. Cells
        /// of other item types are ignored, and so are clicks on the strategy already selected,
        /// matched by ID.
        /// </summary>
        private void dg_strategies_SelectedCellsChanged(object sender,
            SelectedCellsChangedEventArgs e)
        {
            if (e.AddedCells.Count > 0)
            {
                if (e.AddedCells[0].Item.GetType() !=  typeof(ViewModelStrategies)) return;
                ViewModelStrategies strategy = (ViewModelStrategies)e.AddedCells[0].Item;
                if (strategy == null) return;
                if (_model.ItemsSelectedStrategy != null && _model.ItemsSelectedStrategy.StrategyID == strategy.StrategyID) return;
                _model.ItemsSelectedStrategy = strategy;
                UpdateView(false);
            }
        }

        /// <summary>
        /// Clears the news selection so that all groups are listed, after first removing every
        /// empty group, meaning a header row followed directly by its last row.
        /// </summary>
        private void Button_ShowAllEvents(object sender, RoutedEventArgs e)
        {
            _model.ItemsSelectedNews = null;

            for (var i = 0; i < _model.ItemsStrategies.Count - 1; i++)
            {
                if (_model.ItemsStrategies[i].StrategyNewsParent &&
                    _model.ItemsStrategies[i + 1].StrategyLastRow)
                {
                    // Both removals use index i, because after the header goes, the last row moves
                    // into i; i-- then rechecks the row that now sits there. For rows H1, L1, H2,
                    // S, L2, the first pair is removed, leaving H2, S, L2, and H2 stays because S
                    // follows it.
                    _model.RemoveStrategy(_model.ItemsStrategies[i]);
                    _model.RemoveStrategy(_model.ItemsStrategies[i]);
                    i--;
                }
            }

            UpdateView(true);

        }

        /// <summary>
        /// Test driver. At second 0 of each minute it loads every real strategy that is not
        /// running, and at second 40 it unloads every running one; other seconds do nothing.
        /// </summary>
        private void TEST_MODE_Tick(object sender, EventArgs e)
        {
            if (DateTime.Now.Second == 0)
            {
                Global.PushNotice("Load All...");
                for (var i = 0; i < _model.ItemsStrategies.Count; i++)
                {
                    if (_model.ItemsStrategies[i].StrategyID >= 0
                        && _model.ItemsStrategies[i].StrategyStatusRun == UserStatusCode.STRATEGY_RUN_NO)
                    {
                        LoadStrategy(_model.ItemsStrategies[i]);
                    }
                }
            }
            else if (DateTime.Now.Second == 40)
            {
                Global.PushNotice("Unload All...");
                for (var i = 0; i < _model.ItemsStrategies.Count; i++)
                {
                    if (_model.ItemsStrategies[i].StrategyID >= 0
                        && _model.ItemsStrategies[i].StrategyStatusRun == UserStatusCode.STRATEGY_RUN_YES)
                    {
                        UnloadStrategy(_model.ItemsStrategies[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Starts a one-second timer for TEST_MODE_Tick and runs one tick straight away.
        /// </summary>
        private void TEST_MODE()
        {
            Global.PushNotice("Start testing...");
            var dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += TEST_MODE_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 1);
            dispatcherTimer.Start();
            TEST_MODE_Tick(null, null);
        }

        /// <summary>
        /// Refreshes the news and condition lists on a background thread. sender is a Button when
        /// the user clicks and null when the timer calls; only a Button is disabled during the
        /// download and enabled again afterwards. News from two feeds (week_shift 0 and -1) are
        /// merged, sorted, moved from US Eastern to local time, and split into day header rows and
        /// event rows in ItemsNews. A second feed then rebuilds ItemsConditionEvents and
        /// ItemsConditionCountries.
        /// </summary>
        private void Button_DownloadEvents(object sender, RoutedEventArgs ee)
        {
            var function = new ThreadStart(delegate
            {
                if (sender != null)
                {
                    ((Button)sender).Dispatcher.Invoke(new Action(() => { ((Button)sender).IsEnabled = false;
                    }));
                }

                try
                {
                    var wc = new WebClient();
                    var result = wc.DownloadString("https://reports.newsfeed.example/api/events?show_hidden=false&sortByDateOrder=true&week_shift=0&triggers=1");
                    var resultLastWeek = wc.DownloadString("https://reports.newsfeed.example/api/events?show_hidden=false&sortByDateOrder=true&week_shift=-1&triggers=1");
                    // An empty answer fails like a broken one, so the button and the condition events
                    // below are still seen to.
                    if (result.Length < 3 || resultLastWeek.Length<3)
                        throw new InvalidDataException("No news events");

                    // Joins the two JSON arrays by dropping the last two characters of the first
                    // body and the first character of the second, with a comma between them. A
                    // first body of "[A]" plus one more character and a second of "[B]" give
                    // "[A,B]". The length check above leaves room for both Substring calls.
                    JArray events = JsonConvert.DeserializeObject<JArray>(result.Substring(0, result.Length - 2) + "," + resultLastWeek.Substring(1, resultLastWeek.Length - 1));

                    if (events.Count <= 0) throw new InvalidDataException("No news events");
                    // The old news list is emptied only after the new data has parsed and holds at
                    // least one event, so a failed download keeps the previous list.
                    _model.ItemsNews.RemoveAll(x => true);

                    //sort by time
                    var sCurDate = "";
                    // Exchange sort on the raw datetime strings compared with String.Compare: each
                    // pair found out of order is swapped, so after pass i the earliest remaining
                    // event sits at i.
                    for (var i = 0; i < events.Count - 1; i++)
                    {
                        for (var j = i + 1; j < events.Count; j++)
                        {
                            var evt1 = events[i] as JObject;
                            var evt2 = events[j] as JObject;
                            if (String.Compare(evt1["datetime"].ToString(), evt2["datetime"].ToString()) > 0)
                            {
                                events[j] = events[i];
                                events[i] = evt2;
                            }
                        }
                    }

                    for (var i = 0; i < events.Count; i++)
                    {
                        var evt1 = events[i] as JObject;
                        // Each time is read with DateTime.Parse in the current culture as US
                        // Eastern time, using the Windows zone "Eastern Standard Time", which
                        // follows daylight saving. It is converted to UTC and then to the
                        // machine's local zone. All date and time fields are then rewritten from
                        // the local value in en-US formats.
                        var estDate = DateTime.Parse(evt1["datetime"].ToString());
                        var estZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
                        var utcDate = TimeZoneInfo.ConvertTimeToUtc(estDate, estZone);
                        var localZone = TimeZoneInfo.Local;
                        var localDate = TimeZoneInfo.ConvertTimeFromUtc(utcDate, localZone);
                        evt1["datetime"] = localDate.ToString("yyyy-MM-dd HH:mm:ss", CreateSpecificCulture("en-US"));
                        evt1["time"] = localDate.ToString("HH:mm", CreateSpecificCulture("en-US"));
                        evt1["date"] = localDate.ToString("yyyy.MM.dd", CreateSpecificCulture("en-US"));
                        evt1["date2"] = localDate.ToString("MMM dd , yyyy", CreateSpecificCulture("en-US"));
                        evt1["day_of_week"] = localDate.ToString("ddd", CreateSpecificCulture("en-US"));
                    }
                    // Rows are grouped by local date. The first event of each date is preceded by
                    // a header row holding a copy of that event with EvtParent true, and then
                    // every event, the first included, gets its own row.
                    for (var i = 0; i < events.Count; i++)
                    {
                        var evt1 = events[i] as JObject;
                        if (sCurDate != evt1["date"].ToString())
                        {
                            sCurDate = evt1["date"].ToString();
                            // Missing risk, performance and instrument_id fields become empty
                            // strings. Any other missing field makes ToString throw, which stops
                            // the rebuild at that event.
                            var newsParent = new ViewModelNews
                            {
                                EvtID = evt1["ID"].ToString(),
                                EvtReportID = evt1["report_id"].ToString(),
                                EvtName = evt1["name"].ToString(),
                                EvtCountry = evt1["country"].ToString(),
                                EvtAltTrigger1 = evt1["alt_trigger1"].ToString(),
                                EvtAltTrigger2 = evt1["alt_trigger2"].ToString(),
                                EvtAltTrigger3 = evt1["alt_trigger3"].ToString(),
                                EvtAltTrigger1Percent = evt1["alt_trigger1_percent"].ToString(),
                                EvtAltTrigger2Percent = evt1["alt_trigger2_percent"].ToString(),
                                EvtAltTrigger3Percent = evt1["alt_trigger3_percent"].ToString(),
                                EvtTrigger1 = evt1["trigger1"].ToString(),
                                EvtTrigger2 = evt1["trigger2"].ToString(),
                                EvtTrigger3 = evt1["trigger3"].ToString(),
                                EvtTrigger1Percent = evt1["trigger1_percent"].ToString(),
                                EvtTrigger2Percent = evt1["trigger2_percent"].ToString(),
                                EvtTrigger3Percent = evt1["trigger3_percent"].ToString(),
                                EvtDatetime = evt1["datetime"].ToString(),
                                EvtTime = evt1["time"].ToString(),
                                EvtDate = evt1["date"].ToString(),
                                EvtDate2 = evt1["date2"].ToString(),
                                EvtDayOfWeek = evt1["day_of_week"].ToString(),
                                EvtDateCount = evt1["date_count"].ToString(),
                                EvtDeviation = evt1["deviation"].ToString(),
                                EvtSignalSend = evt1["signal_send"].ToString(),
                                EvtHide = evt1["hide"].ToString(),
                                EvtAutoHide = evt1["auto_hide"].ToString(),
                                EvtNeedRecord = evt1["need_record"].ToString(),
                                EvtPrior = evt1["prior"].ToString(),
                                EvtActual = evt1["actual"].ToString(),
                                EvtFCast = evt1["fcast"].ToString(),
                                EvtModif = evt1["modif"].ToString(),
                                EvtRisk = evt1["risk"] == null ? "" : evt1["risk"].ToString(),
                                EvtPerformance = evt1["performance"] == null ? "" : evt1["performance"].ToString(),
                                EvtDefaultInstrument = evt1["instrument_id"] == null ? "" : evt1["instrument_id"].ToString(),
                                EvtShowAll = false,
                                EvtParent = true
                            };
                            _model.ItemsNews.Add(newsParent);
                        }
                        var news = new ViewModelNews
                        {
                            EvtID = evt1["ID"].ToString(),
                            EvtReportID = evt1["report_id"].ToString(),
                            EvtName = evt1["name"].ToString(),
                            EvtCountry = evt1["country"].ToString(),
                            EvtAltTrigger1 = evt1["alt_trigger1"].ToString(),
                            EvtAltTrigger2 = evt1["alt_trigger2"].ToString(),
                            EvtAltTrigger3 = evt1["alt_trigger3"].ToString(),
                            EvtAltTrigger1Percent = evt1["alt_trigger1_percent"].ToString(),
                            EvtAltTrigger2Percent = evt1["alt_trigger2_percent"].ToString(),
                            EvtAltTrigger3Percent = evt1["alt_trigger3_percent"].ToString(),
                            EvtTrigger1 = evt1["trigger1"].ToString(),
                            EvtTrigger2 = evt1["trigger2"].ToString(),
                            EvtTrigger3 = evt1["trigger3"].ToString(),
                            EvtTrigger1Percent = evt1["trigger1_percent"].ToString(),
                            EvtTrigger2Percent = evt1["trigger2_percent"].ToString(),
                            EvtTrigger3Percent = evt1["trigger3_percent"].ToString(),
                            EvtDatetime = evt1["datetime"].ToString(),
                            EvtTime = evt1["time"].ToString(),
                            EvtDate = evt1["date"].ToString(),
                            EvtDate2 = evt1["date2"].ToString(),
                            EvtDayOfWeek = evt1["day_of_week"].ToString(),
                            EvtDateCount = evt1["date_count"].ToString(),
                            EvtDeviation = evt1["deviation"].ToString(),
                            EvtSignalSend = evt1["signal_send"].ToString(),
                            EvtHide = evt1["hide"].ToString(),
                            EvtAutoHide = evt1["auto_hide"].ToString(),
                            EvtNeedRecord = evt1["need_record"].ToString(),
                            EvtPrior = evt1["prior"].ToString(),
                            EvtActual = evt1["actual"].ToString(),
                            EvtFCast = evt1["fcast"].ToString(),
                            EvtModif = evt1["modif"].ToString(),
                            EvtRisk = evt1["risk"] == null ? "" : evt1["risk"].ToString(),
                            EvtPerformance = evt1["performance"] == null ? "" : evt1["performance"].ToString(),
                            EvtDefaultInstrument = evt1["instrument_id"] == null ? "" : evt1["instrument_id"].ToString(),
                            EvtShowAll = false,
                            EvtParent = false,
                        };
                        _model.ItemsNews.Add(news);
                    }
                }
                catch (Exception e)
                {
                    Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                }

                // The news grid is refreshed even after a failed download.
                dg_news.Dispatcher.Invoke(new Action(() => { dg_news.Items.Refresh(); }));

                if (sender != null)
                {
                    ((Button)sender).Dispatcher.Invoke(new Action(() => { ((Button)sender).IsEnabled = true;
                    }));
                }

                try
                {
                    var wc = new WebClient();
                    var result = wc.DownloadString("https://charts.newsfeed.example/summary_events");
                    // A condition body shorter than 3 characters, or an empty array, leaves both
                    // condition lists as they were, without an error.
                    if (result.Length < 3)
                        return;

                    JArray conditions = JsonConvert.DeserializeObject<JArray>(result);

                    if (conditions.Count <= 0) return;
                    // Every item becomes a condition event holding its name and country.
                    _model.ItemsConditionEvents.RemoveAll(x => true);
                    for (var i = 0; i < conditions.Count; i++)
                    {
                        var evt1 = conditions[i] as JObject;
                        var conditionEvent = new ViewModelConditionEvent
                        {
                            Name = evt1["event_name"].ToString(),
                            Country = evt1["country"].ToString(),
                        };
                        _model.ItemsConditionEvents.Add(conditionEvent);
                    }

                    // Countries are collected without duplicates, in order of first appearance, by
                    // a linear search of the list built so far.
                    _model.ItemsConditionCountries.RemoveAll(x => true);
                    for (var i = 0; i < conditions.Count; i++)
                    {
                        var evt1 = conditions[i] as JObject;
                        var bFind = false;
                        for(var j=0; j< _model.ItemsConditionCountries.Count; j++)
                        {
                            if(_model.ItemsConditionCountries[j].Name == evt1["country"].ToString())
                            {
                                bFind = true;
                                break;
                            }
                        }
                        if (bFind == false)
                        {
                            var conditionCountry = new ViewModelConditionCountry
                            {
                                Name = evt1["country"].ToString()
                            };
                            _model.ItemsConditionCountries.Add(conditionCountry);
                        }
                    }
                }
                catch (Exception e)
                {
                    Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                }

            });
            new Thread(function) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The button sits on a strategy row, and that row's strategy becomes the parent anchor for
        /// the new default strategy.
        /// </summary>
        private void Button_ClickAddNew(object sender, RoutedEventArgs e)
        {
            AddStrategy(null,((Button)sender).DataContext as ViewModelStrategies);
            UpdateView(true);
        }

        private void Button_ClickRemove(object sender, RoutedEventArgs e)
        {
            // Removes the strategy bound to the clicked row; the result of RemoveStrategy is not
            // checked.
            var strategy = ((FrameworkElement)sender).DataContext as ViewModelStrategies;
            _model.RemoveStrategy(strategy);
            UpdateView(true);
        }

        /// <summary>
        /// Callback registered in InitModel through
        /// ViewModelStrategies.handlerUpdateTerminalExpert, called with the name of the changed
        /// property. A terminal change clears the instrument. An expert change rebuilds the
        /// parameters from the new expert's defaults and fills the Sch* values from the news time.
        /// Either way the strategy becomes the selected one and the detail grids are rebuilt.
        /// </summary>
        public void UpdateTerminalExpert(ViewModelStrategies strategy, string sUpdate)
        {
            if(sUpdate== "StrategyTerminal")
            {
                strategy.StrategyInstrument = "";
            }
            if (sUpdate == "StrategyExpert")
            {
                strategy.StrategyParams = new List<ViewModelParams>();
                for (var i = 0; i < strategy.StrategyExpert.ExpertParams.Count; i++)
                {
                    strategy.AddParams(new ViewModelParams
                    {
                        ParamType = (string)strategy.StrategyExpert.ExpertParams[i].ParamType.Clone(),
                        ParamName = (string)strategy.StrategyExpert.ExpertParams[i].ParamName.Clone(),
                        ParamMandatory = strategy.StrategyExpert.ExpertParams[i].ParamMandatory,
                        ParamNickname = (string)strategy.StrategyExpert.ExpertParams[i].ParamNickname.Clone(),
                        ParamTooltip = (string)strategy.StrategyExpert.ExpertParams[i].ParamTooltip.Clone(),
                        ParamValue = (string)strategy.StrategyExpert.ExpertParams[i].ParamValue.Clone()
                    });
                }

                // At least 18 characters are required before the substrings are read; the last one
                // ends at index 15. A shorter or empty news time leaves the expert's default
                // schedule values in place.
                if (strategy.StrategyNews.EvtDatetime.Length >= 18)
                {
                    for (var i = 0; i < strategy.StrategyParams.Count; i++)
                    {
                        if (strategy.StrategyParams[i].ParamName == "SchYear")
                        {
                            strategy.StrategyParams[i].ParamValue = strategy.StrategyNews.EvtDatetime.Substring(0, 4);
                        }
                        else if (strategy.StrategyParams[i].ParamName == "SchMonth")
                        {
                            strategy.StrategyParams[i].ParamValue = strategy.StrategyNews.EvtDatetime.Substring(5, 2);
                        }
                        else if (strategy.StrategyParams[i].ParamName == "SchDay")
                        {
                            strategy.StrategyParams[i].ParamValue = strategy.StrategyNews.EvtDatetime.Substring(8, 2);
                        }
                        else if (strategy.StrategyParams[i].ParamName == "SchHour")
                        {
                            strategy.StrategyParams[i].ParamValue = strategy.StrategyNews.EvtDatetime.Substring(11, 2);
                        }
                        else if (strategy.StrategyParams[i].ParamName == "SchMinute")
                        {
                            strategy.StrategyParams[i].ParamValue = strategy.StrategyNews.EvtDatetime.Substring(14, 2);
                        }
                    }
                }

            }
            _model.ItemsSelectedStrategy = strategy;
            UpdateView(false);
        }

        private void Button_ClickLoad(object sender, RoutedEventArgs e)
        {
            var strategy = ((FrameworkElement)sender).DataContext as ViewModelStrategies;
            // The load itself runs on a background thread, so this returns at once.
            LoadStrategy(strategy);
        }

        private void Button_ClickUnload(object sender, RoutedEventArgs e)
        {
            var strategy = ((FrameworkElement)sender).DataContext as ViewModelStrategies;
            UnloadStrategy(strategy);
        }

        /// <summary>
        /// Duplicates each selected real strategy, using the source row as parent. The extra i++
        /// skips the row after the source, so a copy placed there is not visited and duplicated
        /// again.
        /// </summary>
        private void Button_ClickDuplicateSelected(object sender, RoutedEventArgs e)
        {
            for (var i = 0; i < _model.ItemsStrategies.Count; i++)
            {
                if (_model.ItemsStrategies[i].StrategyID != -1 && _model.ItemsStrategies[i].IsSelected)
                {
                    AddStrategy(_model.ItemsStrategies[i], _model.ItemsStrategies[i]);
                    i++;
                }
            }

            UpdateView(true);
        }

        private void Button_ClickRemoveSelected(object sender, RoutedEventArgs e)
        {
            for (var i = 0; i < _model.ItemsStrategies.Count; i++)
            {
                // i-- happens only after a successful removal, because the next row has then moved
                // into i; a failed removal leaves the row and moves on.
                if (_model.ItemsStrategies[i].StrategyID != -1 && _model.ItemsStrategies[i].IsSelected)
                {
                    if(_model.RemoveStrategy(_model.ItemsStrategies[i]))
                        i--;
                }
            }

            UpdateView(true);
        }

        /// <summary>
        /// Every row not running is passed on, header and last rows included; LoadStrategy returns
        /// at once for those ID -1 rows.
        /// </summary>
        private void Button_ClickStartAll(object sender, RoutedEventArgs e)
        {
            for (var i = 0; i < _model.ItemsStrategies.Count; i++)
            {
                if (_model.ItemsStrategies[i].StrategyStatusRun == UserStatusCode.STRATEGY_RUN_NO)
                {
                    LoadStrategy(_model.ItemsStrategies[i]);
                }
            }
        }

        private void Button_ClickUncheckAll(object sender, RoutedEventArgs e)
        {
            // Clears the select-all flag and lets SelectAllStrategies apply it to the rows.
            _model.isAllItemsStrategies = false;
            _model.SelectAllStrategies();
        }

        /// <summary>
        /// The clicked button sits on an event header. Every real strategy in the same group,
        /// matched by news display text, that is not running gets loaded.
        /// </summary>
        private void Button_ClickRunEvent(object sender, RoutedEventArgs e)
        {
            var newsTitle = ((Button)sender).DataContext as ViewModelStrategies;
            for (var i = 0; i < _model.ItemsStrategies.Count; i++)
            {
                if (_model.ItemsStrategies[i].StrategyID != -1 && newsTitle.StrategyNews.EvtDispText == _model.ItemsStrategies[i].StrategyNews.EvtDispText
                    && _model.ItemsStrategies[i].StrategyStatusRun == UserStatusCode.STRATEGY_RUN_NO)
                {
                    LoadStrategy(_model.ItemsStrategies[i]);
                }
            }
        }

        /// <summary>
        /// Unloads every running real strategy in the clicked header's group, matched by news
        /// display text.
        /// </summary>
        private void Button_ClickCloseEvent(object sender, RoutedEventArgs e)
        {
            var newsTitle = ((Button)sender).DataContext as ViewModelStrategies;
            for (var i = 0; i < _model.ItemsStrategies.Count; i++)
            {
                if (_model.ItemsStrategies[i].StrategyID != -1 && newsTitle.StrategyNews.EvtDispText == _model.ItemsStrategies[i].StrategyNews.EvtDispText
                    && _model.ItemsStrategies[i].StrategyStatusRun == UserStatusCode.STRATEGY_RUN_YES)
                {
                    UnloadStrategy(_model.ItemsStrategies[i]);
                }
            }
        }

        /// <summary>
        /// Removes a whole event group. The first row with the group's display text is taken as the
        /// header (iStart), and the real strategies after it are removed. The next ID -1 row is
        /// taken as the last row (iEnd). The header and last row are removed only when every
        /// strategy removal succeeded.
        /// </summary>
        private void Button_ClickRemoveEvent(object sender, RoutedEventArgs e)
        {
            var newsTitle = ((Button)sender).DataContext as ViewModelStrategies;
            int iStart = -1;
            int iEnd = -1;
            bool bRet = true;
            for (var i = 0; i < _model.ItemsStrategies.Count; i++)
            {
                if (newsTitle.StrategyNews.EvtDispText == _model.ItemsStrategies[i].StrategyNews.EvtDispText)
                {
                    if (iStart == -1)
                    {
                        iStart = i;
                    }
                    else
                    {
                        if (_model.ItemsStrategies[i].StrategyID == -1)
                        {
                            iEnd = i;
                            break;
                        }

                        // After a successful removal, i-- keeps the scan on the row that moved
                        // into i.
                        if (_model.RemoveStrategy(_model.ItemsStrategies[i]))
                        {
                            i--;
                        }
                        else
                        {
                            bRet = false;
                        }
                    }
                }
            }

            // The last row is removed before the header because it has the higher index. For H, A,
            // B, L the strategies go first, leaving H, L with iStart 0 and iEnd 1, so index 1 is
            // removed and then index 0.
            if (bRet && iEnd != -1)
            {
                _model.RemoveStrategy(_model.ItemsStrategies[iEnd]);
            }

            if (bRet && iStart != -1)
            {
                _model.RemoveStrategy(_model.ItemsStrategies[iStart]);
            }

            UpdateView(true);
        }

        private void Button_ClickRestoreDefault(object sender, RoutedEventArgs e)
        {
            // Restores defaults in place for the selected strategy; LoadDefaultParams pushes an
            // error when nothing is selected.
            LoadDefaultParams(_model.ItemsSelectedStrategy);
            UpdateView(false);
        }

        /// <summary>
        /// Restores defaults for each selected row; header rows return early in LoadDefaultParams
        /// because their ID is -1.
        /// </summary>
        private void Button_ClickRestoreDefaultSelected(object sender, RoutedEventArgs e)
        {
            for (var i = 0; i < _model.ItemsStrategies.Count; i++)
            {
                if (_model.ItemsStrategies[i].IsSelected)
                {
                    LoadDefaultParams(_model.ItemsStrategies[i]);
                }
            }
            UpdateView(false);
        }

        /// <summary>
        /// A running strategy may be edited only after the user agrees to unload it. The edit then
        /// goes ahead while the unload command is still queued; on any other answer the edit is
        /// cancelled.
        /// </summary>
        private void dg_params_BeginningEdit(object sender,
            DataGridBeginningEditEventArgs e)
        {
            if (_model.ItemsSelectedStrategy.StrategyStatusRun == UserStatusCode.STRATEGY_RUN_YES)
            {
                var dialog = new DialogMsgBox("Question", "You must unload a strategy before editing it. Do you want to unload?");
                dialog.ShowDialog();
                if (dialog.mbResult == "yes")
                {
                    UnloadStrategy(_model.ItemsSelectedStrategy);
                }
                else
                {
                    e.Cancel = true;
                    return;
                }
            }
        }

        private void dg_news_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

        }
        //only news
        private void dg_strategies_SelectedCellsChangedNews(object sender,
            SelectedCellsChangedEventArgs e)
        {
            // Handles selection in the news grid. Any selected news, day headers included, first
            // gets a strategy group through AddNewsToStrategy. A newly selected event row then
            // becomes ItemsSelectedNews, the strategy list is filtered to its group and all
            // strategy selections are cleared.
            if(sender.GetType() != typeof(DataGrid))
                return;
            if(((DataGrid)sender).SelectedValue==null)
                return;
            if (((DataGrid)sender).SelectedValue.GetType() != typeof(ViewModelNews))
                return;

            var selectedItem = (ViewModelNews)((DataGrid)sender).SelectedValue;

            AddNewsToStrategy(selectedItem);
            UpdateView(true);

            if (e.AddedCells.Count > 0)
            {
                if (e.AddedCells[0].Item.GetType() != typeof(ViewModelNews)) return;
                ViewModelNews news = (ViewModelNews)e.AddedCells[0].Item;
                // Day headers, show-all rows and the news already selected change nothing further.
                if (news == null || news.EvtParent || news.EvtShowAll) return;
                if (_model.ItemsSelectedNews != null && _model.ItemsSelectedNews.EvtDispText == news.EvtDispText) return;
                _model.ItemsSelectedNews = news;
                UpdateView(true);
                for (var i = 0; i < _model.ItemsStrategies.Count; i++)
                {
                    _model.ItemsStrategies[i].IsSelected = false;
                }
            }
        }
        /// <summary>
        /// Returns the last row of the strategy group for a news item, creating the group first if
        /// needed. Groups are matched by EvtDispText. A new group is a header row and a last row,
        /// both with ID -1 and tied to the last terminal and expert. It is inserted before the
        /// first header whose display text sorts after this one, or at the end of the list.
        /// </summary>
        private ViewModelStrategies AddNewsToStrategy(ViewModelNews news)
        {
            var i = 0;
            for (; i < _model.ItemsStrategies.Count; i++)
            {
                if (String.Compare(_model.ItemsStrategies[i].StrategyNews.EvtDispText, news.EvtDispText) == 0)
                {
                    // Walks forward from the header to the group's last row.
                    for (; _model.ItemsStrategies[i].StrategyLastRow == false && i < _model.ItemsStrategies.Count; i++)
                    {
                    }

                    if (i < _model.ItemsStrategies.Count)
                        return _model.ItemsStrategies[i];
                    // null is returned only when no last row follows the header.
                    return null;
                }
            }

            var newsTitle = new ViewModelStrategies
            {
                StrategyID = -1,
                StrategyName = "",
                StrategyTerminal = _model.ItemsTerminals[_model.ItemsTerminals.Count - 1],
                StrategyExpert = _model.ItemsExperts[_model.ItemsExperts.Count - 1],
                StrategyNews = news,
                StrategyLastRow = false,
                StrategyNewsParent = true
            };
            var newsLastRow = new ViewModelStrategies
            {
                StrategyID = -1,
                StrategyName = "",
                StrategyTerminal = _model.ItemsTerminals[_model.ItemsTerminals.Count - 1],
                StrategyExpert = _model.ItemsExperts[_model.ItemsExperts.Count - 1],
                StrategyNews = news,
                StrategyLastRow = true,
                StrategyNewsParent = false
            };
            for (i = 0; i < _model.ItemsStrategies.Count; i++)
            {
                if (_model.ItemsStrategies[i].StrategyNewsParent &&
                    String.Compare(_model.ItemsStrategies[i].StrategyNews.EvtDispText, news.EvtDispText) > 0)
                    break;
            }

            // Both inserts use index i, so the header, inserted second, ends up before the last
            // row. For H1, L1, H3, L3 and a news item sorting between them, i is 2 and the list
            // becomes H1, L1, H2, L2, H3, L3.
            _model.ItemsStrategies.Insert(i, newsLastRow);
            _model.ItemsStrategies.Insert(i, newsTitle);
            return newsLastRow;
        }

        private void checkall_strategies_Checked(object sender,
            RoutedEventArgs e)
        {
            App.rockyModel.mainModel.SelectAllStrategies();
        }

        /// <summary>
        /// Keeps each resizable row of both grids between a minimum and the control height less 80
        /// px. The positions grid's lower row may shrink to 0, the height Button_ClickShowPositions
        /// uses to hide it.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            GridStrategy.RowDefinitions[0].MinHeight = 80;
            GridStrategy.RowDefinitions[0].MaxHeight = e.NewSize.Height - 80;
            GridStrategy.RowDefinitions[2].MinHeight = 80;
            GridStrategy.RowDefinitions[2].MaxHeight = e.NewSize.Height - 80;

            GridPositions.RowDefinitions[0].MinHeight = 80;
            GridPositions.RowDefinitions[0].MaxHeight = e.NewSize.Height-0;
            GridPositions.RowDefinitions[2].MinHeight = 0;
            GridPositions.RowDefinitions[2].MaxHeight = e.NewSize.Height - 80;
        }

        /// <summary>
        /// Switches between showing all parameters and only mandatory ones, recolours the icon with
        /// the constructor's mapping and rebuilds the grids.
        /// </summary>
        private void Button_ClickParamFilter(object sender, RoutedEventArgs e)
        {
            _model.paramFilter = !_model.paramFilter;
            if(_model.paramFilter)
            {
                icon_param_filter.Foreground = (SolidColorBrush)(System.Windows.Application.Current.Resources["ColorBtnParamProDeactive"]);
            }
            else
            {
                icon_param_filter.Foreground = (SolidColorBrush)(System.Windows.Application.Current.Resources["ColorBtnParamProActive"]);
            }
            UpdateView(true);
        }

        /// <summary>
        /// Shows or hides the positions panel. Hiding saves the current height in positionsHeight;
        /// showing restores it, using 200 px when the saved height is under 50.
        /// </summary>
        private void Button_ClickShowPositions(object sender, RoutedEventArgs e)
        {
            if(GridPositions.RowDefinitions[2].Height.Value == 0)
            {
                GridPositions.RowDefinitions[2].Height = new GridLength(_model.positionsHeight < 50 ? 200 : _model.positionsHeight);
            }
            else
            {
                _model.positionsHeight = (int)GridPositions.RowDefinitions[2].Height.Value;
                GridPositions.RowDefinitions[2].Height = new GridLength(0);
            }
        }

        /// <summary>
        /// Queues a position_close for one ticket. The lot field carries a percentage in
        /// ClosePositionPercent, so "100" here is the same request as closing 100 percent.
        /// </summary>
        private void ClosePosition(ViewModelPositions position)
        {
            var terminal = position.PositionTerminal;

            var sCmd = "{\"protocol\":\"position_close\",\"ticket\":\"" + position.PositionTicket + "\",\"lot\":\"100\"}";

            try
            {
                _model.PushProtocol(new ProtocolInfo { sFilePath=terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + @"\Files\mseam\protocol.json", sContent=sCmd, sDescription="Closing position " + position.PositionTicket + " - [" + terminal.TerminalName + "]" });
            }
            catch (Exception e)
            {
                Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
            }
        }

        public void ClosePositionPercent(ViewModelPositions position, String sPercent)
        {
            if(Convert.ToDouble(sPercent)>100)
            {
                return;
            }

            var terminal = position.PositionTerminal;

            var sCmd = "{\"protocol\":\"position_close\",\"ticket\":\"" + position.PositionTicket + "\",\"lot\":\"" + sPercent + "\"}";

            try
            {
                _model.PushProtocol(new ProtocolInfo { sFilePath = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + @"\Files\mseam\protocol.json", sContent = sCmd, sDescription = "Closing position " + position.PositionTicket + "(" + sPercent + "%) - [" + terminal.TerminalName + "]" });
            }
            catch (Exception e)
            {
                Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
            }
        }

        /// <summary>
        /// Queues a position_modify that sets stop loss and take profit together;
        /// dg_positions_CellEditEnding passes the terminal's current value for the side not being
        /// edited.
        /// </summary>
        public void ModifyPositionTPSL(ViewModelPositions position, String sStopLoss, String sTakeProfit)
        {
            var terminal = position.PositionTerminal;

            var sCmd = "{\"protocol\":\"position_modify\",\"ticket\":\"" + position.PositionTicket + "\",\"sl\":\"" + sStopLoss + "\",\"tp\":\"" + sTakeProfit + "\"}";

            try
            {
                _model.PushProtocol(new ProtocolInfo { sFilePath = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + @"\Files\mseam\protocol.json", sContent = sCmd, sDescription = "Modifying position " + position.PositionTicket + " SL(" + sStopLoss + "), TP(" + sTakeProfit + ") - [" + terminal.TerminalName + "]" });
            }
            catch (Exception e)
            {
                Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
            }
        }

        /// <summary>
        /// Sends one position_close per terminal, covering all selected positions. Tickets are
        /// joined by commas per terminal ID, with a matching list of "100" percentages: tickets 11
        /// and 12 on terminal 3 give ticket "11,12" and lot "100,100". With nothing selected, only
        /// an error is pushed.
        /// </summary>
        public void CloseAllPositions()
        {
            var dicPositions = new Dictionary<int, string>();
            var dicPercents = new Dictionary<int, string>();

            for (var i = 0; i < _model.ItemsPositions.Count; i++)
            {
                var position = _model.ItemsPositions[i];
                var terminal = position.PositionTerminal;
                if (position.IsSelected)
                {
                    if (dicPositions.ContainsKey(terminal.TerminalID))
                    {
                        dicPositions[terminal.TerminalID] = dicPositions[terminal.TerminalID] + "," + position.PositionTicket;
                        dicPercents[terminal.TerminalID] = dicPercents[terminal.TerminalID] + ",100";
                    }
                    else
                    {
                        dicPositions.Add(terminal.TerminalID, position.PositionTicket.ToString());
                        dicPercents.Add(terminal.TerminalID, "100");
                    }
                }
            }
            foreach (var item in dicPositions)
            {
                // The terminal is looked up again by ID through GetTerminalInfo instead of reusing
                // the position's own reference.
                var terminal = App.rockyModel.mainModel.GetTerminalInfo(item.Key);

                try
                {
                    var sCmd = "{\"protocol\":\"position_close\", \"ticket\":\"" + item.Value + "\", \"lot\":\"" + dicPercents[item.Key] + "\"}";
                    _model.PushProtocol(new ProtocolInfo { sFilePath = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + @"\Files\mseam\protocol.json", sContent = sCmd, sDescription = "Closing selected positions - [" + terminal.TerminalName + "]" });
                }
                catch (Exception e)
                {
                    Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                }
            }
            if(dicPositions.Count==0)
            {
                Global.PushError("No selected position");
            }
        }

        /// <summary>
        /// Uses the same grouping as CloseAllPositions and sends position_breakeven with each
        /// terminal's comma-joined tickets.
        /// </summary>
        public void StopBreakEvenAllPositions()
        {
            var dicPositions = new Dictionary<int, string>();

            for (var i = 0; i < _model.ItemsPositions.Count; i++)
            {
                var position = _model.ItemsPositions[i];
                var terminal = position.PositionTerminal;
                if (position.IsSelected)
                {
                    if (dicPositions.ContainsKey(terminal.TerminalID))
                    {
                        dicPositions[terminal.TerminalID] = dicPositions[terminal.TerminalID] + "," + position.PositionTicket;
                    }
                    else
                    {
                        dicPositions.Add(terminal.TerminalID, position.PositionTicket.ToString());
                    }
                }
            }
            foreach (var item in dicPositions)
            {
                var terminal = App.rockyModel.mainModel.GetTerminalInfo(item.Key);

                try
                {
                    var sCmd = "{\"protocol\":\"position_breakeven\", \"ticket\":\"" + item.Value + "\"}";
                    _model.PushProtocol(new ProtocolInfo { sFilePath = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + @"\Files\mseam\protocol.json", sContent = sCmd, sDescription = "Stop to breakeven selected positions - [" + terminal.TerminalName + "]" });
                }
                catch (Exception e)
                {
                    Global.PushException(e.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                }
            }
            if (dicPositions.Count == 0)
            {
                Global.PushError("No selected position");
            }
        }

        public void FinishEditing()
        {
            // Lets other code end position editing, after which dg_positions_CellEditEnding
            // ignores the edit.
            isInEditing = false;
        }

        private void Button_ClickClosePos(object sender, RoutedEventArgs e)
        {
            var position = ((FrameworkElement)sender).DataContext as ViewModelPositions;

            ClosePosition(position);
        }

        private void Button_ClickCloseAll(object sender, RoutedEventArgs e)
        {
            CloseAllPositions();
        }

        /// <summary>
        /// Marks editing as started and flags the position as being updated: "sl" or "tp" for those
        /// columns and "any" for others. The cell shows "Editing" as a placeholder, which
        /// CellEditEnding treats as no change.
        /// </summary>
        private void dg_positions_BeginningEdit(object sender,
            DataGridBeginningEditEventArgs e)
        {
            isInEditing = true;
            var position = ((DataGrid)sender).CurrentCell.Item as ViewModelPositions;
            position.PositionInUpdate = "any";
            if (e.Column.SortMemberPath == "PositionStopLoss")
            {
                position.PositionStopLoss = "Editing";
                position.PositionInUpdate = "sl";
            }
            else if (e.Column.SortMemberPath == "PositionTakeProfit")
            {
                position.PositionTakeProfit = "Editing";
                position.PositionInUpdate = "tp";
            }
        }

        /// <summary>
        /// Ends an edit begun in dg_positions_BeginningEdit. It clears PositionInUpdate on the
        /// current position, or on every position when no current one is found, then writes back or
        /// restores the edited side.
        /// </summary>
        private void dg_positions_CellEditEnding(object sender,
            DataGridCellEditEndingEventArgs e)
        {
            if(isInEditing==true)
            {
                isInEditing = false;
                var position = ((DataGrid)sender).CurrentCell.Item as ViewModelPositions;
                if (position != null)
                {
                    position.PositionInUpdate = "";
                }
                else
                {
                    for(var i=0; i<_model.ItemsPositions.Count; i++)
                    {
                        position = _model.ItemsPositions[i];
                        position.PositionInUpdate = "";
                    }
                }
                // A committed value that differs from the terminal's is sent; the other side keeps the
                // terminal's value, and the "Editing" placeholder left untouched sends nothing.
                bool bSend = e.EditAction == DataGridEditAction.Commit && (e.EditingElement as TextBox)?.Text != "Editing";
                ViewModelPositions edited = (ViewModelPositions)e.Row.DataContext;
                if (e.Column.SortMemberPath == "PositionTakeProfit")
                {
                    edited.PositionTakeProfit = e.EditAction == DataGridEditAction.Commit ? ((TextBox)e.EditingElement).Text : edited.PositionTakeProfitReal;
                    if (bSend && edited.PositionTakeProfit != edited.PositionTakeProfitReal) ModifyPositionTPSL(edited, edited.PositionStopLossReal, edited.PositionTakeProfit);
                }
                else if (e.Column.SortMemberPath == "PositionStopLoss")
                {
                    edited.PositionStopLoss = e.EditAction == DataGridEditAction.Commit ? ((TextBox)e.EditingElement).Text : edited.PositionStopLossReal;
                    if (bSend && edited.PositionStopLoss != edited.PositionStopLossReal) ModifyPositionTPSL(edited, edited.PositionStopLoss, edited.PositionTakeProfitReal);
                }
            }
        }

        /// <summary>
        /// Sends terminal_emergency once to each installed terminal used by any real strategy;
        /// terminals not installed are skipped. If no real strategy exists, only an error is
        /// pushed.
        /// </summary>
        private void Button_ClickBlock(object sender, RoutedEventArgs e)
        {
            var dicTerminals = new Dictionary<int, string>();

            for (var i = 0; i < _model.ItemsStrategies.Count; i++)
            {
                var strategy = _model.ItemsStrategies[i];
                var terminal = strategy.StrategyTerminal;
                if (strategy.StrategyID != -1 && !dicTerminals.ContainsKey(terminal.TerminalID))
                {
                    dicTerminals.Add(terminal.TerminalID, "");
                }
            }
            foreach (var item in dicTerminals)
            {
                var terminal = App.rockyModel.mainModel.GetTerminalInfo(item.Key);

                if(terminal.TerminalStatusInstall==UserStatusCode.TERMINAL_INSTALLED_YES)
                {
                    var sCmd = "{\"protocol\":\"terminal_emergency\"}";
                    try
                    {
                        _model.PushProtocol(new ProtocolInfo { sFilePath = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + @"\Files\mseam\protocol.json", sContent = sCmd, sDescription = "Call emergency [" + terminal.TerminalName + "]" });
                    }
                    catch (Exception ex)
                    {
                        Global.PushException(ex.Message, new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName(), new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                    }
                }
            }
            if (dicTerminals.Count == 0)
            {
                Global.PushError("No selected position");
            }
        }

        private void Button_ClickStopBreakeven(object sender, RoutedEventArgs e)
        {
            StopBreakEvenAllPositions();
        }

        private void checkall_positions_Checked(object sender,
            RoutedEventArgs e)
        {
            App.rockyModel.mainModel.SelectAllPositions();
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A change to the filter text only rebuilds the detail grids.
            UpdateView(false);
        }

        /// <summary>
        /// Does the same focus move as SelectRowDetails, here only for the instrument filter row.
        /// </summary>
        private void SelectRowDetailsInstruments(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var row = sender as DataGridRow;
                if (row == null) return;
                if ((row.DataContext as ViewModelInstruments).InstrumentFilter == false) return;
                row.Focusable = true;
                row.Focus();
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
                if (keyboardFocus != null)
                {
                    keyboardFocus.MoveFocus(tRequest);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets the selected strategy's instrument when a different real instrument row is picked.
        /// For a running strategy the user is asked to unload first: on no, the old row is selected
        /// again; on yes, the unload is queued and the instrument changes at once.
        /// </summary>
        private void dg_instruments_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (e.AddedCells.Count == 0 || _model.ItemsSelectedStrategy == null) return;
            var instrument = e.AddedCells[0].Item as ViewModelInstruments;
            if (instrument == null || instrument.InstrumentFilter || instrument.InstrumentName == _model.ItemsSelectedStrategy.StrategyInstrument) return;
            if (_model.ItemsSelectedStrategy.StrategyStatusRun == UserStatusCode.STRATEGY_RUN_YES)
            {
                var dialog = new DialogMsgBox("Question", "You must unload a strategy before editing it. Do you want to unload?");
                dialog.ShowDialog();
                if (dialog.mbResult != "yes")
                {
                    // The strategy's own instrument is selected again.
                    dg_instruments.SelectedItem = ((List<ViewModelInstruments>)dg_instruments.ItemsSource).Find(
                        x => x.InstrumentFilter == false && x.InstrumentName == _model.ItemsSelectedStrategy.StrategyInstrument);
                    return;
                }
                UnloadStrategy(_model.ItemsSelectedStrategy);
            }
            _model.ItemsSelectedStrategy.StrategyInstrument = instrument.InstrumentName;
        }

        private void txt_filter_instrument_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void dg_instruments_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Applies the same 24 px-per-row rule as UpdateView, using the grid's new height.
            if (this.dg_instruments.Items.Count * 24 > (e.NewSize.Height - 32))
            {
                this.filter_instrument.Margin = new Thickness(0, 32, 18, 0);
            }
            else
            {
                this.filter_instrument.Margin = new Thickness(0, 32, 0, 0);
            }
        }

        private void dg_params_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Flips a boolean parameter between "true" and "false"; any other value is left alone. For
        /// a running strategy the click only offers to unload and is marked handled, so no flip
        /// happens even after a yes.
        /// </summary>
        private void btn_bool_Click(object sender, RoutedEventArgs e)
        {
            if (_model.ItemsSelectedStrategy.StrategyStatusRun == UserStatusCode.STRATEGY_RUN_YES)
            {
                var dialog = new DialogMsgBox("Question", "You must unload a strategy before editing it. Do you want to unload?");
                dialog.ShowDialog();
                if (dialog.mbResult == "yes")
                {
                    UnloadStrategy(_model.ItemsSelectedStrategy);
                }
                e.Handled = true;
                return;
            }
            var po = ((FrameworkElement)sender).DataContext as ViewModelParams;
            if (po.ParamValue == "true")
                po.ParamValue = "false";
            else if (po.ParamValue == "false")
                po.ParamValue = "true";
        }

        /// <summary>
        /// Sets a preset value from the button's caption: "-" gives "0", while "2" and "3" give
        /// themselves, and any other caption changes nothing. A running strategy gets the same
        /// unload prompt as in btn_bool_Click.
        /// </summary>
        private void btn_preset_Click(object sender, RoutedEventArgs e)
        {
            if (_model.ItemsSelectedStrategy.StrategyStatusRun == UserStatusCode.STRATEGY_RUN_YES)
            {
                var dialog = new DialogMsgBox("Question", "You must unload a strategy before editing it. Do you want to unload?");
                dialog.ShowDialog();
                if (dialog.mbResult == "yes")
                {
                    UnloadStrategy(_model.ItemsSelectedStrategy);
                }
                e.Handled = true;
                return;
            }
            var po = ((FrameworkElement)sender).DataContext as ViewModelParams;
            var sVal = ((System.Windows.Controls.Button)sender).Content.ToString();
            if (sVal == "-")
                po.ParamValue = "0";
            else if (sVal == "2")
                po.ParamValue = "2";
            else if (sVal == "3")
                po.ParamValue = "3";
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (System.Windows.Controls.TextBox)sender;
            // SelectAll is queued on the dispatcher, so it runs after the focus event has been
            // handled.
            Dispatcher.BeginInvoke(new Action(() =>
           {
               textBox.SelectAll();
           }));
        }
        /// <summary>
        /// Blocks typing into the parameters of a running strategy: after the unload prompt the key
        /// is swallowed, whatever the answer.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (_model.ItemsSelectedStrategy.StrategyStatusRun == UserStatusCode.STRATEGY_RUN_YES)
            {
                var dialog = new DialogMsgBox("Question", "You must unload a strategy before editing it. Do you want to unload?");
                dialog.ShowDialog();
                if (dialog.mbResult == "yes")
                {
                    UnloadStrategy(_model.ItemsSelectedStrategy);
                }
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Enter is marked handled so the grid does not act on it, and focus moves to the next
        /// element instead.
        /// </summary>
        private void dg_params_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            UIElement originalSource = e.OriginalSource as UIElement;
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                originalSource.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
    }
}
