/*
 * Code-behind that only loads the name labels and text boxes declared in XAML and adds no
 * behaviour of its own.
 */
using System.Windows.Controls;

namespace PhoneExtender.Views
{
    /// <summary> EditContactView class </summary>
    public partial class EditContactView : UserControl
    {
        /// <summary> EditContactView ctor </summary>
        public EditContactView()
            : base()
        {
            InitializeComponent();
        }
    }
}
