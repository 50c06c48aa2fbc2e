using System;
using System.Windows;

namespace PtViewer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow(string[] args)
        {
            InitializeComponent();

            PictureBoxLoading.Image = TalreRa.Properties.Resources.Loading;
        }

        public MainWindow()
        {
            InitializeComponent();
            PictureBoxLoading.Image = TalreRa.Properties.Resources.Loading;
        }
        /// <summary>
        /// Shows the loading picture and waits five seconds without blocking the window.
        /// </summary>
        public async void Wait()
        {
            PictureBoxLoading.Image = TalreRa.Properties.Resources.Loading;
            await System.Threading.Tasks.Task.Delay(5000);
        }

        private void btnClose_Menu_Click(object sender, RoutedEventArgs e)
        {
            // Ends the process directly instead of just closing the window.
            Environment.Exit(0);
        }
    }
}
