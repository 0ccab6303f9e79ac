/*
 * Dialog for checking and correcting the database login the updater uses. The constructor reloads
 * the connection string from the registry and binds the window to the resulting builder. OK pushes
 * pending edits into that builder and closes with DialogResult true only when the login both
 * connects and is sysadmin. Otherwise it shows which of the two checks failed and stays open.
 * Cancel closes without a result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MoviNeoServerUpdater
{
    /// <summary>
    /// Interaction logic for EnterValidDbRoot.xaml
    /// </summary>
    public partial class EnterValidDbRoot : Window
    {
        private readonly ServerUpdater m_serverUpdater;

        public EnterValidDbRoot(ServerUpdater serverUpdater)
        {
            m_serverUpdater = serverUpdater;
            InitializeComponent();
            // InitDbStringBuilder replaces the builder object, so DataContext must be set after
            // it; otherwise the bindings would edit the discarded builder.
            m_serverUpdater.InitDbStringBuilder();
            this.DataContext = m_serverUpdater.DbStringBuilder;
            // PasswordBox.Password can't be bound, so the password is copied in here and copied
            // back in btn_ok_Click.
            tb_pass.Password = m_serverUpdater.DbStringBuilder.Password;
        }

        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btn_ok_Click(object sender, RoutedEventArgs e)
        {
            // By default, TextBox text reaches its source only when focus is lost, so the field
            // still focused when OK is clicked is pushed first; otherwise the check would use its
            // old value.
            Unfocus(this);

            m_serverUpdater.DbStringBuilder.Password = tb_pass.Password;

            bool connectionOK;
            if (!m_serverUpdater.ValidateFullDbAccess(out connectionOK))
            {
                // Connected but not sysadmin means the rights are wrong, not the server or login.
                if (connectionOK)
                {
                    MessageBox.Show("Es konnte kein Vollzugriff auf die Datenbank erlangt werden." + System.Environment.NewLine + "Bitte überprüfen Sie Ihre Angaben.", MainWindow.MsgTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show("Es konnte keine Verbindung zur Datanbank aufgebaut werden." + System.Environment.NewLine + "Bitte überprüfen Sie Ihre Angaben.", MainWindow.MsgTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return;
            }
            // Setting DialogResult closes the window and hands true to the ShowDialog caller.
            this.DialogResult = true;
            
        }

        /// <summary>
        /// Does not move focus. It only forces the focused TextBox, or an editable ComboBox, to
        /// write its Text binding to the source. Disabled or read-only controls, and any other
        /// focused element, are left as they are.
        /// </summary>
        public static void Unfocus(UIElement root)
        {
            if (Keyboard.FocusedElement is FrameworkElement)
            {
                if (Keyboard.FocusedElement is TextBox)
                {
                    TextBox b = Keyboard.FocusedElement as TextBox;
                    if (b.IsEnabled && !b.IsReadOnly)
                    {
                        System.Windows.Data.BindingExpression be = b.GetBindingExpression(TextBox.TextProperty);
                        if (be != null)
                        {
                            be.UpdateSource(); // Force update
                        }
                    }
                }
                else if (Keyboard.FocusedElement is ComboBox)
                {
                    ComboBox cb = Keyboard.FocusedElement as ComboBox;
                    if (cb.IsEnabled && !cb.IsReadOnly && cb.IsEditable)
                    {
                        System.Windows.Data.BindingExpression be = cb.GetBindingExpression(ComboBox.TextProperty);
                        if (be != null)
                        {
                            be.UpdateSource(); // Force update
                        }
                    }
                }
            }
        }

    }  
}
