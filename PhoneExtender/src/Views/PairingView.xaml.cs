/*
 * Code-behind for a pairing control that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics.CodeAnalysis;

namespace PhoneExtender.Views
{
    /// <summary>
    /// Interaction logic for PairingView.xaml
    /// </summary>
    public partial class PairingView : UserControl
    {
        public PairingView()
        {
            // This builds the named elements declared in the markup.
            InitializeComponent();
        }
    }
}
