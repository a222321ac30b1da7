namespace MacroTrader.Domain
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// Wraps one sheet as the content of a tab and raises PropertyChanged when the content changes.
    /// </summary>
    public class DemoItem : INotifyPropertyChanged
    {
        private object _content;

        /// <summary>
        /// Initializes a new instance of the <see cref="DemoItem"/> class.
        /// </summary>
        public DemoItem()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DemoItem"/> class.
        /// </summary>
        /// <param name="content">The content.</param>
        public DemoItem(object content)
        {
            this.Content = content;
        }

        /// <summary>
        /// Gets or sets the _content.
        /// </summary>
        /// <value>The _content.</value>
        public object Content
        {
            get { return this._content; }
            // The property name is passed as a literal, so it must be kept in step with the
            // property if renamed.
            set { NotifyPropertyChangedExtension.MutateVerbose(this, ref this._content, value, RaisePropertyChanged(), "Content"); }
        }
        
        public IEnumerable<DocumentationLink> Documentation { get; }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args =>
            {
                // The event is null while nothing subscribes, so it is raised only when there are
                // handlers.
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, args);
                }
            };
        }
    }
}
