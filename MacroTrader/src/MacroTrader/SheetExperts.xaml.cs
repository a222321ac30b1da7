/*
 * Manages a list of expert entries, each backed by an .mx4 archive, and the parameter grid of the
 * entry selected in the shared main model. New entries come from a file dialog, from files dropped
 * on the grid, or from duplicating an existing entry; a picked or dropped file is first copied
 * into the profile's experts folder, and LoadDefaultParams then rebuilds the entry's parameters
 * from the first settings set in that archive, read as INI. After each change the main model's
 * ItemsSelectedExperts is updated and UpdateView rebinds the parameter grid to it. Bulk buttons
 * walk ItemsExperts and act only on entries whose IsSelected flag is set.
 */
using JalsaTra;
using ShareLib.Mx4Manager;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MacroTrader.Domain;

namespace MacroTrader
{
    public partial class SheetExperts : UserControl
    {
        /// <summary>
        /// Same object as App.rockyModel.mainModel, cast once in the constructor; some handlers
        /// below reach the main model through App.rockyModel directly instead.
        /// </summary>
        MainWindowViewModel model;
        public SheetExperts()
        {
            // DataContext is set before InitializeComponent; if mainModel is not a
            // MainWindowViewModel the cast on the next line throws.
            DataContext = App.rockyModel.mainModel;
            model = (MainWindowViewModel)DataContext;
            this.InitializeComponent();
        }
        public void InitModel()
        {
            checkall_experts.DataContext = DataContext;
        }
        void AddExpert(ViewModelExperts oldExpert, string sMx4file)
        {
            // An empty expert list is reported as an error and nothing is added.
            if (model.ItemsExperts.Count < 1)
            {
                Global.PushError("Reinstall needed");
                return;
            }

            ViewModelExperts expert = new ViewModelExperts();
            // The ID comes from Global.GetRandom; nothing here checks it against IDs already in
            // the list.
            expert.ExpertID = Global.GetRandom();
            expert.ExpertLastRow = false;

            if (oldExpert == null)
            {
                string filename;
                // An empty path means the user picks the file; cancelling the dialog returns
                // before anything is copied or added.
                if (sMx4file == "")
                {
                    Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                    dlg.DefaultExt = "*.mx4";
                    dlg.Filter = "ExpertAdvisor|*.mx4";

                    bool? result = dlg.ShowDialog();

                    if (result == false) {
                        return;
                    }

                    filename = dlg.FileName;
                }
                else
                {
                    filename = sMx4file;
                }

                FileInfo fi = new FileInfo(filename);
                // The copy keeps the original file name, and that experts folder is where
                // LoadDefaultParams reads the archive from.
                Global.CopyFileTo(filename, Global.GetMTProfileFolder() + "experts\\" + fi.Name, true);

                // The extension is cut from the name, so "Trend.mx4" becomes the name "Trend".
                expert.ExpertName = fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length);
                expert.ExpertFile = fi.Name;
            }
            else
            {
                // A duplicate shares the old file and gets its ID padded to five digits, e.g. ID
                // 42 gives "Trend-00042".
                expert.ExpertName = oldExpert.ExpertName + "-" + string.Format("{0:00000}", expert.ExpertID);
                expert.ExpertFile = oldExpert.ExpertFile;
            }

            // Parameters are reloaded from the archive in both branches, so a duplicate starts
            // from the file's defaults, not from the old entry's edited values.
            LoadDefaultParams(expert);

            model.InsertExpert(expert);

