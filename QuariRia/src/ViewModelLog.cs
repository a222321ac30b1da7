/*
 * Holds log records in one list, which is created empty when the object is constructed.
 */
using System.Collections.Generic;

namespace QuariRia
{
    public class ViewModelLog
    {
        private List<ViewModelLogRecord> _items_logs;

        public ViewModelLog()
        {
            _items_logs = new List<ViewModelLogRecord>();
        }

        ~ViewModelLog()
        {
        }

        /// <summary>
        /// The getter hands out the same list, so callers add or remove records directly.
        /// </summary>
        public List<ViewModelLogRecord> itemsLogs {
            get { return _items_logs; }
        }
    }
}
