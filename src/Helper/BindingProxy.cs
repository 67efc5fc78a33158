/*
 * A Freezable holding one bindable Data value; as a Freezable in resources it can inherit a
 * DataContext for elements outside the visual tree.
 */
using System.Windows;

namespace ObroLio.Resources.Helper
{
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// Freezable requires this factory to create copies.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public object Data
        {
            get => GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        public static readonly DependencyProperty DataProperty =
          DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));
    }
}
