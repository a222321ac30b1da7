/*
 * Holds a log as a list of records, created empty by the constructor and handed out by reference.
 */
using System.Collections.Generic;

namespace QuariRia
{
    /// <summary>
    /// ログ
    /// </summary>
    public class ViewModelLog
    {
        private List<ViewModelLogRecord> _items_logs;

        /// <summary>
        /// ログのリスト
        /// </summary>
        public List<ViewModelLogRecord> itemsLogs
        {
            // Returns the live list itself, so records added by callers stay in this log.
            get { return _items_logs; }
        }

        public ViewModelLog()
        {
            this._items_logs = new List<ViewModelLogRecord>();
        }

        ~ViewModelLog()
        {
        }

    }
}
