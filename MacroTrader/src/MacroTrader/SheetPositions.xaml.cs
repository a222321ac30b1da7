/*
 * Code-behind for a positions grid that turns user actions into JSON command strings and hands
 * each one to the main view model's PushProtocol, addressed to a protocol.json path under the
 * owning terminal's data folder. Single-position actions target one ticket. The bulk actions group
 * selected rows by terminal ID, so each terminal gets one command with comma-joined tickets.
 * Stop-loss and take-profit edits run as a pair of grid events: BeginningEdit marks the row and
 * shows a placeholder, then CellEditEnding restores or sends the value, and the isInEditing flag
 * limits the handling to the first ending. Exceptions while building or queuing a command are
 * caught and reported through Global.PushException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows;
using JalsaTra;
using MacroTrader.Domain;

namespace MacroTrader
{
    /// <summary>
    /// Interaction logic for SheetPositions.xaml
    /// </summary>
    public partial class SheetPositions : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Same instance as App.rockyModel.mainModel, cast once so the handlers can call
        /// PushProtocol and read the position and strategy lists.
        /// </summary>
        private MainWindowViewModel model;
        /// <summary>
        /// True from the start of a grid cell edit until CellEditEnding, FinishEditing or InitModel
        /// clears it; CellEditEnding ignores calls while it is false.
        /// </summary>
        public bool isInEditing;
        
        public SheetPositions()
        {
            // Set before InitializeComponent so the controls it builds inherit the main model as
            // their binding source.
            this.DataContext = App.rockyModel.mainModel;
            model = (MainWindowViewModel)this.DataContext;
            InitializeComponent();
        }

        public void InitModel()
        {
            isInEditing = false;
            // Gives the select-all checkbox the same main-model context explicitly.
            checkall_positions.DataContext = this.DataContext;
        }

        /// <summary>
        /// Does nothing; bRefresh is ignored.
        /// </summary>
        public void UpdateView(bool bRefresh)
        {
        }

        private void ClosePosition(ViewModelPositions position)
        {
            ViewModelTerminals terminal = position.PositionTerminal;
            // Asks for a close of this one ticket with lot "100", the same value that
            // ClosePositionPercent's description shows as a percentage.
            string sCommand = "{\"protocol\":\"position_close\",\"ticket\":\"" + position.PositionTicket + "\",\"lot\":\"100\"}";

            try
            {
                // The target path joins the terminal's data path, "MQL" plus its version, and a
                // fixed Files\mseam\protocol.json tail; exceptions from reading the terminal or
                // from PushProtocol are caught below.
                model.PushProtocol(new ProtocolInfo
                {
                    sFilePath = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + "\\Files\\mseam\\protocol.json",
                    sContent = sCommand,
                    sDescription = "Closing position " + position.PositionTicket + " - [" + terminal.TerminalName + "]"
                });
            }
            catch (Exception ex)
            {
                // Frame 0 of a fresh StackTrace is this method, so the report carries this
                // handler's file and line.
                JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(),
                    new StackTrace(true).GetFrame(0).GetFileLineNumber());
            }
        }

        public void ClosePositionPercent(ViewModelPositions position, string sPercent)
        {
            // Percentages over 100 are dropped without a message; the parse sits outside the try,
            // so text that is not a number raises to the caller, and null converts to 0.
            if( Convert.ToDouble(sPercent) > 100 )
            {
                return;
            }

            ViewModelTerminals terminal = position.PositionTerminal;
            // Same close command as ClosePosition, but sPercent goes into the lot field unchanged,
            // e.g. sPercent "50" gives "lot":"50".
            string sCommand = "{\"protocol\":\"position_close\",\"ticket\":\"" + position.PositionTicket + "\",\"lot\":\"" + sPercent + "\"}";

            try
            {
                model.PushProtocol(new ProtocolInfo
                {
                    sFilePath = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + "\\Files\\mseam\\protocol.json",
                    sContent = sCommand,
                    sDescription = "Closing position " + position.PositionTicket + "(" + sPercent + "%) - [" + terminal.TerminalName + "]"
                });
            }
            catch (Exception ex)
            {
                JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(),
                    new StackTrace(true).GetFrame(0).GetFileLineNumber());
            }
        }

        public void ModifyPositionTPSL(ViewModelPositions position, string sStopLoss, string sTakeProfit)
        {
            ViewModelTerminals terminal = position.PositionTerminal;
            // Both levels go as given; the callers in this class pass the terminal's real value
            // for the side not being edited, so each command changes only one level.
            string sCommand = "{\"protocol\":\"position_modify\",\"ticket\":\"" + position.PositionTicket + "\",\"sl\":\"" + sStopLoss + "\",\"tp\":\"" + sTakeProfit + "\"}";

            try
            {
                model.PushProtocol(new ProtocolInfo
                {
                    sFilePath = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + "\\Files\\mseam\\protocol.json",
                    sContent = sCommand,
                    sDescription = "Modifying position " + position.PositionTicket + " SL(" + sStopLoss + "), TP(" + sTakeProfit + ") - [" + terminal.TerminalName + "]"
                });
            }
            catch (Exception ex)
            {
                JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(),
                    new StackTrace(true).GetFrame(0).GetFileLineNumber());
            }
        }

        public void CloseAllPositions()
        {
            // Ticket and lot strings are kept per terminal ID in parallel, one "100" per ticket,
            // so the two comma lists line up entry by entry.
            Dictionary<int, string> map = new Dictionary<int, string>();
            Dictionary<int, string> mapLot = new Dictionary<int, string>();
            for (int i = 0; i < model.ItemsPositions.Count; i++)
            {
                ViewModelPositions position = model.ItemsPositions[i];
                ViewModelTerminals terminal = position.PositionTerminal;

                if ( position.IsSelected )
                {
                    // Selected tickets 11 and 12 on terminal 3 and ticket 20 on terminal 5 give
                    // map {3:"11,12", 5:"20"} and mapLot {3:"100,100", 5:"100"}.
                    if (map.ContainsKey(terminal.TerminalID))
                    {
                        map[terminal.TerminalID] = map[terminal.TerminalID] + "," + position.PositionTicket;
                        mapLot[terminal.TerminalID] = mapLot[terminal.TerminalID] + ",100";
                    }
                    else
                    {
                        map.Add(terminal.TerminalID, position.PositionTicket.ToString());
                        mapLot.Add(terminal.TerminalID, "100");
                    }
                }
            }

            foreach (KeyValuePair<int, string> pair in map)
            {
                // Looked up again by ID through the main model, since only the key is kept by the
                // grouping.
                ViewModelTerminals terminal = App.rockyModel.mainModel.GetTerminalInfo(pair.Key);

                try
                {
                    // One close command per terminal carries all of its tickets; a failure on one
                    // terminal is reported and the loop goes on to the next.
                    string sCommand = "{\"protocol\":\"position_close\", \"ticket\":\"" + pair.Value + "\", \"lot\":\"" + mapLot[pair.Key] + "\"}";
                    model.PushProtocol(new ProtocolInfo
                    {
                        sFilePath = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + "\\Files\\mseam\\protocol.json",
                        sContent = sCommand,
                        sDescription = "Closing selected positions - [" + terminal.TerminalName + "]"
                    });
                }
                catch (Exception ex)
                {
                    JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(),
                        new StackTrace(true).GetFrame(0).GetFileLineNumber());
                }
            }
            // Checked after the loop, so an empty selection sends nothing and only reports this
            // error.
            if (map.Count == 0)
            {
                JalsaTra.Global.PushError("No selected position");
            } 
        }

        public void StopBreakEvenAllPositions()
        {
            // Same per-terminal grouping as CloseAllPositions but without lots, since the
            // breakeven command carries only tickets.
            Dictionary<int, string> map = new Dictionary<int, string>();
            for (int i = 0; i < model.ItemsPositions.Count; i++)
            {
                ViewModelPositions position = model.ItemsPositions[i];
                ViewModelTerminals terminal = position.PositionTerminal;

                if ( position.IsSelected )
                {
                    if (map.ContainsKey(terminal.TerminalID))
                    {
                        map[terminal.TerminalID] = map[terminal.TerminalID] + "," + position.PositionTicket;
                    }
                    else
                    {
                        map.Add(terminal.TerminalID, position.PositionTicket.ToString());
                    }
                }
            }

            foreach (KeyValuePair<int, string> pair in map)
            {
                ViewModelTerminals terminal = App.rockyModel.mainModel.GetTerminalInfo(pair.Key);

                try
                {
                    string sCommand = "{\"protocol\":\"position_breakeven\", \"ticket\":\""+pair.Value+"\"}";
                    model.PushProtocol(new ProtocolInfo
                    {
                        sFilePath = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + "\\Files\\mseam\\protocol.json",
                        sContent = sCommand,
                        sDescription = "Stop to breakeven selected positions - [" + terminal.TerminalName + "]"
                    });
                }
                catch (Exception ex)
                {
                    JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(),
                        new StackTrace(true).GetFrame(0).GetFileLineNumber());
                }
            }
            if (map.Count == 0)
            {
                JalsaTra.Global.PushError("No selected position");
            }
        }

        public void FinishEditing()
        {
            // Clears the flag without touching the row, so a later CellEditEnding skips its
            // restore-and-send step.
            isInEditing = false;
        }

        private void Button_ClickClosePos(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is its grid row.
            ViewModelPositions position = ((System.Windows.FrameworkElement)sender).DataContext as ViewModelPositions;
            ClosePosition(position);
        }

        private void Button_ClickCloseAll(object sender, RoutedEventArgs e)
        {
            CloseAllPositions();
        }

        private void dg_positions_BeginningEdit(object sender, System.Windows.Controls.DataGridBeginningEditEventArgs e)
        {
            // Raised before the editor opens; sets the state that CellEditEnding checks.
            isInEditing = true;
            ViewModelPositions position = ((System.Windows.Controls.DataGrid)sender).CurrentCell.Item as ViewModelPositions;

            // PositionInUpdate marks which field is being edited: "any" by default, narrowed to
            // "sl" or "tp" for the two level columns, which are matched by SortMemberPath.
            position.PositionInUpdate = "any";
            if ( e.Column.SortMemberPath == "PositionStopLoss" )
            {
                // The shown level is replaced with the "Editing" placeholder; the terminal's value
                // stays in PositionStopLossReal for restoring or comparing.
                position.PositionStopLoss = "Editing";
                position.PositionInUpdate = "sl";
            }
            else if( e.Column.SortMemberPath == "PositionTakeProfit" )
            {
                // Same placeholder for take profit; the real value stays in
                // PositionTakeProfitReal.
                position.PositionTakeProfit = "Editing";
                position.PositionInUpdate = "tp";
            }
        }

        private void dg_positions_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            if (isInEditing )
            {
                // Cleared first so a repeated ending event for the same edit does nothing.
                isInEditing = false;

                // Clears the edit marker on the current row, or on every row when the grid reports
                // no current row.
                ViewModelPositions position = ((System.Windows.Controls.DataGrid)sender).CurrentCell.Item as ViewModelPositions;
                if (position != null)
                {
                    position.PositionInUpdate = "";
                }
                else
                {
                    for (int i = 0; i < model.ItemsPositions.Count; i++)
                    {
                        position = model.ItemsPositions[i];
                        position.PositionInUpdate = "";
                    }
                }

                // A committed value that differs from the terminal's is sent; the other side keeps the
                // terminal's value, and the "Editing" placeholder left untouched sends nothing.
                bool bSend = e.EditAction == DataGridEditAction.Commit && (e.EditingElement as TextBox)?.Text != "Editing";
                ViewModelPositions edited = (ViewModelPositions)e.Row.DataContext;
                // Copies the typed text back to the row, replacing the "Editing" placeholder set
                // when the edit began; a cancelled edit puts the terminal's value back.
                if (e.Column.SortMemberPath == "PositionTakeProfit")
                {
                    ((ViewModelPositions)e.Row.DataContext).PositionTakeProfit = e.EditAction == DataGridEditAction.Commit ? ((TextBox)e.EditingElement).Text : edited.PositionTakeProfitReal;
                    // E.g. take profit real "1.2500", typed "1.2600" and committed: the row shows
                    // "1.2600" and the command pairs the real stop loss with "1.2600"; typing
                    // "1.2500" back sends nothing.
                    if (bSend && edited.PositionTakeProfit != edited.PositionTakeProfitReal) ModifyPositionTPSL(edited, edited.PositionStopLossReal, edited.PositionTakeProfit);
                }
                else if( e.Column.SortMemberPath == "PositionStopLoss" )
                {
                    ((ViewModelPositions)e.Row.DataContext).PositionStopLoss = e.EditAction == DataGridEditAction.Commit ? ((TextBox)e.EditingElement).Text : edited.PositionStopLossReal;
                    // Mirror of the take-profit case: the typed stop loss goes with the real take
                    // profit.
                    if (bSend && edited.PositionStopLoss != edited.PositionStopLossReal) ModifyPositionTPSL(edited, edited.PositionStopLoss, edited.PositionTakeProfitReal);
                }
            }
        }

        private void Button_ClickBlock(object sender, RoutedEventArgs e)
        {
            // Only the keys are used: the distinct terminals that own at least one strategy whose
            // StrategyID is not -1.
            Dictionary<int, string> map = new Dictionary<int, string>();
            for (int i = 0; i < model.ItemsStrategies.Count; i++)
            {
                ViewModelStrategies strategies = model.ItemsStrategies[i];
                ViewModelTerminals terminal = strategies.StrategyTerminal;
                if (strategies.StrategyID != -1 && !map.ContainsKey(terminal.TerminalID))
                {
                    map.Add(terminal.TerminalID, "");
                }
            }

            foreach (KeyValuePair<int, string> pair in map)
            {
                ViewModelTerminals terminal = App.rockyModel.mainModel.GetTerminalInfo(pair.Key);

                // Terminals not marked installed are skipped silently; each installed one gets a
                // single terminal_emergency command with no ticket.
                if (terminal.TerminalStatusInstall == UserStatusCode.TERMINAL_INSTALLED_YES)
                {
                    string sCommand = "{\"protocol\":\"terminal_emergency\"}";
                    try
                    {
                        model.PushProtocol(new ProtocolInfo
                        {
                            sFilePath = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion + "\\Files\\mseam\\protocol.json",
                            sContent = sCommand,
                            sDescription = "Call emergency [" + terminal.TerminalName + "]"
                        });
                    }
                    catch (Exception ex)
                    {
                        JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(),
                            new StackTrace(true).GetFrame(0).GetFileLineNumber());
                    }
                }
            }
            // The map is empty only when no strategy has an ID other than -1; the message text is
            // shared with the position actions.
            if (map.Count == 0)
            {
                JalsaTra.Global.PushError("No selected position");
            }
        }

        private void Button_ClickStopBreakeven(object sender, RoutedEventArgs e)
        {
            StopBreakEvenAllPositions();
        }

        private void checkall_positions_Checked(object sender, RoutedEventArgs e)
        {
            // Selecting the rows is left to the main model's SelectAllPositions.
            App.rockyModel.mainModel.SelectAllPositions();
        }
    }
}
