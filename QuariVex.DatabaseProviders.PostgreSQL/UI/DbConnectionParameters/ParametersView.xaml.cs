using System.Windows;
using System.Windows.Controls;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.UI.DbConnectionParameters
{
    /// <summary>
    /// Interaction logic for ParametersView.xaml
    /// </summary>
    public partial class ParametersView : UserControl, IView
    {
        /// <summary>
        /// The view model is set before InitializeComponent so it is already available while the
        /// XAML is loaded.
        /// </summary>
        public ParametersView(ParametersViewModel viewModel)
        {
            ViewModel = viewModel;
            InitializeComponent();
        }
         
        public ParametersViewModel ViewModel { get; }

        // A PasswordBox cannot be bound, so the typed password is handed to the view model here.
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.Password = ((PasswordBox)sender).Password;
        }
    }
}
