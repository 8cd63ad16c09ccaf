using System.Windows;
using System.Windows.Controls;

namespace PhoneExtender.Views
{
    /// <summary>
    /// Interaction logic for SmsHistory.xaml
    /// </summary>
    public partial class SmsHistory : UserControl
    {
        public SmsHistory()
        {
            InitializeComponent();
        }
    }
}
