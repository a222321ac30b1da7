/*
 * Builds and prepares the application's MainWindowViewModel. The constructor first upgrades the
 * profile folder when its stored version sorts below App.AppVersion. It then loads the XML config,
 * or builds a default model with sentinel rows, and prunes stale strategy rows. InitDemoItems must
 * be called afterwards: it creates the sheets that share the model and, depending on the flags the
 * constructor set, reloads default parameters or clears multi-strategies. SaveConfigFile and
 * LoadConfigFile persist the model through an XmlArchive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using MacroTrader.Domain;
using elios.Persist;
using Newtonsoft.Json;
using JalsaTra;
using MaterialDesignThemes.Wpf;

namespace MacroTrader.ViewModel
{
    public class RockyModel
    {
        /// <summary>
        /// Holds the six sheet wrappers, in the order they are created; it stays null until
        /// InitDemoItems runs.
        /// </summary>
        DemoItem[] DemoItems;

        public MainWindowViewModel                         mainModel { get; set; }
        public SheetStrategies sheetStrategies;
        public SheetExperts    sheetExperts;
        public SheetTerminals  sheetTerminals;
        public SheetPositions  sheetPositions;
        public SheetSettings   sheetSettings;
        public SheetMultiStrategies sheetMultiStrategies;

        /// <summary>
        /// Both flags are set only by the constructor's upgrade branch and read only in
        /// InitDemoItems, so that method must come after construction to act on them.
        /// </summary>
        bool bHasToReload;
        bool bHasToInitializeMultiStrategy;
        public bool bLoggedIn;

        public RockyModel()
        {
            bHasToReload = false;
            bHasToInitializeMultiStrategy = false;
            // A profile without a version file is treated as "v5.0.0". This is below both "v5.1.4"
            // and "v5.2.5", so when the upgrade branch runs, every version-gated step below also
            // runs.
            string currentVersion = "v5.0.0";

            string versionFile = Global.GetMTProfileFolder() + "version.txt";
            string rootPath = Global.GetRootPath();
            string currentPath = Global.GetMTProfileFolder();
            if (Global.CheckIfFileExists(versionFile))
            {
                currentVersion = File.ReadAllText(versionFile);
            }

            // Versions are compared as plain strings, and the upgrade runs only when the stored
            // text sorts before App.AppVersion.
            if (String.Compare(currentVersion, App.AppVersion) < 0)
            {
                try
                {
                    // The reload flag is set before any file work. It stays true even if a later
                    // step throws and the catch swallows the exception.
                    bHasToReload = true;
                    if (String.Compare(currentVersion, "v5.2.5") < 0)
                    {
                        bHasToInitializeMultiStrategy = true;
                    }
                    // The shipped folders are deleted first and then copied fresh from rootPath,
                    // so files from an older release don't survive into the new layout.
                    Directory.CreateDirectory(currentPath);
                    Global.DeleteDirRecursive(currentPath + "libs4");
                    Global.DeleteDirRecursive(currentPath + "libs5");
                    Global.DeleteDirRecursive(currentPath + "mx4");
                    if (String.Compare(currentVersion, "v5.1.4") < 0)
                    {
                        // Profiles are replaced only when upgrading from below "v5.1.4". Later
                        // upgrades keep the profiles already in the profile folder.
                        Global.DeleteDirRecursive(currentPath + "profiles");
                    }
                    Global.DeleteDirRecursive(currentPath + "experts");
                    Global.CopyDirFilesTo(rootPath + "mx4", currentPath + "experts", true, true);
                    Global.CopyDirTo(rootPath + "libs4", currentPath + "libs4", true, true);
                    Global.CopyDirTo(rootPath + "libs5", currentPath + "libs5", true, true);
                    Global.CopyDirTo(rootPath + "logs", currentPath + "logs", true, true);
                    Global.CopyDirTo(rootPath + "mx4", currentPath + "mx4", true, true);
                    if (String.Compare(currentVersion, "v5.1.4") < 0)
                    {
                        Global.CopyDirTo(rootPath + "profiles", currentPath + "profiles", true, true);
                    }
                    // The new version is written last. If any earlier step throws, the file keeps
                    // the old version, and the next start runs the upgrade again.
                    File.WriteAllText(versionFile, App.AppVersion);
                }
                catch (Exception)
                { }
            }
            mainModel = LoadConfigFile();
            if (mainModel != null)
            {
                // A loaded model with an empty expert, terminal, multi-strategy or action-type
                // list is discarded and rebuilt with defaults.
                if (mainModel.ItemsExperts.Count < 1 || mainModel.ItemsTerminals.Count < 1 || mainModel.ItemsMultiStrategies.Count < 1 || mainModel.ItemsActionTypes.Count < 1)
                {
                    mainModel = null;
                }
            }
            if (mainModel == null)
            {
                mainModel = new MainWindowViewModel();
                // Each list gets a sentinel row with ID -1 and LastRow set to true. The loops in
                // InitDemoItems skip ID -1, so sentinels never get default parameters and are
                // never removed.
                mainModel.ItemsExperts.Add(new ViewModelExperts { ExpertID = -1, ExpertName = "", ExpertFile = "NA",
                                                                  ExpertLastRow = true});
                mainModel.ItemsTerminals.Add(new ViewModelTerminals { TerminalID = -1, TerminalName = "", TerminalFile = "NA", TerminalDataPath = "NA",
                                                                      TerminalSymbolDefault = "", TerminalPrefix = "~", TerminalSuffix = "~",
                                                                      TerminalVersion = 0, TerminalEquity = "0.0", TerminalBalance = "0.0", TerminalLastRow = true});
                 mainModel.ItemsMultiStrategies.Add(new ViewModelMultiStrategies { MultiStrategyID = -1, MultiStrategyName="",
                                              MultiStrategyEnabled = false, MultiStrategyLastRow=true, MultiStrategyUpdated="",
                                              MultiStrategyConditions = new List<ViewModelConditions>(),
                                              MultiStrategyActions = new List<ViewModelActions> {} } );
                 mainModel.ItemsActionTypes.Add(new ViewModelActionType{ Name = "Load" });
                 mainModel.ItemsActionTypes.Add(new ViewModelActionType{ Name = "Display" });
            }
            bLoggedIn = false;

            //
            // This loop has to be executed before we Initialize the data model to remove old orphan for no components
            //
            for (int nIndex = 0; nIndex < mainModel.ItemsStrategies.Count - 1; nIndex++) // Don't compare last element as it's lastrow==true
            {
                // A news parent followed directly by the last row is an orphan, and it is dropped.
                if (mainModel.ItemsStrategies[nIndex].StrategyNewsParent == true && mainModel.ItemsStrategies[nIndex + 1].StrategyLastRow == true)
                {
                    // Both calls read ItemsStrategies[nIndex] again, so the second acts on
                    // whatever item sits at that index after the first call.
                    mainModel.RemoveStrategy(mainModel.ItemsStrategies[nIndex], false);   // Two to kill news and mirror news
                    mainModel.RemoveStrategy(mainModel.ItemsStrategies[nIndex], false);
                    // Decrementing keeps the next pass on the same index, so the item now at that
                    // position is also checked.
                    nIndex--;
                }
            }
            // Like the loop above, this stops before the final item.
            for (int nIndex = 0; nIndex < mainModel.ItemsMultiStrategies.Count - 1; nIndex++)
            {
                // A MultiStrategyUpdated holding the text "True" or "False" is replaced with the
                // EvtDatetime of the last entry in ItemsNews.
                if (mainModel.ItemsMultiStrategies[nIndex].MultiStrategyUpdated == "True" || mainModel.ItemsMultiStrategies[nIndex].MultiStrategyUpdated == "False")
                {
                    mainModel.ItemsMultiStrategies[nIndex].MultiStrategyUpdated = mainModel.ItemsNews[mainModel.ItemsNews.Count - 1].EvtDatetime;
                }
            }
        }

        ~RockyModel()
        {
        }

        /// <summary>
        /// Each sheet gets mainModel as its DataContext, so all views edit the same model instance
        /// that SaveConfigFile writes out.
        /// </summary>
        public void InitDemoItems()
        {
            sheetStrategies = new SheetStrategies { DataContext = mainModel };
            sheetExperts    = new SheetExperts    { DataContext = mainModel };
            sheetTerminals  = new SheetTerminals  { DataContext = mainModel };
            sheetPositions  = new SheetPositions  { DataContext = mainModel };
            sheetSettings   = new SheetSettings   { DataContext = mainModel };
            sheetMultiStrategies = new SheetMultiStrategies   { DataContext = mainModel };

            DemoItems = new[]
            {
                new DemoItem(sheetStrategies),
                new DemoItem(sheetExperts),
                new DemoItem(sheetTerminals),
                new DemoItem(sheetPositions),
                new DemoItem(sheetSettings),
                new DemoItem(sheetMultiStrategies)
            };
            // The wrappers are handed to mainModel before any sheet's InitModel runs.
            mainModel.SetDemoItems(DemoItems);
            sheetStrategies.InitModel();
            sheetExperts.InitModel();
            sheetTerminals.InitModel();
            sheetPositions.InitModel();
            sheetSettings.InitModel();
            sheetMultiStrategies.InitModel();
            // Default parameters are reloaded only after an upgrade, and only for non-sentinel
            // experts, strategies and multi-strategy actions.
            if (bHasToReload)
            {
                for (int nIndex = 0; nIndex < mainModel.ItemsExperts.Count; nIndex++)
                {
                    if (mainModel.ItemsExperts[nIndex].ExpertID != -1)
                    {
                        sheetExperts.LoadDefaultParams(mainModel.ItemsExperts[nIndex]);
                        string sTemp = mainModel.ItemsExperts[nIndex].ExpertName;
                        // For example, the name "Foo_AltEvent" becomes "ALT Foo": the suffix
                        // length is cut from the end and the prefix is added.
                        if (sTemp.IndexOf("_AltEvent") >= 0)
                        {
                            sTemp = "ALT "+sTemp.Substring(0, sTemp.Length - "_AltEvent".Length);
                            mainModel.ItemsExperts[nIndex].ExpertName = sTemp;
                        }
                        sTemp = mainModel.ItemsExperts[nIndex].ExpertFile;
                        if (sTemp.IndexOf("_AltEvent.mx4") >= 0)
                        {
                            // For example, the file "Foo_AltEvent.mx4" becomes "ALT Foo.mx4".
                            sTemp = "ALT " + sTemp.Substring(0, sTemp.Length - "_AltEvent.mx4".Length) + ".mx4";
                            mainModel.ItemsExperts[nIndex].ExpertFile = sTemp;
                        }
                    }
                }
                for (int nIndex = 0; nIndex < mainModel.ItemsStrategies.Count; nIndex++)
                {
                    if (mainModel.ItemsStrategies[nIndex].StrategyID != -1)
                    {
                        sheetStrategies.LoadDefaultParams(mainModel.ItemsStrategies[nIndex], true);
                    }
                }
                for (int nIndex = 0; nIndex < mainModel.ItemsMultiStrategies.Count; nIndex++)
                {
                    if (mainModel.ItemsMultiStrategies[nIndex].MultiStrategyID != -1)
                    {
                        for (int nAction = 0; nAction < mainModel.ItemsMultiStrategies[nIndex].MultiStrategyActions.Count; nAction++)
                        {
                            if (mainModel.ItemsMultiStrategies[nIndex].MultiStrategyActions[nAction].ActionID != -1)
                            {
                                sheetMultiStrategies.LoadDefaultParams(mainModel.ItemsMultiStrategies[nIndex].MultiStrategyActions[nAction], true);
                            }
                        }
                    }
                }
            }
            // When upgrading from below "v5.2.5", every multi-strategy except the sentinel is
            // removed. The decrement makes the next pass look at the same index again.
            if  (bHasToInitializeMultiStrategy)
            {
                for (int nIndex = 0; nIndex < mainModel.ItemsMultiStrategies.Count; nIndex++)
                {
                    if (mainModel.ItemsMultiStrategies[nIndex].MultiStrategyID != -1)
                    {
                        mainModel.RemoveMultiStrategy(mainModel.ItemsMultiStrategies[nIndex], false);
                        nIndex--;
                     }
                }
            }
        }

        /// <summary>
        /// The model is written to a "~" temp file first and then copied over App.AppConfig. A
        /// failure while writing therefore leaves the existing config untouched, and any exception
        /// is ignored.
        /// </summary>
        public void SaveConfigFile()
        {
            try
            {
                XmlArchive xs = new XmlArchive(typeof(MainWindowViewModel));
                String fn = App.AppConfig + "~";
                xs.Write(fn, mainModel, App.AppName);
                Global.CopyFileTo(fn, App.AppConfig, true);
                Global.DeleteFile(fn);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null on any read or cast failure; the constructor then builds the default model.
        /// A config that exists but can't be read is first copied aside (".bak"), so the next save
        /// doesn't lose it.
        /// </summary>
        public MainWindowViewModel LoadConfigFile()
        {
            try
            {
                // The archive is built for MainWindowViewModel, and the result is cast to it. A
                // failed cast lands in the same catch as a failed read.
                XmlArchive xs = new XmlArchive(typeof(MainWindowViewModel));
                String fn = App.AppConfig;
                var obj = xs.Read(fn);
                return (MainWindowViewModel)obj;
            }
            catch (Exception)
            {
                if (Global.CheckIfFileExists(App.AppConfig))
                    Global.CopyFileTo(App.AppConfig, App.AppConfig + ".bak", true);
            }
            return null;
        }
    }
}
