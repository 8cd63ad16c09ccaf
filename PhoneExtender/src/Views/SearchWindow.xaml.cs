/*
 * Swaps a ContentControl to the FocusTemplate resource when the handler fires, and swaps it back
 * to NormalTemplate once that template's PART_Focus text box loses focus. A dictionary keyed by
 * control records which controls are currently swapped. The window also scrolls its results to the
 * top whenever its SearchWindowViewModel raises OnClearSearch, subscribing on load and
 * unsubscribing on close.
 */
namespace PhoneExtender.Views
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;

    using PhoneExtender.ViewModels;

    /// <summary>
    /// Interaction logic for SearchWindow.xaml
    /// </summary>
    public partial class SearchWindow : Window
    {
        /// <summary>
        /// A key is present while its control shows the focus template, so repeated events don't
        /// reapply it; the bool value is never read.
        /// </summary>
        private readonly IDictionary<object, bool> swappedTemplate;

        public SearchWindow()                
        {
            this.swappedTemplate = new Dictionary<object, bool>();

            this.InitializeComponent();                        
        }        

        protected void TemplateSwapHandler(object sender, RoutedEventArgs e)
        {            
            ContentControl cc = sender as ContentControl;
            if (cc == null || this.swappedTemplate.ContainsKey(cc))
            {
                return;
            }

            cc.Template = (ControlTemplate)this.Resources["FocusTemplate"];
            // The new template has to be applied before FindName can locate PART_Focus inside it.
            cc.ApplyTemplate();

            TextBox partFocus = (TextBox)cc.Template.FindName("PART_Focus", cc);
            partFocus.LostFocus += delegate
                {
                    if (this.swappedTemplate.ContainsKey(cc))
                    {
                        // Removing the key first lets a later handler call swap this control in
                        // again.
                        this.swappedTemplate.Remove(cc);                        
                        cc.Template = (ControlTemplate)this.Resources["NormalTemplate"];                        
                    }                    
                };
            this.swappedTemplate.Add(cc, true);
        }

        private void OnClearSearch()
        {
            // scroll to top when results cleared - particularly important for contacts
            // that when clicked scroll to a location in the list - we don't want those
            // stuck scrolled down - we want a fresh scroll.
            this.SearchScroller.ScrollToTop();
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            var vm = this.DataContext as SearchWindowViewModel;
            if (vm != null)
            {
                vm.OnClearSearch -= this.OnClearSearch;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed here and removed in Window_Closed so the view model stops calling into a
            // closed window.
            var vm = this.DataContext as SearchWindowViewModel;
            if (vm != null)
            {
                vm.OnClearSearch += this.OnClearSearch;
            }
        }
    }
}
