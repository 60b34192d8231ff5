/*
 * Runs an uninstall wizard whose tabs follow the page enum. The constructor makes the
 * resource-held WFRCore assembly resolvable, and the start button calls its uninstaller. A
 * callback then runs on the UI thread and picks the done or errors tab.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Reflection;

namespace WiFreeRemoval
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Values double as TabControlWiz indexes, so their order must match the tabs.
        /// </summary>
        private enum page { wellcom, process, done, errors }

        public MainWindow()
        {
            byte[] bytes = WiFreeRemoval.Properties.Resources.WFRCore;
            AppDomain.CurrentDomain.Load(bytes);
            // Answers only requests for WFRCore, loading it again from the same bytes; other names
            // get null.
            AppDomain.CurrentDomain.AssemblyResolve += 
                delegate(object s, ResolveEventArgs e)
                {
                    return new AssemblyName(e.Name).Name == "WFRCore" ? Assembly.Load(bytes) : null;
                };
            
            InitializeComponent();

            TabControlWiz.Tag = Visibility.Hidden;
            TabControlWiz.SelectedIndex = (int)page.wellcom;
        }

        void Navigate(page page)
        {
            TabControlWiz.SelectedIndex = (int)page;
        }

        void NavigateNext()
        {
            TabControlWiz.SelectedIndex++;
        }

        void disInvoke(Action action)
        {
            // Blocks the caller until the action has run on the UI thread.
            Dispatcher.Invoke(DispatcherPriority.Normal, action);
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            Navigate(page.process);
            // A null message means success; any other string becomes the error text.
            WFRCore.Core.Uninstall(s =>
            disInvoke(() =>
            {
                if (s == null)
                    Navigate(page.done);
                else
                {
                    errorMsg.Text = s;
                    Navigate(page.errors);
                }
            }));
        }

        private void TabControlWiz_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
   
        }

        private void retry_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the first tab so the uninstall can be started again.
            Navigate(page.wellcom);
        }
    }
}
