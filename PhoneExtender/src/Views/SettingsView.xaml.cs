using System.Windows.Controls;

namespace PhoneExtender.Views
{
    /// <summary> SettingsView class </summary>
    public partial class SettingsView : UserControl
    {
        /// <summary> SettingsView ctor </summary>
        public SettingsView()
            : base()
        {
            // InitializeComponent
            InitializeComponent();
        }
    }
}
