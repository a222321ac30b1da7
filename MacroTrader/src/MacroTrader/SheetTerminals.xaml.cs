/*
 * Manages a grid of MetaTrader terminals. Terminals are added from a file dialog, a dropped file
 * or a dropped shortcut; the control can install the MacroTraderEA files into their data folders,
 * launch and close them, and send emergency requests. A one-second timer started by InitModel
 * drives the rest. Each tick checks whether each terminal's process runs and whether the EA is
 * installed, writes queued protocols, and reads the XML files the EA leaves under MQL4 or
 * MQL5\Files\mseam to refresh instruments, balance, equity and open positions. Terminal, position
 * and selection state live on the shared main model. Entries whose TerminalID is -1 are skipped by
 * the status check, installing, loading and the bulk actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Xml;
using System.Text;
using System.Security.Cryptography;
using MacroTrader.Domain;

namespace MacroTrader
{
    /// <summary>
    /// Interaction logic for SheetTerminals.xaml
    /// </summary>
    public partial class SheetTerminals : UserControl
    {
        /// <summary>
        /// The main model, the same object as DataContext. Terminals, positions, protocols and the
        /// selected terminal are all read and changed through it, and the timer, the buttons and
        /// the grid events share it.
        /// </summary>
        MainWindowViewModel model;
        /// <summary>
        /// The "Add terminal" row is a template set by a style, where Click cannot be wired, so its
        /// button runs this command.
        /// </summary>
        public AnotherCommandImplementation AddNewCommand { get; }

        /// <summary>
        /// Creates the command and binds the control to App.rockyModel.mainModel before loading the
        /// XAML, so both already hold values while the markup is parsed. The status timer is not
        /// started here; InitModel has to be called for that.
        /// </summary>
        public SheetTerminals()
        {
            // The command ignores its parameter and runs the same handler as an Add button click,
            // with no sender or event args.
            AddNewCommand = new AnotherCommandImplementation(o => Button_ClickAddNew(null, null));
            this.DataContext = App.rockyModel.mainModel;
            model = (MainWindowViewModel)this.DataContext;
            InitializeComponent();
        }

        /// <summary>
        /// Binds the check-all box to the main model and starts a one-second DispatcherTimer. Its
        /// Tick handler runs on the UI thread, which lets the tick read files and touch the grids
        /// directly. Each call creates and starts another timer.
        /// </summary>
        public void InitModel()
        {
            checkall_terminals.DataContext = this.DataContext;

            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 1);
            dispatcherTimer.Start();          
        }

        #region localMethods

        /// <summary>
        /// Merges SymbolList.xml into terminal.TerminalInstruments in one pass, like merging two
        /// sorted lists: idxTTS walks the existing list while i walks the file. The merge relies on
        /// both being in the same case-insensitive order. Index 0 holds a filter row
        /// (InstrumentName "0", InstrumentFilter true) that UpdateView hides. Entries missing from
        /// the file are kept, never removed.
        /// </summary>
        void LoadInstruments(ViewModelTerminals terminal)
        {
            XmlNodeList symbols;
            try
            {
                try
                {
                    // The file is produced inside the terminal's own data folder, under MQL4 or
                    // MQL5 depending on TerminalVersion. If it is missing or unreadable, symbols
                    // stays null, the loop is skipped and existing instruments keep their last
                    // values.
                    string aux = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion.ToString() + "\\Files\\mseam\\SymbolList.xml";
                    if (JalsaTra.Global.CheckIfFileExists(aux))
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.Load(aux);
                        symbols = xmlDoc.GetElementsByTagName("Instrument");
                    }
                    else symbols = null;
                }
                catch (Exception)
                {
                    symbols = null;
                }

                // With existing entries idxTTS starts at 0 and is raised before each compare, so
                // comparisons begin at index 1 and the filter row is never compared. With an empty
                // list it starts at -1, so file symbols land at 0, 1, 2 and so on, and bAllFalse
                // keeps every one on the append path; the filter row is inserted at 0 afterwards.
                int idxTTS = -1;
                bool bAllFalse = false;
                if (terminal.TerminalInstruments.Count == 0) bAllFalse = true;
                else if (terminal.TerminalInstruments.Count > 0) idxTTS = 0;

                for (int i = 0; symbols != null && i < symbols.Count; i++)
                {
                    idxTTS++;
                    // An Instrument element is used only when all six attributes symbol, pipv,
                    // spread, margin, minpos and digits are present.
                    if ((symbols[i].Attributes["symbol"] != null) && (symbols[i].Attributes["pipv"] != null) && (symbols[i].Attributes["spread"] != null) && (symbols[i].Attributes["margin"] != null) && (symbols[i].Attributes["minpos"] != null) && (symbols[i].Attributes["digits"] != null))
                    {
                        // Symbols sorting after every existing entry are appended.
                        if (bAllFalse || idxTTS >= terminal.TerminalInstruments.Count) terminal.AddInstrumentAt(new ViewModelInstruments { InstrumentName = symbols[i].Attributes["symbol"].Value, InstrumentPipV = symbols[i].Attributes["pipv"].Value, InstrumentSpread = symbols[i].Attributes["spread"].Value, InstrumentMargin = symbols[i].Attributes["margin"].Value, InstrumentMinPos = symbols[i].Attributes["minpos"].Value, InstrumentDigits = symbols[i].Attributes["digits"].Value }, idxTTS, false);
                        else
                        {
                            // Example with existing [filter, EURUSD, USDJPY] and file [EURUSD,
                            // GBPUSD, USDJPY]. At idxTTS 1 EURUSD matches and is updated. At
                            // idxTTS 2 USDJPY sorts after GBPUSD, so GBPUSD is inserted at 2 and
                            // USDJPY moves to 3, where the next file symbol matches it.
                            int comp = String.Compare(terminal.TerminalInstruments[idxTTS].InstrumentName, symbols[i].Attributes["symbol"].Value, true);
                            // The existing entry sorts first and is not in the file, so i is
                            // stepped back and the same file symbol is compared with the next
                            // entry once idxTTS advances. Example: existing [filter, AUDUSD,
                            // EURUSD] and file [EURUSD]: AUDUSD is passed over and kept, then
                            // EURUSD matches at index 2.
                            if (comp < 0) i--;
                            else if (comp == 0)
                            {
                                // On a match only these five values are overwritten; the entry
                                // object itself stays in place, so anything else set on it is
                                // kept.
                                terminal.TerminalInstruments[idxTTS].InstrumentPipV = symbols[i].Attributes["pipv"].Value;
                                terminal.TerminalInstruments[idxTTS].InstrumentSpread = symbols[i].Attributes["spread"].Value;
                                terminal.TerminalInstruments[idxTTS].InstrumentMargin = symbols[i].Attributes["margin"].Value;
                                terminal.TerminalInstruments[idxTTS].InstrumentMinPos = symbols[i].Attributes["minpos"].Value;
                                terminal.TerminalInstruments[idxTTS].InstrumentDigits = symbols[i].Attributes["digits"].Value;
                            }
                            else terminal.AddInstrumentAt(new ViewModelInstruments { InstrumentName = symbols[i].Attributes["symbol"].Value, InstrumentPipV = symbols[i].Attributes["pipv"].Value, InstrumentSpread = symbols[i].Attributes["spread"].Value, InstrumentMargin = symbols[i].Attributes["margin"].Value, InstrumentMinPos = symbols[i].Attributes["minpos"].Value, InstrumentDigits = symbols[i].Attributes["digits"].Value }, idxTTS, false); //Inserta
                        }
                    }
                }
                // Puts the filter row at index 0 whenever the list is empty or its first entry is
                // not a filter row, which is always the case after the first load into an empty
                // list. It is added even when the file could not be read, since a null symbols
                // list only skips the loop.
                if (terminal.TerminalInstruments.Count == 0 || !terminal.TerminalInstruments[0].InstrumentFilter) terminal.AddInstrumentAt(new ViewModelInstruments { InstrumentName = "0", InstrumentPipV = "", InstrumentSpread = "", InstrumentMargin = "", InstrumentMinPos = "", InstrumentDigits = "", InstrumentFilter = true }, 0, false);
            }
            catch (Exception ex)
            {
                symbols = null;
                // StackTrace(true).GetFrame(0) is the frame of this method, so the report carries
                // this file's name and the line of this call when debug symbols are present.
                // Entries changed before the failure keep their new values.
                JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
                return;
            }
        }

        /// <summary>
        /// Copies balance and equity, as strings, from the first Account element of
        /// AccountInfo.xml, which sits in the same mseam folder as SymbolList.xml. A missing or
        /// unreadable file leaves both values unchanged.
        /// </summary>
        void LoadAccountInfo(ViewModelTerminals terminal)
        {
            XmlNodeList account;
            try
            {
                try
                {
                    string aux = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion.ToString() + "\\Files\\mseam\\AccountInfo.xml";
                    if (JalsaTra.Global.CheckIfFileExists(aux))
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.Load(aux);
                        account = xmlDoc.GetElementsByTagName("Account");
                    }
                    else account = null;
                }
                catch (Exception)
                {
                    account = null;
                }

                // A file with no Account element, or one lacking balance or equity, throws here
                // and lands in the outer catch, which reports it. Any value set before the throw
                // is kept.
                if (account != null)
                {
                    terminal.TerminalBalance = account[0].Attributes["balance"].Value;
                    terminal.TerminalEquity = account[0].Attributes["equity"].Value;
                }
            }
            catch (Exception ex)
            {
                account = null;
                JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
                return;
            }
        }

        /// <summary>
        /// Syncs PositionList.xml into model.ItemsPositions for one terminal, matching by terminal
        /// ID and ticket. Matched positions get PositionUpdated 1 and new ones are inserted with 2.
        /// The timer has reset every flag to 0 first, so a 0 left on this terminal's position means
        /// its ticket was not in the file. The return value tells the timer whether that may be
        /// acted on: false when the file is missing, unreadable or fails part-way, so nothing is
        /// removed on a bad read.
        /// </summary>
        bool LoadPositions(ViewModelTerminals terminal)
        {
            // When the EA is not loaded and running, nothing is read but true is returned. The
            // timer then removes all of this terminal's positions, because none of them was marked
            // this tick.
            if (terminal.TerminalStatusCode != JalsaTra.UserStatusCode.TERMINAL_MM_RUN_YES) return true;

            XmlNodeList positions;
            try
            {
                try
                {
                    string aux = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion.ToString() + "\\Files\\mseam\\PositionList.xml";
                    if (JalsaTra.Global.CheckIfFileExists(aux))
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.Load(aux);
                        positions = xmlDoc.GetElementsByTagName("Position");
                    }
                    else
                    {
                        positions = null;
                        return false;
                    }
                }
                catch (Exception)
                {
                    positions = null;
                    return false;
                }

                for (int i = 0; positions != null && i < positions.Count; i++)
                {
                    bool bFind = false; int indexFind = 0;
                    // Linear search over the positions of every terminal. The ticket test is
                    // String.Compare with default, case-sensitive rules.
                    for (indexFind = 0; indexFind < model.ItemsPositions.Count; indexFind++)
                    {
                        if (model.ItemsPositions[indexFind].PositionTerminal.TerminalID == terminal.TerminalID && String.Compare(model.ItemsPositions[indexFind].PositionTicket, positions[i].Attributes["ticket"].Value) == 0)
                        {
                            bFind = true;
                            break;
                        }
                    }
                    if (bFind)
                    {
                        // Stop loss and take profit are not overwritten while the user is editing
                        // that field (PositionInUpdate "sl" or "tp"), so a pending edit is not
                        // replaced by the terminal's value. The other fields are refreshed every
                        // time.
                        if (model.ItemsPositions[indexFind].PositionInUpdate != "sl") model.ItemsPositions[indexFind].PositionStopLossReal = positions[i].Attributes["sl"].Value;
                        if (model.ItemsPositions[indexFind].PositionInUpdate != "tp") model.ItemsPositions[indexFind].PositionTakeProfitReal = positions[i].Attributes["tp"].Value;
                        model.ItemsPositions[indexFind].PositionTicket = positions[i].Attributes["ticket"].Value;
                        model.ItemsPositions[indexFind].PositionTime = positions[i].Attributes["time"].Value;
                        model.ItemsPositions[indexFind].PositionType = positions[i].Attributes["type"].Value;
                        model.ItemsPositions[indexFind].PositionSize = positions[i].Attributes["lots"].Value;
                        model.ItemsPositions[indexFind].PositionSymbol = positions[i].Attributes["symbol"].Value;
                        model.ItemsPositions[indexFind].PositionPrice = positions[i].Attributes["price"].Value;
                        model.ItemsPositions[indexFind].PositionPips = positions[i].Attributes["pips"].Value;
                        model.ItemsPositions[indexFind].PositionProfit = positions[i].Attributes["profit"].Value;
                        model.ItemsPositions[indexFind].PositionPriceCur = positions[i].Attributes["pricecur"].Value;
                        model.ItemsPositions[indexFind].PositionPoint = positions[i].Attributes["point"].Value;
                        model.ItemsPositions[indexFind].PositionEa = positions[i].Attributes["ea"].Value;
                        model.ItemsPositions[indexFind].PositionSpSize = positions[i].Attributes["spsize"].Value;
                        // 1 marks a position seen in this tick's file; the timer removes only
                        // positions of this terminal left at 0.
                        model.ItemsPositions[indexFind].PositionUpdated = 1;                                                                        
                    }
                    else model.InsertPosition(new ViewModelPositions { PositionTerminal = terminal, PositionTicket = positions[i].Attributes["ticket"].Value, PositionTime = positions[i].Attributes["time"].Value, PositionType = positions[i].Attributes["type"].Value, PositionSize = positions[i].Attributes["lots"].Value, PositionSymbol = positions[i].Attributes["symbol"].Value, PositionPrice = positions[i].Attributes["price"].Value, PositionStopLossReal = positions[i].Attributes["sl"].Value, PositionTakeProfitReal = positions[i].Attributes["tp"].Value, PositionPips = positions[i].Attributes["pips"].Value, PositionProfit = positions[i].Attributes["profit"].Value, PositionPriceCur = positions[i].Attributes["pricecur"].Value, PositionPoint = positions[i].Attributes["point"].Value, PositionEa = positions[i].Attributes["ea"].Value, PositionSpSize = positions[i].Attributes["spsize"].Value, PositionUpdated = 2 }, false);
                }
            }
            catch (Exception ex)
            {
                // A missing attribute on any Position element throws and ends up here. Elements
                // before it were already applied, but false is returned, so no positions are
                // removed this tick.
                positions = null;
                JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
                return false;
            }

            return true;
        }
        #endregion
        
        #region globalMethods
        /// <summary>
        /// Registers a terminal by its executable path: the given path, or one picked in a file
        /// dialog when sTerminalFile is empty. It locates the data folder, detects version 4 or 5,
        /// takes a name and a default symbol from the history folders, and loads the instruments.
        /// Only then does it insert the terminal and select it. Each failed check pushes an error
        /// and returns before anything is added.
        /// </summary>
        private void AddTerminal(int nTerminalID, string sTerminalFile)
        {
            // An empty terminal list is reported as needing a reinstall and nothing is added.
            if (model.ItemsTerminals.Count < 1)
            {
                JalsaTra.Global.PushError("Reinstall needed");
                return;
            }

            string path = "";
            if (sTerminalFile == "")
            {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = "MetaTrader|terminal.exe;terminal64.exe";
                bool? result = ofd.ShowDialog();
                if (result == false) return;
                path = ofd.FileName;
            }
            else
            {
                path = sTerminalFile;
            }
            string filename = path;
            // filename is the part after the last backslash, e.g. "terminal64.exe" for
            // C:\MT\terminal64.exe. It is used below to cut the install folder out of path.
            filename = filename.Substring(filename.LastIndexOf("\\") + 1);
            var newTerminal = new ViewModelTerminals();            
            newTerminal.TerminalID = JalsaTra.Global.GetRandom();
            // The default name shows the random ID as five digits, e.g. 42 gives "MT-00042". It is
            // replaced below when a server folder name is found.
            newTerminal.TerminalName = "MT-" + newTerminal.TerminalID.ToString("00000");
            newTerminal.TerminalFile = path;
            // Duplicates are found by TerminalFile alone, compared with ==, so the match is exact
            // and case-sensitive. Entries with TerminalID -1 are left out of the test.
            for (int i = 0; i < model.ItemsTerminals.Count; i++)
            {
                if ((model.ItemsTerminals[i].TerminalID != -1) && (model.ItemsTerminals[i].TerminalFile == newTerminal.TerminalFile))
                {
                    JalsaTra.Global.PushError("Terminal Already Added");
                    return;
                }
            }
            newTerminal.TerminalBalance = "";
            newTerminal.TerminalEquity = "";
            newTerminal.TerminalLastRow = false;
            // The install folder is path minus the backslash and file name: C:\MT\terminal64.exe
            // gives C:\MT. The data folder is then AppData\Roaming\MetaQuotes\Terminal\ plus the
            // MD5 of the upper-cased install folder, under the user profile. The terminal is
            // refused if that folder does not exist.
            newTerminal.TerminalDataPath = path.Substring(0, path.Length - filename.Length - 1);
            newTerminal.TerminalDataPath = JalsaTra.Global.GetUserProfileFolder() + "\\AppData\\Roaming\\MetaQuotes\\Terminal\\" + JalsaTra.Global.CalculateMD5Hash(newTerminal.TerminalDataPath.ToUpper()) + "\\";
            if (!JalsaTra.Global.CheckIfDirExists(newTerminal.TerminalDataPath))
            {
                JalsaTra.Global.PushError("DataDirectory Not Found");
                return;
            }
            string sDir = newTerminal.TerminalDataPath + "history";
            // A "history" folder marks version 4 and a "bases" folder marks version 5.
            // TerminalVersion staying 0 means neither was found. sDir is left pointing at
            // whichever folder matched.
            if (JalsaTra.Global.CheckIfDirExists(sDir)) newTerminal.TerminalVersion = 4;
            else
            {
                sDir = newTerminal.TerminalDataPath + "bases";
                if (JalsaTra.Global.CheckIfDirExists(sDir)) newTerminal.TerminalVersion = 5;
            }
            if (newTerminal.TerminalVersion == 0)
            {
                JalsaTra.Global.PushError("HistoryDirectory Not Found");
                return;
            }

            
            // Each subfolder of history (version 4) or bases (version 5) is treated as a server
            // folder, except those whose lower-cased full path contains default, deleted,
            // downloads, mailbox, signals or symbolsets. They are scanned in listing order until
            // the first default symbol is found.
            string[] dirs = Directory.GetDirectories(sDir);
            string[] files = null;
            try
            {
                foreach (string dir in dirs)
                {
                    if ((dir.ToLower().IndexOf("default") < 0) &&
                        (dir.ToLower().IndexOf("deleted") < 0) &&
                        (dir.ToLower().IndexOf("downloads") < 0) &&
                        (dir.ToLower().IndexOf("mailbox") < 0) &&
                        (dir.ToLower().IndexOf("signals") < 0) &&
                        (dir.ToLower().IndexOf("symbolsets") < 0))
                    {
                        try
                        {
                            // The name is the text before the first hyphen in the full path, cut
                            // after the last backslash: ...\history\Broker-Demo1 gives Broker.
                            // Every server folder scanned before the symbol match overwrites it,
                            // so the last one with a hyphen wins.
                            int index = dir.IndexOf("-");
                            if (index > 0)
                            {
                                newTerminal.TerminalName = dir.Substring(0, index);
                                newTerminal.TerminalName = newTerminal.TerminalName.Substring(newTerminal.TerminalName.LastIndexOf("\\") + 1);
                            }
                        }
                        catch (Exception ex)
                        {
                            JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
                        }
                        // Version 5 lists symbol folders under the server's history subfolder;
                        // version 4 lists the files directly in the server folder.
                        if(newTerminal.TerminalVersion == 5) files = Directory.GetDirectories(dir + "\\history\\");
                        else files = Directory.GetFiles(dir);

                        try
                        {
                            foreach (string f in files)
                            {
                                FileInfo fi = new FileInfo(f);
                                // Version 4 looks only at .hst files; version 5 takes every symbol
                                // folder.
                                if ((newTerminal.TerminalVersion == 5) || ((newTerminal.TerminalVersion == 4) && (fi.Extension.ToLower() == ".hst")))
                                {
                                    // Symbols are tried in ForexSymbols order. The first one found
                                    // in a file name (version 4) or in the text read from a .hcc
                                    // file (version 5) becomes TerminalSymbolDefault, and goto
                                    // After leaves every loop at once.
                                    foreach (string s in JalsaTra.Global.ForexSymbols)
                                    {
                                        if (newTerminal.TerminalVersion == 4)
                                        {
                                            foreach (string t in JalsaTra.Global.MTPeriods)
                                            {
                                                if ((fi.Name.IndexOf(s) >= 0) && (fi.Name.IndexOf(t) >= 0))
                                                {
                                                    // The default symbol is the file name with as many
                                                    // trailing characters removed as the matched period
                                                    // string is long.
                                                    newTerminal.TerminalSymbolDefault = fi.Name.Substring(0, fi.Name.Length - t.Length);
                                                    goto After;
                                                }
                                            }
                                        }
                                        else if (newTerminal.TerminalVersion == 5)
                                        {
                                            try
                                            {
                                                // Version 5 checks the current year's .hcc file,
                                                // with the year taken from GetEstTime, both in the
                                                // symbol folder and in bases\Default\History. It is
                                                // read only if it exists with no Default copy, or if
                                                // the two copies differ in length. A missing file
                                                // throws on Length, and the empty catch moves on to
                                                // the next symbol.
                                                FileInfo fiHistory = new FileInfo(f + "\\" + JalsaTra.Global.GetEstTime().Year.ToString() + ".hcc");
                                                FileInfo fiDefault = new FileInfo((newTerminal.TerminalDataPath + "bases\\Default\\History\\" + fi.Name + "\\" + JalsaTra.Global.GetEstTime().Year.ToString() + ".hcc"));
                                                if ((fiHistory.Exists && !fiDefault.Exists) || (fiHistory.Length != fiDefault.Length))
                                                {
                                                    string symbolFile = "";
                                                    using (FileStream fs = new FileStream(f + "\\" + JalsaTra.Global.GetEstTime().Year.ToString() + ".hcc", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                                    using (BinaryReader binReader = new BinaryReader(fs))
                                                    {
                                                        // Skips 164 bytes and reads the next 64 as UTF-16
                                                        // text with NUL characters removed; on a hit that
                                                        // text is stored as the default symbol.
                                                        // FileShare.ReadWrite lets the file open even while
                                                        // another process holds it open for writing.
                                                        byte[] skip = binReader.ReadBytes(164);
                                                        byte[] _byteArray = binReader.ReadBytes(64);
                                                        symbolFile = Encoding.Unicode.GetString(_byteArray).Replace("\0", "");
                                                    }
                                                    if (symbolFile.IndexOf(s) >= 0)
                                                    {
                                                        newTerminal.TerminalSymbolDefault = symbolFile;
                                                        goto After;
                                                    }
                                                }
                                            }
                                            catch (Exception) { }
                                        }
                                    }
                                }
                            }   
                        }
                        catch (Exception ex)
                        {
                            JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
            }

        // Reached either by finishing the loops or by goto from a match. Without a default symbol
        // the terminal is not added, because InstallFilesToTerminal writes that symbol into the
        // chart profile.
        After:
            if (newTerminal.TerminalSymbolDefault == "")
            {
                JalsaTra.Global.PushError("Default Symbol Not Found");
                return;
            }
            // Instruments are loaded before InsertTerminal, so the terminal enters the model with
            // its list already filled. The new row is then selected in the grid.
            LoadInstruments(newTerminal);
            model.InsertTerminal(newTerminal);
            dg_terminals.SelectedItem = newTerminal;
        }

        /// <summary>
        /// Replaces the terminal's default chart profile with the bundled one from libs4 or libs5
        /// under GetMTProfileFolder, fills its placeholders, and copies the EA and the plugin into
        /// the MQL4 or MQL5 folders. It returns 1 on every path, including the early exits, so
        /// problems surface only through pushed errors and exceptions. The install buttons call it
        /// on a background thread, after closing the terminal and before starting it again.
        /// </summary>
        public int InstallFilesToTerminal(ViewModelTerminals terminalInfo)
        {
            if (terminalInfo.TerminalID == -1) return 1;

            if (!JalsaTra.Global.CheckIfDirExists(terminalInfo.TerminalDataPath))
            {
                JalsaTra.Global.PushError("DataDirectory Not Found");
                return 1;
            }

            if (terminalInfo.TerminalVersion == 4)
            {
                // The old default profile folder is deleted before the copy so no leftover files
                // remain in it. Version 4 keeps it at profiles\default and version 5 at
                // MQL5\Profiles\Charts\Default.
                JalsaTra.Global.DeleteDirRecursive(terminalInfo.TerminalDataPath + "profiles\\default");
                JalsaTra.Global.CopyDirTo(JalsaTra.Global.GetMTProfileFolder() + "libs" + terminalInfo.TerminalVersion.ToString() + "\\profiles", terminalInfo.TerminalDataPath + "profiles", true, true);
            }
            else
            {
                JalsaTra.Global.DeleteDirRecursive(terminalInfo.TerminalDataPath + "MQL5\\Profiles\\Charts\\Default");
                JalsaTra.Global.CopyDirTo(JalsaTra.Global.GetMTProfileFolder() + "libs" + terminalInfo.TerminalVersion.ToString() + "\\profiles", terminalInfo.TerminalDataPath + "MQL5\\Profiles\\Charts", true, true);
            }
            try
            {
                string aux;
                if(terminalInfo.TerminalVersion == 5) aux = File.ReadAllText(terminalInfo.TerminalDataPath + "MQL5\\Profiles\\Charts\\Default\\chart01.chr");
                else aux = File.ReadAllText(terminalInfo.TerminalDataPath + "profiles\\default\\chart01.chr");
                // In chart01.chr, {SYMBOL} becomes the default symbol found by AddTerminal and
                // {TERMINAL_ID} becomes the ID as five digits, e.g. 42 gives 00042. A read or
                // write failure is reported and installation goes on.
                aux = aux.Replace("{SYMBOL}", terminalInfo.TerminalSymbolDefault);
                aux = aux.Replace("{TERMINAL_ID}", terminalInfo.TerminalID.ToString("00000"));
                if (terminalInfo.TerminalVersion == 5) File.WriteAllText(terminalInfo.TerminalDataPath + "MQL5\\Profiles\\Charts\\Default\\chart01.chr", aux);
                else File.WriteAllText(terminalInfo.TerminalDataPath + "profiles\\default\\chart01.chr", aux);
            }
            catch (Exception ex)
            {
                JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
            }
            try
            {
                // Only version 4 has an order.wnd template to fill, and only its {SYMBOL}
                // placeholder is replaced.
                if (terminalInfo.TerminalVersion == 4)
                {
                    string aux = File.ReadAllText(terminalInfo.TerminalDataPath + "profiles\\default\\order.wnd");
                    aux = aux.Replace("{SYMBOL}", terminalInfo.TerminalSymbolDefault);
                    File.WriteAllText(terminalInfo.TerminalDataPath + "profiles\\default\\order.wnd", aux);
                }
            }
            catch (Exception ex)
            {
                JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
            }
            // Copies MacroTraderEA.v4.0.ex4 or .ex5, chosen by the version digit, into Experts.
            // CheckTerminalStatus compares this copy with the bundled file by MD5 to decide
            // whether the EA is installed.
            JalsaTra.Global.CopyFileTo(JalsaTra.Global.GetMTProfileFolder() + "libs" + terminalInfo.TerminalVersion.ToString() + "\\MacroTraderEA.v4.0.ex" + terminalInfo.TerminalVersion.ToString(), terminalInfo.TerminalDataPath + "MQL" + terminalInfo.TerminalVersion.ToString() + "\\Experts\\MacroTraderEA.v4.0.ex" + terminalInfo.TerminalVersion.ToString(), true);
            // The plugin source is MTPlugin.dl4 or MTPlugin.dl5 by version, and either one is
            // installed as MTPlugin.dll in Libraries.
            JalsaTra.Global.CopyFileTo(JalsaTra.Global.GetMTProfileFolder() + "libs" + terminalInfo.TerminalVersion.ToString() + "\\MTPlugin.dl" + terminalInfo.TerminalVersion.ToString(), terminalInfo.TerminalDataPath + "MQL" + terminalInfo.TerminalVersion.ToString() + "\\Libraries\\MTPlugin.dll", true);
            JalsaTra.Global.PushNotice("MacroTraderEa installed - [" + terminalInfo.TerminalName + "]");
            return 1;
        }


        /// <summary>
        /// Queues a terminal_emergency JSON request addressed to the terminal's protocol.json
        /// through PushProtocol instead of writing the file here. Each timer tick calls
        /// WriteProtocols after the status checks. Both callers first check that the EA is running.
        /// </summary>
        public void CallEmergency(ViewModelTerminals terminal)
        {
            string content = "{\"protocol\":\"terminal_emergency\"}";            
            try
            {
                model.PushProtocol(new ProtocolInfo() { sFilePath = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion.ToString() + "\\Files\\mseam\\protocol.json", sContent = content, sDescription = "Call emergency [" + terminal.TerminalName + "]" });
            }
            catch (Exception ex)
            {
                JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
                return;
            }
        }

        /// <summary>
        /// Rebinds the instruments grid and its check-all box to the selected terminal. When
        /// bRefresh is true both grids are also redrawn.
        /// </summary>
        public void UpdateView(bool bRefresh)
        {
            // With nothing selected and more than one entry in the list, the first entry is
            // selected. Otherwise the instruments grid gets an empty list and the check-all box a
            // new ViewModelTerminals that belongs to no list.
            if (model.ItemsSelectedTerminal == null)
            {
                if (model.ItemsTerminals.Count > 1)
                {
                    dg_terminals.SelectedItem = model.ItemsTerminals[0];
                    checkall_terminal_instruments.DataContext = dg_terminals.SelectedItem;
                }
                else
                {
                    dg_instruments.ItemsSource = new List<ViewModelInstruments>();
                    checkall_terminal_instruments.DataContext = new ViewModelTerminals();
                }
            }
            else
            {
                dg_instruments.ItemsSource = model.ItemsSelectedTerminal.TerminalInstruments;
                checkall_terminal_instruments.DataContext = dg_terminals.SelectedItem;
                // The final source is a FindAll copy without the filter row. Instruments added to
                // TerminalInstruments later appear only after UpdateView runs again.
                dg_instruments.ItemsSource = model.ItemsSelectedTerminal.TerminalInstruments.FindAll(x => x.InstrumentFilter == false);
            }

            if (bRefresh)
            {
                // Items.Refresh throws InvalidOperationException while a row is in an edit
                // transaction. The catch cancels the edits in both grids and reports the error
                // instead of letting it escape.
                try
                {
                    dg_instruments.Items.Refresh();
                    dg_terminals.Items.Refresh();
                }
                catch (Exception ex)
                {
                    dg_instruments.CancelEdit();
                    dg_terminals.CancelEdit();
                    JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
                }
            }
        }

        /// <summary>
        /// Sets three statuses for one terminal. It is running when a process for TerminalFile
        /// exists. It is installed when a chart profile references MacroTraderEA and the EA in
        /// Experts matches the bundled file by MD5. TerminalStatusCode is TERMINAL_MM_RUN_YES only
        /// when both hold, and only then are the .ret result files read and turned into notices or
        /// errors.
        /// </summary>
        private void CheckTerminalStatus(ViewModelTerminals terminal)
        {
            if (terminal.TerminalID == -1) return;

            terminal.TerminalStatusRun = JalsaTra.UserStatusCode.TERMINAL_RUN_NO;
            // Each tick resets the run status to NO and sets it back to YES only if
            // GetProcessCountCustom finds the executable. While it is not running, RemoveProtocol
            // is called with the data path.
            if (JalsaTra.Global.GetProcessCountCustom(terminal.TerminalFile) > 0) terminal.TerminalStatusRun = JalsaTra.UserStatusCode.TERMINAL_RUN_YES;
            else App.rockyModel.mainModel.RemoveProtocol(terminal.TerminalDataPath);

            terminal.TerminalStatusInstall = JalsaTra.UserStatusCode.TERMINAL_INSTALLED_NO;
            string sDir = terminal.TerminalDataPath + "profiles\\default";
            if (terminal.TerminalVersion == 5) sDir = terminal.TerminalDataPath + "MQL5\\Profiles\\Charts\\Default";
            // Without the profile folder the terminal stays TERMINAL_INSTALLED_NO.
            if(JalsaTra.Global.CheckIfDirExists(sDir))
            {
                bool bExist = false;
                try
                {
                    foreach (string f in Directory.GetFiles(sDir))
                    {
                        try
                        {
                            FileInfo fi = new FileInfo(f);
                            if (fi.Extension.ToLower() != ".chr") continue;
                            string text = File.ReadAllText(f);
                            // Any .chr file containing name=MacroTraderEA counts, not only
                            // chart01.chr. An unreadable file is reported and the scan continues.
                            if (text.IndexOf("name=MacroTraderEA") >= 0)
                            {
                                bExist = true;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
                        }
                    }                    
                }
                catch (Exception ex)
                {
                    JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
                }
                try
                {
                    string ex4file = JalsaTra.Global.GetMTProfileFolder() + "libs" + terminal.TerminalVersion.ToString() + "\\MacroTraderEA.v4.0.ex" + terminal.TerminalVersion.ToString();
                    string crex4file = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion.ToString() + "\\Experts\\MacroTraderEA.v4.0.ex" + terminal.TerminalVersion.ToString();
                    // The chart check alone is not enough. bExist is cleared when either EA copy
                    // is missing, when their hashes differ, or when reading fails, so a copy in
                    // Experts that differs from the bundled one counts as not installed.
                    if (!JalsaTra.Global.CheckIfFileExists(ex4file) || !JalsaTra.Global.CheckIfFileExists(crex4file)) bExist = false;
                    else
                    {
                        byte[] array1 = File.ReadAllBytes(ex4file);
                        byte[] md5array1 = MD5.Create().ComputeHash(array1);
                        byte[] array2 = File.ReadAllBytes(crex4file);
                        byte[] md5array2 = MD5.Create().ComputeHash(array2);
                        if (!md5array1.SequenceEqual(md5array2)) bExist = false;
                    }
                }
                catch (Exception) { bExist = false; }
                if (bExist) terminal.TerminalStatusInstall = JalsaTra.UserStatusCode.TERMINAL_INSTALLED_YES;
            }

            if (terminal.TerminalStatusRun == JalsaTra.UserStatusCode.TERMINAL_RUN_YES && terminal.TerminalStatusInstall == JalsaTra.UserStatusCode.TERMINAL_INSTALLED_YES) terminal.TerminalStatusCode = JalsaTra.UserStatusCode.TERMINAL_MM_RUN_YES;
            else terminal.TerminalStatusCode = JalsaTra.UserStatusCode.TERMINAL_MM_RUN_NO;

            // .ret files in the mseam folder hold results of earlier requests; they are read only
            // while the EA runs.
            if (terminal.TerminalStatusCode == JalsaTra.UserStatusCode.TERMINAL_MM_RUN_YES)
            {
                sDir = terminal.TerminalDataPath + "MQL" + terminal.TerminalVersion.ToString() + "\\Files\\mseam";
                if (JalsaTra.Global.CheckIfDirExists(sDir))
                {
                    try
                    {
                        foreach (string f in Directory.GetFiles(sDir))
                        {
                            try
                            {
                                FileInfo fi = new FileInfo(f);
                                if (fi.Extension.ToLower() != ".ret") continue;
                                XmlNodeList rets;
                                try
                                {
                                    if (JalsaTra.Global.CheckIfFileExists(f))
                                    {
                                        XmlDocument xmlDoc = new XmlDocument();
                                        xmlDoc.Load(f);
                                        rets = xmlDoc.GetElementsByTagName("Ret");
                                        // Each file is deleted as soon as it has loaded, so a
                                        // result is reported once. A file that fails to load is
                                        // kept and tried again on the next tick.
                                        JalsaTra.Global.DeleteFile(f);
                                    }
                                    else rets = null;
                                }
                                catch (Exception)
                                {
                                    rets = null;
                                }
                                if (rets != null)
                                {
                                    // Only the first Ret element is used. A missing attribute
                                    // throws after the file is already deleted and is reported by
                                    // the inner catch. Unknown types produce no message, and
                                    // position_emergency results use the close-position wording.
                                    string type = rets[0].Attributes["type"].Value;
                                    string code = rets[0].Attributes["code"].Value;
                                    string ticket = rets[0].Attributes["ticket"].Value;
                                    string terminalName = rets[0].Attributes["terminal"].Value;
                                    if (type == "position_modify")
                                    {
                                        if (code != "0") JalsaTra.Global.PushError("Modify position failed ticket:" + ticket + ", code:" + code + " - [" + terminalName + "]");
                                        else JalsaTra.Global.PushNotice("Modify position success ticket:" + ticket + " - [" + terminalName + "]");
                                    }
                                    else if (type == "position_close")
                                    {
                                        if (code != "0") JalsaTra.Global.PushError("Close position failed ticket:" + ticket + ", code:" + code + " - [" + terminalName + "]");
                                        else JalsaTra.Global.PushNotice("Close position success ticket:" + ticket + " - [" + terminalName + "]");
                                    }
                                    else if (type == "position_emergency")
                                    {
                                        if (code != "0") JalsaTra.Global.PushError("Close position failed ticket:" + ticket + ", code:" + code + " - [" + terminalName + "]");
                                        else JalsaTra.Global.PushNotice("Close position success ticket:" + ticket + " - [" + terminalName + "]");
                                    }
                                    else if (type == "position_breakeven")
                                    {
                                        if (code != "0") JalsaTra.Global.PushError("Stop to breakeven position failed ticket:" + ticket + ", code:" + code + " - [" + terminalName + "]");
                                        else JalsaTra.Global.PushNotice("Stop to breakeven position success ticket:" + ticket + " - [" + terminalName + "]");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
                            }
                        }                        
                    }
                    catch (Exception ex)
                    {
                        JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
                    }
                }
            }        
        }

        #endregion

        #region events
        /// <summary>
        /// Acts only on the row whose TerminalID is -1: it makes the row focusable, focuses it and
        /// moves keyboard focus one step forward from there. Rows of real terminals return at once.
        /// </summary>
        private void SelectRowDetails(object sender, MouseButtonEventArgs e)
        {
            var row = sender as DataGridRow;
            if (row == null) return;
            if ((row.DataContext as ViewModelTerminals).TerminalID != -1) return;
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
        /// The selected terminal changes only when the first added cell belongs to a terminal with
        /// a different TerminalID, so clicking another cell of the same row does not rebuild the
        /// instruments view. Items that are not ViewModelTerminals are ignored.
        /// </summary>
        private void dg_terminals_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            //Column selected          
            if (e.AddedCells.Count > 0)
            {
                if (e.AddedCells[0].Item.GetType() != typeof(ViewModelTerminals))
                    return;
                var terminal = (ViewModelTerminals)e.AddedCells[0].Item;
                if (model.ItemsSelectedTerminal != null && model.ItemsSelectedTerminal.TerminalID == terminal.TerminalID)
                    return;

                model.ItemsSelectedTerminal = terminal;

                UpdateView(false);
            }            
        }

        /// <summary>
        /// Shared by the Add button and AddNewCommand. The empty path makes AddTerminal open the
        /// file dialog, and the view is then rebound without redrawing the grids.
        /// </summary>
        private void Button_ClickAddNew(object sender, RoutedEventArgs e)
        {
            AddTerminal(-1, "");
            UpdateView(false);
        }

        /// <summary>
        /// Removes the terminal bound to the clicked row and clears the selection, so UpdateView
        /// falls back to selecting the first entry when more than one remains.
        /// </summary>
        private void Button_ClickRemove(object sender, RoutedEventArgs e)
        {
            ViewModelTerminals terminal = ((FrameworkElement)sender).DataContext as ViewModelTerminals;
            model.RemoveTerminal(terminal);
            model.ItemsSelectedTerminal = null;
            UpdateView(false);      
        }

        /// <summary>
        /// Starts the executable through CreateProcessCustom with the terminal name; the new run
        /// status is picked up by the next tick.
        /// </summary>
        private void Button_ClickRun(object sender, RoutedEventArgs e)
        {
            ViewModelTerminals terminalInfo = ((FrameworkElement)sender).DataContext as ViewModelTerminals;
            JalsaTra.Global.CreateProcessCustom(terminalInfo.TerminalFile, terminalInfo.TerminalName);
        }

        /// <summary>
        /// Ends the terminal's process through TerminateProcessCustom; the next tick marks it as
        /// not running.
        /// </summary>
        private void Button_ClickClose(object sender, RoutedEventArgs e)
        {
            ViewModelTerminals terminalInfo = ((FrameworkElement)sender).DataContext as ViewModelTerminals;
            JalsaTra.Global.TerminateProcessCustom(terminalInfo.TerminalFile, true, terminalInfo.TerminalName);
        }

        /// <summary>
        /// Runs close, install and relaunch in that order on a background thread, so the file work
        /// does not hold up the UI thread. The terminal is closed before its profile and EA are
        /// replaced and started only after.
        /// </summary>
        private void Button_ClickInstall(object sender, RoutedEventArgs e)
        {            
            ViewModelTerminals terminalInfo = ((FrameworkElement)sender).DataContext as ViewModelTerminals;

            var t = new Thread(() =>
            {
                JalsaTra.Global.TerminateProcessCustom(terminalInfo.TerminalFile, true, terminalInfo.TerminalName);
                InstallFilesToTerminal(terminalInfo);
                JalsaTra.Global.CreateProcessCustom(terminalInfo.TerminalFile, terminalInfo.TerminalName);
            }) { IsBackground = true };
            t.Start();
        }

        /// <summary>
        /// An emergency is sent only while TerminalStatusCode says the EA is loaded and running;
        /// otherwise an error naming the terminal is pushed.
        /// </summary>
        private void Button_ClickEmergency(object sender, RoutedEventArgs e)
        {
            ViewModelTerminals terminal = ((FrameworkElement)sender).DataContext as ViewModelTerminals;
            if (terminal.TerminalStatusCode != JalsaTra.UserStatusCode.TERMINAL_MM_RUN_YES)
            {
                JalsaTra.Global.PushError("MacroTraderEA not loaded - [" + terminal.TerminalName + "]");
                return;
            }
            CallEmergency(terminal);
        }

        private void dg_terminals_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataGrid dataGrid = sender as DataGrid;
            var currentRowItem = dataGrid.CurrentItem;
        }
        #endregion

        /// <summary>
        /// Runs once a second, in this order: statuses for all terminals, queued protocols written,
        /// every PositionUpdated reset to 0, then instruments, account and positions reloaded for
        /// each real terminal and stale positions removed, and finally the position grids redrawn.
        /// The reset must come before LoadPositions, which marks what it sees, and removal must
        /// come after it.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            for (int i = 0; i < model.ItemsTerminals.Count; i++)
                CheckTerminalStatus(model.ItemsTerminals[i]);
            model.WriteProtocols();
            for (int i = 0; i < model.ItemsPositions.Count; i++)
                model.ItemsPositions[i].PositionUpdated = 0;
            for (int i = 0; i < model.ItemsTerminals.Count; i++)
            {
                if (model.ItemsTerminals[i].TerminalID != -1)
                {
                    LoadInstruments(model.ItemsTerminals[i]);
                    LoadAccountInfo(model.ItemsTerminals[i]);
                    if (LoadPositions(model.ItemsTerminals[i]))
                    {
                        // After a good read, a position of this terminal still at 0 was not in
                        // PositionList.xml and is removed. If it is being edited, the strategies
                        // sheet's edit is cancelled and finished first and PositionInUpdate is
                        // cleared.
                        for (int j = 0; j < model.ItemsPositions.Count; j++)
                        {
                            if (model.ItemsPositions[j].PositionTerminal.TerminalID == model.ItemsTerminals[i].TerminalID && model.ItemsPositions[j].PositionUpdated == 0)
                            {
                                var sheetStrategies = App.rockyModel.sheetStrategies;
                                
                                if (model.ItemsPositions[j].PositionInUpdate != "")
                                {
                                    sheetStrategies.dg_positions.CancelEdit();
                                    sheetStrategies.FinishEditing();
                                    model.ItemsPositions[j].PositionInUpdate = "";
                                }
                                // j is stepped back after a removal so the position that moved
                                // into slot j is not skipped.
                                if (model.RemovePosition(model.ItemsPositions[j])) j--;

                            }
                        }
                    }
                }
            }

            // The grids are redrawn only when no position is being edited, because Items.Refresh
            // during an edit transaction throws and would cut the edit off.
            bool bRefresh = true;
            for (int i = 0; i < model.ItemsPositions.Count; i++)
            {
                if(model.ItemsPositions[i].PositionInUpdate != "")
                {
                    bRefresh = false;
                    break;
                }
            }
            if(bRefresh)
            {
                try
                {
                    App.rockyModel.sheetStrategies.dg_positions.Items.Refresh();                    
                    App.rockyModel.sheetPositions.dg_positions.Items.Refresh();
                }
                catch (Exception ex)
                {
                    App.rockyModel.sheetStrategies.dg_positions.CancelEdit();                    
                    App.rockyModel.sheetPositions.dg_positions.CancelEdit();
                    JalsaTra.Global.PushException(ex.Message, new StackTrace(true).GetFrame(0).GetFileName(), new StackTrace(true).GetFrame(0).GetFileLineNumber());
                }
            }
        }

        /// <summary>
        /// Like the single Install button, but for each selected real terminal not yet marked
        /// installed, one after another on one background thread. The loop reads
        /// model.ItemsTerminals from that thread.
        /// </summary>
        private void Button_ClickInstallAll(object sender, RoutedEventArgs e)
        {
            var t = new Thread(() =>
            {
                for (int i = 0; i < model.ItemsTerminals.Count; i++)
                {
                    if (model.ItemsTerminals[i].TerminalID != -1 && model.ItemsTerminals[i].IsSelected && model.ItemsTerminals[i].TerminalStatusInstall == JalsaTra.UserStatusCode.TERMINAL_INSTALLED_NO)
                    {
                        JalsaTra.Global.TerminateProcessCustom(model.ItemsTerminals[i].TerminalFile, true, model.ItemsTerminals[i].TerminalName);
                        InstallFilesToTerminal(model.ItemsTerminals[i]);
                        JalsaTra.Global.CreateProcessCustom(model.ItemsTerminals[i].TerminalFile, model.ItemsTerminals[i].TerminalName);
                    }
                }
            }) { IsBackground = true };
            t.Start();
        }

        /// <summary>
        /// Removes each selected real terminal. i is stepped back when RemoveTerminal reports a
        /// removal, so the entry that moved into slot i is still checked.
        /// </summary>
        private void Button_ClickRemoveSelected(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < model.ItemsTerminals.Count; i++)
            {
                if (model.ItemsTerminals[i].TerminalID != -1 && model.ItemsTerminals[i].IsSelected)
                {                    
                    if (model.RemoveTerminal(model.ItemsTerminals[i])) i--;
                }
            }   
            model.ItemsSelectedTerminal = null;
            UpdateView(false);
        }

        /// <summary>
        /// Sends an emergency to each selected real terminal that is marked installed. Selected
        /// terminals that are not installed are skipped without a message.
        /// </summary>
        private void Button_ClickEmergencyAll(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < model.ItemsTerminals.Count; i++)
            {
                // Of the selected installed terminals, those whose robot is not running get the
                // single Emergency button's error instead.
                if (model.ItemsTerminals[i].TerminalID != -1 && model.ItemsTerminals[i].IsSelected && model.ItemsTerminals[i].TerminalStatusInstall == JalsaTra.UserStatusCode.TERMINAL_INSTALLED_YES)
                {
                    if (model.ItemsTerminals[i].TerminalStatusCode != JalsaTra.UserStatusCode.TERMINAL_MM_RUN_YES)
                        JalsaTra.Global.PushError("MacroTraderEA not loaded - [" + model.ItemsTerminals[i].TerminalName + "]");
                    else CallEmergency(model.ItemsTerminals[i]);
                }
            }
        }

        /// <summary>
        /// Clears isAllItemsTerminals before calling SelectAllTerminals, the same call the
        /// check-all box makes, so the flag has to be set first.
        /// </summary>
        private void Button_ClickUncheckAll(object sender, RoutedEventArgs e)
        {
            model.isAllItemsTerminals = false;
            model.SelectAllTerminals();
        }

        /// <summary>
        /// Accepts dropped files. A .lnk file, with its extension compared exactly in lower case,
        /// is resolved to its target first. Only targets whose path contains terminal.exe or
        /// terminal64.exe go to AddTerminal, which then skips the dialog; both tests are needed
        /// because terminal64.exe does not contain terminal.exe. A drop that is not a file list
        /// gives null and is ignored.
        /// </summary>
        private void dg_terminals_Drop(object sender, DragEventArgs e)
        {
            string[] sArrPaths = ((string[])e.Data.GetData(DataFormats.FileDrop));
            if (sArrPaths == null) return;

            foreach (string sPath in sArrPaths)
            {
                string sTargetPath = sPath;
                FileInfo fi = new FileInfo(sPath);
                if(fi.Extension == ".lnk"){
                    sTargetPath = JalsaTra.Global.GetShortcutTargetFile(sPath);
                }
                if (sTargetPath.IndexOf("terminal.exe") >= 0 || sTargetPath.IndexOf("terminal64.exe") >= 0) AddTerminal(-1, sTargetPath);
            }
        }

        /// <summary>
        /// Only pushes an error naming the terminal; nothing is installed or changed.
        /// </summary>
        private void Button_ClickInstalledAlready(object sender, RoutedEventArgs e)
        {
            ViewModelTerminals terminal = ((FrameworkElement)sender).DataContext as ViewModelTerminals;
            JalsaTra.Global.PushError("Already installed - [" + terminal.TerminalName + "]");
        }

        /// <summary>
        /// Does nothing without a selected terminal. Otherwise it passes the terminal's own
        /// instrument list to its SelectAllTerminalInstruments.
        /// </summary>
        private void checkall_terminal_instruments_Checked(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.mainModel.ItemsSelectedTerminal == null) return;
            App.rockyModel.mainModel.ItemsSelectedTerminal.SelectAllTerminalInstruments(App.rockyModel.mainModel.ItemsSelectedTerminal.TerminalInstruments);
        }

        /// <summary>
        /// Calls the main model's SelectAllTerminals for the terminals list.
        /// </summary>
        private void checkall_terminals_Checked(object sender, RoutedEventArgs e)
        {
            App.rockyModel.mainModel.SelectAllTerminals();
        }
    }
}
