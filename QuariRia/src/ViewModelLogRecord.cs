/*
 * Stores one log entry as five fields: time, message, type and stack as strings, and a numeric
 * level, each behind a get/set property.
 */
namespace QuariRia
{
    public class ViewModelLogRecord
    {
        private string _log_time;
        private string _log_message;
        private string _log_type;
        private int _log_level;
        private string _log_stack;

        public string logTime
        {
            get { return _log_time; }
            set
            {
                // The value is assigned only when it differs; string == compares contents, so an
                // equal string leaves the field untouched.
                if (_log_time == value) return;
                _log_time = value;
            }
        }

        public string logMessage
        {
            get { return _log_message; }
            set
            {
                if (_log_message == value) return;
                _log_message = value;
            }
        }

        public string logType
        {
            get { return _log_type; }
            set
            {
                if (_log_type == value) return;
                _log_type = value;
            }
        }

        public int logLevel
        {
            get { return _log_level; }
            set
            {
                // The integer level uses the same guard and reads 0 until it is set.
                if (_log_level == value) return;
                _log_level = value;
            }
        }

        public string logStack
        {
            get { return _log_stack; }
            set
            {
                if (_log_stack == value) return;
                _log_stack = value;
            }
        }

        /// <summary>
        /// Creates an empty record: the string properties stay null and the level stays 0 until
        /// assigned.
        /// </summary>
        public ViewModelLogRecord()
        {
        }
    }
}
