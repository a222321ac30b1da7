/*
 * Two small classes each wrap one name string for display in a combo list. Name carries a Persist
 * attribute with Ignore = false, while ComboIcon and ComboLabel carry Ignore = true. ComboLabel is
 * computed from Name, and ComboIcon is always an empty string.
 */
using elios.Persist;

namespace MacroTrader.Domain
{
    public class ViewModelConditionField
    {
        private string _field_name;

        public ViewModelConditionField()
        {
            // Starting at "" rather than null means Name and ComboLabel return an empty string
            // until a name is assigned.
            _field_name = "";
        }

        [Persist("Name", Ignore = false)]
        public string Name
        {
            get
            {
                return this._field_name;
            }
            set
            {

                if (this._field_name != value)
                {
                    this._field_name = value;
                }
            }
        }

        [Persist("ComboIcon", Ignore = true)]
        public string ComboIcon
        {
            get
            {
                return "";
            }
        }

        [Persist("ComboLabel", Ignore = true)]
        public string ComboLabel
        {
            get
            {
                // This is read from Name on every access, so it follows later changes to Name
                // without separate storage.
                return this.Name;
            }
        }
    }

    /// <summary>
    /// Same shape as ViewModelConditionField but for a comparison name, with the same empty-string
    /// start and the same persisted and ignored members.
    /// </summary>
    public class ViewModelConditionCompare
    {
        private string _compare_name;
        public ViewModelConditionCompare()
        {
            _compare_name = "";
        }

        [Persist("Name", Ignore = false)]
        public string Name
        {
            get
            {
                return this._compare_name;
            }
            set
            {

                if (this._compare_name != value)
                {
                    this._compare_name = value;
                }
            }
        }

        [Persist("ComboIcon", Ignore = true)]
        public string ComboIcon
        {
            get
            {
                return "";
            }
        }

        [Persist("ComboLabel", Ignore = true)]
        public string ComboLabel
        {
            get
            {
                return this.Name;
            }
        }
    }
}