            // Selecting the new entry makes UpdateView show its parameters.
            model.ItemsSelectedExperts = expert;
            UpdateView(false);
        }
        public void LoadDefaultParams(ViewModelExperts expert)
        {
            try
            {
                if (expert.ExpertID == -1)
                {
                    return;
                }

                FileMx4Manager archive = new FileMx4Manager();
                archive.ReadFromFile(Global.GetMTProfileFolder() + "experts\\" + expert.ExpertFile);
                // Only the first settings set is read; an archive with no sets throws here and
                // lands in the outer catch, which clears the parameters.
                MemoryStream msIni = new MemoryStream(archive.filepack.listSets[0].sContent);

                StreamReader ini = new StreamReader(msIni);
                IniParser.FileIniDataParser parser = new IniParser.FileIniDataParser();

                IniParser.Model.IniData data;
                try
                {
                    data = parser.ReadData(ini);
                }
                catch (System.Exception ex)
                {
                    // On a parse failure the entry is left with no parameters and the error is
                    // reported.
                    expert.RemoveAllParams(delegate (ViewModelParams o)
                    {
                        return true;
                    });
                    // Frame 0 of a fresh stack trace is this method, so the reported file and line
                    // point here.
                    Global.PushException(ex.Message, (new StackTrace(true)).GetFrame(0).GetFileName(), (new StackTrace(true)).GetFrame(0).GetFileLineNumber());
                    return;
                }

                // Existing parameters are cleared first so a reload replaces the list rather than
                // appending to it.
                expert.RemoveAllParams(delegate (ViewModelParams o)
                {
                    return true;
                });

                foreach (var parameter in data.Global)
                {
                    string keyName = parameter.KeyName;

                    // Fields are type:name:mandatory:nickname:tooltip; "int:Period:1::Bars to
                    // average" gives type int, name Period, mandatory true, nickname Period (empty
                    // falls back to the name) and tooltip "Bars to average".
                    string[] words = keyName.Split(':');

                    if (words.Length > 1)
                    {
                        // A colon-separated key with fewer than five fields is skipped.
                        if (words.Length < 5) continue;
                        // A literal backslash-n written in the file becomes a real line break in
                        // the tooltip.
                        if (words[4] != "")
                            words[4] = words[4].Replace("\\n", Environment.NewLine);

                        expert.AddParams(new ViewModelParams()
                        {
                            ParamType = words[0],
                            ParamName = words[1],
                            ParamMandatory = words[2] == "1",
                            ParamNickname = words[3] == "" ? words[1] : words[3],
                            ParamTooltip = words[4] == "" ? words[1] : words[4],
                            ParamValue = parameter.Value.ToLower()
                        });
                    }
                    else
                    {
                        // A key without a colon keeps its name and value as written; unlike the
                        // typed form, the value is not lowercased.
                        expert.AddParams(new ViewModelParams()
                        {
                            ParamName = keyName,
                            ParamValue = parameter.Value
                        });
                    }
                }
            }
            catch (System.Exception ex)
            {
                expert.RemoveAllParams(delegate (ViewModelParams o)
                {
                    return true;
                });
                Global.PushException(ex.Message, (new StackTrace(true)).GetFrame(0).GetFileName(), (new StackTrace(true)).GetFrame(0).GetFileLineNumber());
            }
        }
        public void UpdateView(bool bRefresh)
        {
            if (model.ItemsSelectedExperts == null)
            {
                // With nothing selected and at most one entry, the grid gets an empty list and the
                // parameters check box binds to a fresh ViewModelTerminals object.
                if (model.ItemsExperts.Count <= 1)
                {
                    dg_params.ItemsSource = new List<ViewModelParams>();
                    checkall_expert_params.DataContext = new ViewModelTerminals();
                }
                else
                {
                    dg_experts.SelectedItem = model.ItemsExperts[0];
                    checkall_expert_params.DataContext = dg_experts.SelectedItem;
                }
            }
            else
            {
                // Parameters whose tooltip is "##" stay on the expert but are left out of the
                // grid; FindAll builds a new list, so the grid's list is not the expert's list,
                // though the items are shared.
                dg_params.ItemsSource = model.ItemsSelectedExperts.ExpertParams.FindAll(delegate (ViewModelParams o)
                {
                    return o.ParamTooltip != "##";
                });
                checkall_expert_params.DataContext = dg_experts.SelectedItem;
            }

            // Every call in this file passes false, so the refresh path runs only when callers
            // elsewhere ask for it.
            if (bRefresh)
            {
                try
                {
                    dg_params.Items.Refresh();
                    dg_experts.Items.Refresh();
                }
                catch (System.Exception ex)
                {
                    // If a refresh throws, pending edits in both grids are cancelled before the
                    // error is reported.
                    dg_params.CancelEdit();
                    dg_experts.CancelEdit();
                    Global.PushException(ex.Message, (new StackTrace(true)).GetFrame(0).GetFileName(), (new StackTrace(true)).GetFrame(0).GetFileLineNumber());
                }
            }
        }
        private void SelectRowDetails(object sender, MouseButtonEventArgs e)
        {
            DataGridRow row = sender as DataGridRow;
            if (row == null) return;

            // Only the row whose expert has ID -1 gets focus moved into it; the cast throws if the
            // row holds something else.
            if (((ViewModelExperts)row.DataContext).ExpertID != -1) return;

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
        /// Only the first added cell counts; other item types and the -1 entry are ignored, and
        /// reselecting the current ID returns early so its parameters are not rebound.
        /// </summary>
        private void dg_experts_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (e.AddedCells.Count > 0)
            {
                if (e.AddedCells[0].Item.GetType() != typeof(ViewModelExperts))
                    return;

                ViewModelExperts expert = (ViewModelExperts)e.AddedCells[0].Item;
                if (expert.ExpertID == -1) return;

                if (model.ItemsSelectedExperts != null)
                {
                    if (model.ItemsSelectedExperts.ExpertID == expert.ExpertID)
                    {
                        return;
                    }
                }

                model.ItemsSelectedExperts = expert;
                UpdateView(false);
            }
        }

