/*
 * Exercises the view-model rows of MacroTrader.Domain: status texts and change notices, position
 * cells, reference counts of terminals and experts, cloning, the plus rows at the end of action
 * and condition lists, instrument order and the queue of protocol commands written to terminal
 * folders. Rows are built with object initializers, so the setters under test already run while a
 * row is being made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalsaTra;
using MacroTrader.Domain;
using Xunit;

namespace MacroTrader.Tests
{
    public class RowTests
    {
        [Fact]
        public void StatusTextFollowsCodeAndScheduleAndNewStrategyIsNeitherScheduledNorLoaded()
        {
            ViewModelStrategies strategy = new ViewModelStrategies();
            List<string> changed = new List<string>();
            strategy.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            Assert.Equal("Unloaded", strategy.StrategyStatusText);
            // Each new strategy gets its own StrategyUnique.
            Assert.NotEqual(strategy.StrategyUnique, new ViewModelStrategies().StrategyUnique);

            strategy.StrategyScheduled = new DateTime(2026, 12, 14, 8, 20, 0);
            Assert.Equal("Scheduled", strategy.StrategyStatusText);
            strategy.StrategyStatusCode = UserStatusCode.STRATEGY_RUN_YES;
            Assert.Equal("Loaded", strategy.StrategyStatusText);
            // Setting the code it already has raises no notice, so StrategyStatusText is announced
            // twice: once for the schedule, once for the code.
            strategy.StrategyStatusCode = UserStatusCode.STRATEGY_RUN_YES;

            Assert.Equal(2, changed.Count(x => x == "StrategyStatusText"));
            // A new terminal shows the text GetStatusDef gives for TERMINAL_MM_RUN_NO.
            Assert.Equal("MM Unloaded", new ViewModelTerminals().TerminalStatusText);
        }

        [Fact]
        public void PositionCellsShowEachTerminalReadingAgain()
        {
            ViewModelPositions position = new ViewModelPositions { PositionStopLossReal = "1.1000", PositionTakeProfitReal = "1.2000" };
            position.PositionStopLoss = "Editing";
            position.PositionTakeProfit = "1.2500";

            // The Real setters write the shown cells even when the reading equals the old one, so
            // an edit in the grid is replaced by the next reading.
            position.PositionStopLossReal = "1.1000";
            position.PositionTakeProfitReal = "1.2000";

            Assert.Equal("1.1000", position.PositionStopLoss);
            Assert.Equal("1.2000", position.PositionTakeProfit);
        }

        [Fact]
        public void TerminalAndExpertCountTheRowsThatUseThem()
        {
            ViewModelTerminals terminalA = new ViewModelTerminals();
            ViewModelTerminals terminalB = new ViewModelTerminals();
            ViewModelExperts expert = new ViewModelExperts();

            ViewModelStrategies strategy = new ViewModelStrategies { StrategyTerminal = terminalA, StrategyExpert = expert };
            ViewModelActions action = new ViewModelActions { ActionID = 7, ActionTerminal = terminalA, ActionExpert = expert };
            // The strategy and the action each count once on the terminal and on the expert they
            // reference.
            Assert.Equal(2, terminalA.TerminalRefs);
            Assert.Equal(2, expert.ExpertRefs);

            strategy.StrategyTerminal = terminalB;
            // Moving the strategy moves its count from terminalA to terminalB, and assigning the
            // same terminal again changes nothing.
            strategy.StrategyTerminal = terminalB;
            Assert.Equal(1, terminalA.TerminalRefs);
            Assert.Equal(1, terminalB.TerminalRefs);

            ViewModelActions plus = new ViewModelActions { ActionID = -1, ActionLastRow = true, ActionTerminal = terminalB, ActionExpert = expert };
            ViewModelMultiStrategies multi = new ViewModelMultiStrategies { MultiStrategyActions = new List<ViewModelActions> { action, plus } };
            // The plus row, with ActionID -1 and ActionLastRow set, cannot be removed; removing a
            // real action releases its terminal and expert, leaving the expert at two, held by the
            // strategy and the plus row.
            Assert.False(multi.RemoveAction(plus));
            Assert.True(multi.RemoveAction(action));
            Assert.Equal(0, terminalA.TerminalRefs);
            Assert.Equal(2, expert.ExpertRefs);
            Assert.Equal(new[] { plus }, multi.MultiStrategyActions);
        }

        [Fact]
        public void OnlyAChangeOfATerminalOrExpertSetBeforeReachesTheSheet()
        {
            ViewModelStrategies strategy = new ViewModelStrategies();
            List<string> updates = new List<string>();
            // The handler is static and shared by every strategy, so it filters on this one and is
            // reset in finally to keep other tests free of it.
            ViewModelStrategies.handlerUpdateTerminalExpert = (s, sUpdate) => { if (s == strategy) updates.Add(sUpdate); };
            try
            {
                // The first terminal and expert replace nothing and raise no update; only the
                // later changes of an already set value do, and the repeated terminal does not.
                strategy.StrategyTerminal = new ViewModelTerminals();
                strategy.StrategyExpert = new ViewModelExperts();
                ViewModelTerminals terminal = new ViewModelTerminals();
                strategy.StrategyTerminal = terminal;
                strategy.StrategyTerminal = terminal;
                strategy.StrategyExpert = new ViewModelExperts();
            }
            finally
            {
                ViewModelStrategies.handlerUpdateTerminalExpert = null;
            }

            Assert.Equal(new[] { "StrategyTerminal", "StrategyExpert" }, updates);
        }

        [Fact]
        public void ClonedActionsAndParamsAreIndependentOfTheirSource()
        {
            ViewModelTerminals terminal = new ViewModelTerminals();
            ViewModelExperts expert = new ViewModelExperts();
            expert.AddParams(new ViewModelParams { ParamName = "Lots", ParamValue = "1" });
            // The expert grid's header box ticks the flag that strategies and actions copy.
            expert.SelectAllExpertParams(expert.ExpertParams);
            // CloneParams gives the action its own copies of the expert's parameters, with the
            // mandatory flag set by the select-all above.
            ViewModelActions action = new ViewModelActions { ActionID = 3, ActionTerminal = terminal, ActionExpert = expert, ActionInstrument = "EURUSD", ActionParams = expert.CloneParams() };
            ViewModelMultiStrategies multi = new ViewModelMultiStrategies { MultiStrategyActions = new List<ViewModelActions> { action } };

            // CloneActions copies each action with its own parameter copies: edits to the clone,
            // the source action and the expert stay apart, and the clone holds a second reference
            // on the terminal.
            List<ViewModelActions> clones = multi.CloneActions();
            clones[0].ActionParams[0].ParamValue = "5";
            action.ActionParams[0].ParamValue = "2";

            Assert.NotSame(action, clones[0]);
            Assert.Equal("EURUSD", clones[0].ActionInstrument);
            Assert.Equal("1", expert.ExpertParams[0].ParamValue);
            Assert.Equal("5", clones[0].ActionParams[0].ParamValue);
            Assert.True(clones[0].ActionParams[0].ParamMandatory);
            Assert.Equal(2, terminal.TerminalRefs);
        }

        [Fact]
        public void ActionsAndConditionsGoBeforeThePlusRowAndSelectAllSkipsIt()
        {
            ViewModelActions plus = new ViewModelActions { ActionID = -1, ActionLastRow = true };
            ViewModelConditions plusCondition = new ViewModelConditions { ConditionID = -1 };
            ViewModelMultiStrategies multi = new ViewModelMultiStrategies { MultiStrategyActions = new List<ViewModelActions> { plus }, MultiStrategyConditions = new List<ViewModelConditions> { plusCondition } };
            ViewModelActions first = new ViewModelActions { ActionID = 1 };
            ViewModelActions second = new ViewModelActions { ActionID = 2 };
            ViewModelConditions firstCondition = new ViewModelConditions { ConditionID = 1 };
            ViewModelConditions secondCondition = new ViewModelConditions { ConditionID = 2 };

            // AddActions and AddConditions insert before the plus row, so it stays last; the
            // select-all calls, with their flags set, select every row but the plus row.
            multi.AddActions(first);
            multi.AddActions(second);
            multi.isAllItemsActions = true;
            multi.SelectAllActions();
            multi.AddConditions(firstCondition);
            multi.AddConditions(secondCondition);
            multi.isAllItemsConditions = true;
            multi.SelectAllConditions();

            Assert.Equal(new[] { first, second, plus }, multi.MultiStrategyActions);
            Assert.True(first.IsSelected && second.IsSelected);
            Assert.False(plus.IsSelected);
            Assert.False(multi.RemoveCondition(plusCondition));
            // Removing a condition leaves the selection of the others as it was.
            Assert.True(multi.RemoveCondition(firstCondition));
            Assert.Equal(new[] { secondCondition, plusCondition }, multi.MultiStrategyConditions);
            Assert.True(secondCondition.IsSelected);
            Assert.False(plusCondition.IsSelected);
        }

        [Fact]
        public void AConditionFindsItsCountryAndEventAmongThoseOfANewDownload()
        {
            // The condition's country and event are new objects, yet IndexOf finds the USD
            // entries, so equality compares values; the EUR event of the same name at index 0 does
            // not match, so Country takes part in it.
            ViewModelConditions condition = new ViewModelConditions { ConditionCountry = new ViewModelConditionCountry { Name = "USD" }, ConditionEvent = new ViewModelConditionEvent { Name = "CPI m/m", Country = "USD" } };
            List<ViewModelConditionCountry> countries = new List<ViewModelConditionCountry> { new ViewModelConditionCountry { Name = "EUR" }, new ViewModelConditionCountry { Name = "USD" } };
            List<ViewModelConditionEvent> events = new List<ViewModelConditionEvent> { new ViewModelConditionEvent { Name = "CPI m/m", Country = "EUR" }, new ViewModelConditionEvent { Name = "CPI m/m", Country = "USD" } };

            Assert.Equal(1, countries.IndexOf(condition.ConditionCountry));
            Assert.Equal(1, events.IndexOf(condition.ConditionEvent));
        }

        [Fact]
        public void InstrumentsInsertAtTheirPlaceAndSelectAllFlipsAllButTheFilterRow()
        {
            ViewModelTerminals terminal = new ViewModelTerminals();
            terminal.AddInstrumentAt(new ViewModelInstruments { InstrumentName = "EURUSD" }, 0, false);
            // Index 5 on a one-item list puts USDJPY at the end; the filter row, inserted at 0,
            // ends up first.
            terminal.AddInstrumentAt(new ViewModelInstruments { InstrumentName = "USDJPY" }, 5, false);
            terminal.AddInstrumentAt(new ViewModelInstruments { InstrumentName = "GBPUSD" }, 1, true);
            terminal.AddInstrumentAt(new ViewModelInstruments { InstrumentName = "0", InstrumentFilter = true }, 0, false);
            Assert.Equal(new[] { "0", "EURUSD", "GBPUSD", "USDJPY" }, terminal.TerminalInstruments.Select(x => x.InstrumentName));

            // The first call selects every row but the filter row; the second, with rows already
            // selected, clears them all.
            terminal.SelectAllTerminalInstruments(terminal.TerminalInstruments);
            Assert.Equal(new[] { false, true, true, true }, terminal.TerminalInstruments.Select(x => x.IsSelected));

            terminal.SelectAllTerminalInstruments(terminal.TerminalInstruments);
            Assert.DoesNotContain(terminal.TerminalInstruments, x => x.IsSelected);
        }

        [Fact]
        public void QueuedCommandsAreWrittenOldestFirstOncePerFileAndOnlyWhenTheFileIsGone()
        {
            string sFolder = TestFolders.NewFolder();
            string sMt4 = Path.Combine(sFolder, "mt4-protocol.json");
            string sMt5 = Path.Combine(sFolder, "mt5-protocol.json");
            MainWindowViewModel model = new MainWindowViewModel();
            model.PushProtocol(new ProtocolInfo { sFilePath = sMt4, sContent = "{\"protocol\":\"strategy_load\"}", sDescription = "Loading" });
            model.PushProtocol(new ProtocolInfo { sFilePath = sMt5, sContent = "{\"protocol\":\"terminal_emergency\"}", sDescription = "Emergency" });
            // Two commands go to the same mt4 file, and each file takes only its oldest queued
            // command per write.
            model.PushProtocol(new ProtocolInfo { sFilePath = sMt4, sContent = "{\"protocol\":\"strategy_unload\"}", sDescription = "Unloading" });

            // The notice of each written command needs the main window, which cannot be made here;
            // WriteProtocols reports that failure and goes on.
            model.WriteProtocols();
            // After the first WriteProtocols both files hold their first command and only the
            // unload waits, since its file already exists.
            Assert.Equal("{\"protocol\":\"strategy_load\"}", File.ReadAllText(sMt4));
            Assert.Equal("{\"protocol\":\"terminal_emergency\"}", File.ReadAllText(sMt5));
            Assert.Equal("Unloading", Assert.Single(model.ItemsProtocols).sDescription);

            // While the mt4 file is there nothing more is written to it; once it is deleted the
            // unload goes out and the queue empties.
            model.WriteProtocols();
            Assert.Equal("{\"protocol\":\"strategy_load\"}", File.ReadAllText(sMt4));

            File.Delete(sMt4);
            model.WriteProtocols();
            Assert.Equal("{\"protocol\":\"strategy_unload\"}", File.ReadAllText(sMt4));
            Assert.Empty(model.ItemsProtocols);
        }

        [Fact]
        public void CommandQueueDropsDuplicatesAndIsClearedPerTerminal()
        {
            MainWindowViewModel model = new MainWindowViewModel();
            string sMt4 = @"C:\Users\me\AppData\Roaming\MetaQuotes\Terminal\AB12\";
            string sMt5 = @"C:\Users\me\AppData\Roaming\MetaQuotes\Terminal\CD34\";
            model.PushProtocol(new ProtocolInfo { sFilePath = sMt4 + @"MQL4\Files\mseam\protocol.json", sContent = "{\"protocol\":\"terminal_emergency\"}", sDescription = "Call emergency" });
            // A second push with the same file and content is dropped, while a different command
            // for the same file is queued.
            model.PushProtocol(new ProtocolInfo { sFilePath = sMt4 + @"MQL4\Files\mseam\protocol.json", sContent = "{\"protocol\":\"terminal_emergency\"}", sDescription = "Call emergency" });
            model.PushProtocol(new ProtocolInfo { sFilePath = sMt4 + @"MQL4\Files\mseam\protocol.json", sContent = "{\"protocol\":\"position_breakeven\"}", sDescription = "Breakeven" });
            model.PushProtocol(new ProtocolInfo { sFilePath = sMt5 + @"MQL5\Files\mseam\protocol.json", sContent = "{\"protocol\":\"terminal_emergency\"}", sDescription = "Call emergency" });
            Assert.Equal(3, model.ItemsProtocols.Count);

            // RemoveProtocol takes a terminal's data folder and drops the commands queued for it,
            // here both mt4 ones, leaving the mt5 command.
            model.RemoveProtocol(sMt4);

            Assert.Equal(sMt5 + @"MQL5\Files\mseam\protocol.json", Assert.Single(model.ItemsProtocols).sFilePath);
        }
    }
}
