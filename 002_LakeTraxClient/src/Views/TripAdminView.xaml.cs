using System.Windows;

namespace LakeTraxClient.Views
{
    /// <summary>
    /// Interaction logic for TripAdminView.xaml
    /// </summary>
    public partial class TripAdminView : Window
    {
        public TripAdminView()
        {
            InitializeComponent();
        }
    }
}