        private void Button_ClickAddNew(object sender, RoutedEventArgs e)
        {
            AddExpert(null, "");
            // AddExpert already refreshes after adding; this call also covers the paths where
            // AddExpert returns early.
            UpdateView(false);
        }
        private void Button_ClickRemove(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the expert of the row it sits in.
            ViewModelExperts expert = ((FrameworkElement)sender).DataContext as ViewModelExperts;
            model.RemoveExpert(expert);
            UpdateView(false);
        }
        private void Button_ClickLoadDefaultAll(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < model.ItemsExperts.Count; i++)
            {
                if (model.ItemsExperts[i].IsSelected)
                {
                    // Reloading from the archive replaces any values edited in the grid.
                    LoadDefaultParams(model.ItemsExperts[i]);
                }
            }
            UpdateView(false);
        }
        private void Button_ClickDuplicateSelected(object sender, RoutedEventArgs e)
        {
            // The count is captured first, so the loop runs a fixed number of times although
            // AddExpert grows the list.
            int num = model.ItemsExperts.Count;
            for (int i = 0; i < num; i++)
            {
                if (model.ItemsExperts[i].IsSelected)
                {
                    AddExpert(model.ItemsExperts[i], "");
                }
            }
            UpdateView(false);
        }
        private void Button_ClickRemoveSelected(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < model.ItemsExperts.Count; i++)
            {
                if (model.ItemsExperts[i].IsSelected)
                {
                    if (model.RemoveExpert(model.ItemsExperts[i]))
                        i--;
                }
            }
            UpdateView(false);
        }
        private void Button_ClickUncheckAll(object sender, RoutedEventArgs e)
        {
            // The flag is cleared before SelectAllExperts runs, so that call sees it as false.
            model.isAllItemsExperts = false;
            model.SelectAllExperts();
        }
        private void dg_experts_Drop(object sender, DragEventArgs e)
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            // GetData returns null when the drop holds no file list.
            if (files == null) return;
            foreach (var file in files)
            {
                string sTargetPath = file;
                FileInfo fi = new FileInfo(file);
                // Shortcuts are resolved to their target; the extension test is case-sensitive, so
                // ".LNK" is not resolved.
                if (fi.Extension == ".lnk")
                {
                    sTargetPath = Global.GetShortcutTargetFile(file);
                }

                // Any path containing ".mx4" anywhere, in that case, is accepted, e.g.
                // "a.mx4.bak".
                if (sTargetPath.IndexOf(".mx4") >= 0)
                {
                    AddExpert(null, sTargetPath);
                }
            }
        }
        private void checkall_experts_Checked(object sender, RoutedEventArgs e)
        {
            App.rockyModel.mainModel.SelectAllExperts();
        }
        private void checkall_expert_params_Checked(object sender, RoutedEventArgs e)
        {
            if (App.rockyModel.mainModel.ItemsSelectedExperts != null)
            {
                // After the expert's own parameters, the mandatory flags are pushed to every
                // strategy using this expert.
                App.rockyModel.mainModel.ItemsSelectedExperts.SelectAllExpertParams(App.rockyModel.mainModel.ItemsSelectedExperts.ExpertParams);

                for (int i = 0; i < App.rockyModel.mainModel.ItemsStrategies.Count; i++)
                {
                    ViewModelStrategies strategy = App.rockyModel.mainModel.ItemsStrategies[i];
                    // Strategies are matched by expert ID, so a duplicate with its own ID is not
                    // updated.
                    if (strategy.StrategyExpert.ExpertID == App.rockyModel.mainModel.ItemsSelectedExperts.ExpertID)
                    {
                        for (int j = 0; j < strategy.StrategyParams.Count && j < App.rockyModel.mainModel.ItemsSelectedExperts.ExpertParams.Count; j++)
                        {
                            // Assumes each strategy's StrategyParams line up index for index with
                            // the selected expert's ExpertParams, so parameter j of the strategy
                            // takes its mandatory flag from parameter j of the expert; params past
                            // the end of the shorter list keep their flag.
                            strategy.StrategyParams[j].ParamMandatory = App.rockyModel.mainModel.ItemsSelectedExperts.ExpertParams[j].IsSelected;
                        }
                    }
                }
            }
        }
    }
}
