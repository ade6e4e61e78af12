/*
 * WPF window that puts the given message into its header text and closes when its close button is
 * clicked. The close is dispatched onto the application's UI thread.
 */
using Resto.Front.Api.SBPPlugin.Properties;
using System.Windows;
using System.Windows.Input;

namespace Resto.Front.Api.SBPPlugin
{
    public partial class WaitWindow : Window
    {
        public static readonly RoutedCommand ExitCommand = new RoutedCommand("Exit", typeof(Window));
        /// <summary>
        /// Binds ExitCommand to a handler that does nothing.
        /// </summary>
        private readonly CommandBinding exitCommandBinding = new CommandBinding(ExitCommand, (s, e) => { });

        public WaitWindow(string message)
        {
            // InitializeComponent creates the named XAML elements, so it must run before txtHeader
            // is used.
            InitializeComponent();

            this.txtHeader.Text = message;
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Invoke runs the close synchronously on the application dispatcher's thread.
            Application.Current.Dispatcher.Invoke(() => { this.Close(); });

        }
    }
}
