/*
 * Keeps one expert as bindable properties. Each setter goes through MutateVerbose, which writes
 * the field and raises PropertyChanged with the caller's property name, but only when the value
 * really changes. The parameter list is made once with the object, and only its contents change,
 * through AddParams and RemoveAllParams. CloneParams hands out a new list of cloned entries, so
 * edits made to it leave these defaults alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using elios.Persist;

namespace MacroTrader.Domain
{
    /// <summary>
    /// One expert advisor pack (.mx4) and its default parameters. ExpertRefs counts the strategies
    /// and auto-trading actions that use it; it is rebuilt when the config loads, so it is not saved.
    /// </summary>
    public class ViewModelExperts : INotifyPropertyChanged
    {
        int _expert_id;
        string _expert_name = "";
        string _expert_file = "";
        bool _expert_last_row;
        /// <summary>
        /// Moved up and down by one by the ActionExpert setter of ViewModelActions, and down by one
        /// by RemoveAction in ViewModelMultiStrategies.
        /// </summary>
        int _expert_refs;
        bool _is_selected;
        bool _isAllItemsParams;
        List<ViewModelParams> _expert_params = new List<ViewModelParams>();

        [Persist("ExpertID", Ignore = false)]
        public int ExpertID
        {
            get { return _expert_id; }
            set { this.MutateVerbose(ref _expert_id, value, RaisePropertyChanged()); }
        }

        [Persist("ExpertName", Ignore = false)]
        public string ExpertName
        {
            get { return _expert_name; }
            set { this.MutateVerbose(ref _expert_name, value, RaisePropertyChanged()); }
        }

        [Persist("ExpertFile", Ignore = false)]
        public string ExpertFile
        {
            get { return _expert_file; }
            set { this.MutateVerbose(ref _expert_file, value, RaisePropertyChanged()); }
        }

        [Persist("ExpertLastRow", Ignore = false)]
        public bool ExpertLastRow
        {
            get { return _expert_last_row; }
            set { this.MutateVerbose(ref _expert_last_row, value, RaisePropertyChanged()); }
        }

        [Persist("ExpertRefs", Ignore = true)]
        public int ExpertRefs
        {
            get { return _expert_refs; }
            set { this.MutateVerbose(ref _expert_refs, value, RaisePropertyChanged()); }
        }

        [Persist("IsSelected", Ignore = true)]
        public bool IsSelected
        {
            get { return _is_selected; }
            set { this.MutateVerbose(ref _is_selected, value, RaisePropertyChanged()); }
        }

        [Persist("isAllItemsParams", Ignore = true)]
        public bool isAllItemsParams
        {
            get { return _isAllItemsParams; }
            set { this.MutateVerbose(ref _isAllItemsParams, value, RaisePropertyChanged()); }
        }

        /// <summary>
        /// No setter, so the list created with the field stays the one in use; callers change its
        /// contents instead of replacing it, and those changes raise no PropertyChanged.
        /// </summary>
        [Persist("ExpertParams", ChildName = "Param", Ignore = false)]
        public List<ViewModelParams> ExpertParams
        {
            get { return _expert_params; }
        }

        public void setSelected(bool bSelected)
        {
            IsSelected = bSelected;
        }

        /// <summary>
        /// Appends at the end without checking for a parameter already in the list, so duplicates
        /// are kept.
        /// </summary>
        public void AddParams(ViewModelParams param)
        {
            _expert_params.Add(param);
        }

        /// <summary>
        /// Every parameter for which match returns true is removed; when none match, the list is
        /// left as it was.
        /// </summary>
        public void RemoveAllParams(Predicate<ViewModelParams> match)
        {
            _expert_params.RemoveAll(match);
        }

        /// <summary>
        /// The header box has no binding, so each call flips this expert's flag and applies it to
        /// every parameter.
        /// </summary>
        public void SelectAllExpertParams(List<ViewModelParams> items)
        {
            // The flag flips before the loop. From false, the first call selects every item and
            // the second clears them all. The items can be any list, not only ExpertParams.
            isAllItemsParams = !isAllItemsParams;
            foreach (ViewModelParams item in items)
            {
                item.IsSelected = isAllItemsParams;
            }
        }

        public List<ViewModelParams> CloneParams()
        {
            return _expert_params.ConvertAll(x => x.Clone());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Builds a new delegate on each call. It reads PropertyChanged only when invoked, so with
        /// no handler attached nothing happens.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }
    }
}
