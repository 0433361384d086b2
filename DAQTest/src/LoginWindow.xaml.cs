using System.Windows;
using MelviRix.Message;

namespace MelviRix.DAQTest
{
    /// <summary>
    /// Logs in on the configured server and loads the server's data; a refusal is shown with the
    /// server's code.
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly ClientSession session;

        public LoginWindow(ClientSession session)
        {
            InitializeComponent();
            this.session = session;
            tbServer.Text = session.ServiceUri;
        }

        public ServerDataModel DataModel { get; private set; }

        private void OnLogin(object sender, RoutedEventArgs e)
        {
            ErrorCode result = session.Login(tbUser.Text, pbPassword.Password);
            if (result == ErrorCode.NoError)
            {
                DataModel = new ServerDataModel(session);
                result = DataModel.Load();
            }
            if (result != ErrorCode.NoError)
            {
                MessageDialog.ShowError(this, (int)result);
                return;
            }
            DialogResult = true;
        }
    }
}
