/*
 * Holds one value in the bindable Data property inside a Freezable, so it can sit in resources and
 * hand a binding's result to elements that cannot bind to that source directly.
 */
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class BindingProxy : Freezable
    {
        #region Public Static Properties
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));
        #endregion

        #region Constructors
        public BindingProxy() { }
        #endregion

        #region Properties
        #region Public
        /// <summary>
        /// Gets and sets the <see cref="DataProperty"/> for an instance of <see cref="BindingProxy"/>
        /// </summary>
        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }
        #endregion
        #endregion

        #region Methods
        #region Protected
        /// <summary>
        /// Freezable needs this to create clones; it returns a new proxy with no Data set.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }
        #endregion
        #endregion
    }
}
