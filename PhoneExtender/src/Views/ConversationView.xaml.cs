/*
 * Swaps a ContentControl to the FocusTemplate resource when the handler fires. The control returns
 * to NormalTemplate when that template's PART_Focus TextBox loses focus.
 */
namespace PhoneExtender.Views
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ConversationView.xaml
    /// </summary>
    public partial class ConversationView : UserControl
    {
        /// <summary>
        /// Used as a set of controls currently showing FocusTemplate, so repeat events for a
        /// swapped control are ignored until it reverts.
        /// </summary>
        readonly IDictionary<ContentControl, bool> swappedTemplate = new Dictionary<ContentControl, bool>();

        public ConversationView()
        {
            InitializeComponent();
        }

        protected void TemplateSwapHandler(object sender, RoutedEventArgs e)
        {
            var cc = sender as ContentControl;
            if (cc == null || swappedTemplate.ContainsKey(cc))
                return;

            cc.Template = (ControlTemplate)Resources["FocusTemplate"];
            cc.ApplyTemplate();

            // The cast assumes FocusTemplate contains a TextBox named PART_Focus. Otherwise the
            // cast or the handler attachment throws.
            var tb = (TextBox)cc.Template.FindName("PART_Focus", cc);
            tb.LostFocus += (s, eventArgs) =>
            {
                if (swappedTemplate.ContainsKey(cc))
                {
                    swappedTemplate.Remove(cc);
                    cc.Template = (ControlTemplate)Resources["NormalTemplate"];
                }
            };

            // Recorded only after the LostFocus handler is attached; removing the entry on revert
            // allows a later swap.
            swappedTemplate.Add(cc, true);
        }
    }
}
