/*
 * Holds a window's top, left, width, height and WindowState as bindable properties. Each setter
 * stores the value without validation or comparison with the old one, then raises a change
 * notification for that property, even if the value is unchanged.
 */
namespace PhoneExtender.ViewModels
{
    using AppsCommon.UI.ViewModelHelpers;
    using System.Windows;

    public class WindowSizeViewModel : ViewModelBase<WindowSizeViewModel>
    {
        /// <summary>
        /// Until they are set, every double is 0 and State is WindowState.Normal, the enum's zero
        /// value.
        /// </summary>
        public WindowSizeViewModel()
        {
        }

        private double top;
        public double Top
        {
            get
            { 
                return this.top;
            }

            set
            {
                this.top = value;
                this.NotifyPropertyChanged(p => p.Top);
            }
        }

        private double left;
        public double Left
        {
            get
            {
                return this.left;
            }

            set
            {
                this.left = value;
                this.NotifyPropertyChanged(p => p.Left);
            }
        }

        private double width;
        public double Width
        {
            get
            {
                return this.width;
            }

            set
            {
                this.width = value;
                this.NotifyPropertyChanged(p => p.Width);
            }
        }

        private double height;
        public double Height
        {
            get
            {
                return height;
            }

            set
            {
                this.height = value;
                this.NotifyPropertyChanged(p => p.Height);
            }
        }

        private WindowState state;
        public WindowState State
        {
            get
            {
                return this.state;
            }

            set
            {
                this.state = value;
                this.NotifyPropertyChanged(p => p.State);
            }
        }
    }
}
