/*
 * Runs the server update from one window. The user searches for a newer version and confirms, and
 * a background worker then downloads and verifies the package, unpacks it, asks for the database
 * location in a dialog, backs up and updates the database, stops the services and installs the
 * components. Every step reports failure by returning false, which the worker turns into an
 * exception that ends the run and is logged by the completion handler. Messages from the
 * ServerUpdater reach the log box through LogMsgEvent and are also written to the Logger file.
 * After every run the ServerUpdater is replaced with a fresh instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Threading;

namespace MoviNeoServerUpdater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared caption for every message box this window shows.
        /// </summary>
        public static string MsgTitle = "MoviNeo Server-Update";
        /// <summary>
        /// Holds the state of one update run. RunWorkerCompleted swaps in a new instance, so code
        /// must always go through this field rather than keep its own reference.
        /// </summary>
        private ServerUpdater m_serverUpdater = new ServerUpdater();
        /// <summary>
        /// Runs the whole install sequence off the UI thread; its IsBusy flag guards both a second
        /// start and closing the window.
        /// </summary>
        private readonly BackgroundWorker m_bwUpdate = new BackgroundWorker { WorkerSupportsCancellation = true };
        private Logger m_logger = new Logger();

        public MainWindow()
        {
            // Attached before InitializeComponent, so exceptions raised while the UI is being
            // built also reach the message box handler.
            Dispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(this.Dispatcher_UnhandledException);
            this.InitializeComponent();
            m_serverUpdater.LogMsgEvent += new ServerUpdater.LogMsgHandler(m_serverUpdater_LogMsgEvent);
            m_bwUpdate.DoWork += new DoWorkEventHandler(m_bwUpdate_DoWork);
            m_bwUpdate.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_bwUpdate_RunWorkerCompleted);

            // InitializeComponent has already attached Window_Loaded from the markup, so that
            // handler runs first and this framework check runs second.
            this.Loaded += MainWindow_Loaded;
        }

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // prüfen ob .NET-FW-Version OK ist.
            if (!ServerUpdater.IsMinimumNET47())
            {
                // If the framework is older than 4.7, the user is told, the download page is
                // opened if possible and the window closes.
                MessageBox.Show("Bitte installieren Sie zuerst das .NET Framework 4.7 oder höher.", "MoviNeo Server-Updater", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
                // A failure to start the browser is swallowed so that the window still closes.
                try
                {
                    System.Diagnostics.Process.Start(@"https://www.microsoft.com/de-DE/download/details.aspx?id=55170");
                }
                catch (System.Exception)
                { }

                // Detaching Window_Closing first skips the busy check and the confirmation prompt,
                // so the window closes without asking.
                this.Closing -= Window_Closing;
                this.Close();
            }

        }

        private void m_serverUpdater_LogMsgEvent(object sender, string msg)
        {
            LogMsg(msg);
        }

        /// <summary>
        /// Can be called from any thread. On the UI thread it appends directly; otherwise
        /// Dispatcher.Invoke appends synchronously on the UI thread, so lines keep the order of the
        /// calls. Each line gets the current local time, a space, the message and a newline.
        /// </summary>
        private void LogMsg(string msg)
        {
            if (this.Dispatcher.CheckAccess())
            {
                this.tb_log.Text += DateTime.Now.ToString() + " " + msg + Environment.NewLine;
                this.tb_log.ScrollToEnd();
            }
            else
            {
                // This thread does not have access
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.tb_log.Text += DateTime.Now.ToString() + " " + msg + Environment.NewLine;
                    this.tb_log.ScrollToEnd();

                }), System.Windows.Threading.DispatcherPriority.Normal, null);
            }
            // The file copy is written on the calling thread after the box is updated, with its
            // own timestamp, which can differ slightly from the one shown.
            m_logger.writeLine(DateTime.Now.ToString() + " " + msg);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            checkInstalledVersion();
        }

        /// <summary>
        /// Runs at load and again after every update run, and queries the installed version through
        /// whichever ServerUpdater is current.
        /// </summary>
        private void checkInstalledVersion()
        {
            var serverVersion = m_serverUpdater.GetInstalledServerVersion();
            if (serverVersion != null)
            {
                // if installed, allow a search
                this.btn_searchNewVersion.IsEnabled = true;
            }
            else
            {
                this.btn_searchNewVersion.IsEnabled = false;
            }
        }

        private void btn_searchNewVersion_Click(object sender, RoutedEventArgs e)
        {
            searchNewVersion();
        }

        /// <summary>
        /// Runs synchronously on the UI thread. A null result means there is no newer version, and
        /// the install button is then disabled so that an earlier result can't be installed.
        /// moreUpdates only adds a note that more updates will follow this one.
        /// </summary>
        private void searchNewVersion()
        {
            bool moreUpdates = false;
            var recommendedVersion = m_serverUpdater.DownloadServerVersionLookup(out moreUpdates);
            if (recommendedVersion == null)
            {
                LogMsg("Keine neue Version gefunden.");
                this.btn_installNewVersion.IsEnabled = false;
                return;
            }
            else
            {
                string msg = "Eine neue MoviNeo-Server-Version ist verfügbar(" + recommendedVersion.ToString() + ").";
                if (moreUpdates)
                {
                    msg += Environment.NewLine + "Nach einer Aktualisierung stehen Ihnen noch weitere Updates zur Verfügung.";
                }
                LogMsg(msg);
                this.btn_installNewVersion.IsEnabled = true;
            }
        }

        void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("Es ist ein unerwarteter Fehler aufgetreten." + Environment.NewLine + e.Exception.Message, MsgTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing during a run is refused, because the worker would still be changing the
            // database and the components.
            if (m_bwUpdate.IsBusy)
            {
                MessageBox.Show("Bitte warten Sie bis die Aktualisierung abgeschlossen ist.", MsgTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                e.Cancel = true;
                return;
            }

            // ask before closing
            var result = MessageBox.Show("Sind Sie sicher, dass Sie den MoviNeo Server-Updater beenden möchten?.", MsgTitle, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
                return;
            }
        }

        private void btn_installNewVersion_Click(object sender, RoutedEventArgs e)
        {
            installNewVersion();
        }

        private void btn_copyToCLipboard_Click(object sender, RoutedEventArgs e)
        {
            // Copies the whole log text, every line with its timestamp.
            Clipboard.SetDataObject(this.tb_log.Text);
        }

        private void installNewVersion()
        {
            // Frage an den Kunden, ob er sicher ist, dass ein Update jetzt durchgeführt werden soll.
            var abortResult = MessageBox.Show("Achtung!" + Environment.NewLine + Environment.NewLine +
                "Bitte stellen Sie sicher, dass keine MoviNeo-Clients angemeldet sind." + Environment.NewLine +
                "Ein Server-Update im laufenden Betrieb kann zu Datenverlusten und Systeminkonstistenzen führen." + Environment.NewLine + Environment.NewLine +
                "Möchten Sie mit dem Server-Update fortfahren?",
                MsgTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation,
                MessageBoxResult.No);
            // falls nein, abbrechen.
            if (abortResult == MessageBoxResult.No)
            {
                LogMsg("Das MoviNeo Server-Update wurde vom Benutzer abgebrochen.");
                return;
            }
            // falls ja, fortfahren.
            else
            {
                // Keeps a second click from starting another run while one is still in progress.
                if (!m_bwUpdate.IsBusy)
                {
                    LogMsg("Das MoviNeo Server-Update wird gestartet...");
                    m_bwUpdate.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread, so every control access goes through Dispatcher.Invoke. The
        /// steps run strictly in order, and each failure throws and skips all later steps. That
        /// exception arrives as e.Error in RunWorkerCompleted.
        /// </summary>
        void m_bwUpdate_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Both buttons are disabled for the run. Only the search button is enabled again
                // in finally, so installing again needs a new search.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.btn_dbFailsafe.Visibility = System.Windows.Visibility.Hidden;
                    this.btn_installNewVersion.IsEnabled =
                    this.btn_searchNewVersion.IsEnabled = false;
                    this.pg_progress.IsIndeterminate = true;
                }), System.Windows.Threading.DispatcherPriority.Normal, null);

                // ---- Download ----
                bool hashOk = false;
                // The out flag separates a failed transfer from a file that arrived but failed the
                // hash check. Either case stops the run before anything is unpacked.
                if (!m_serverUpdater.DownloadRecommendedVersion(out hashOk))
                {
                    throw new Exception("Download der neuen Version ist fehlgeschlagen.");
                }
                if (!hashOk)
                {
                    throw new Exception("Überprüfung der Datei ist fehlgeschlagen.");
                }

                // ---- Entpacken ----
                if (!m_serverUpdater.UnzipRecommendedVersion())
                {
                    throw new Exception("Entpacken der Datei ist fehlgeschlagen.");
                }
                
                // --- DB-Root überprüfung ---
                bool dbRootOk = false;
                // The dialog needs the UI thread. Invoke blocks the worker until the dialog
                // closes, so dbRootOk is set before it is read. ShowDialog returns bool?, and only
                // an explicit true counts; closing the dialog gives false and aborts the run.
                Dispatcher.Invoke(new Action(() =>
                {
                    var dlg = new EnterValidDbRoot(m_serverUpdater);
                    var result = dlg.ShowDialog();
                    if(result.HasValue && result.Value)
                    {
                        dbRootOk = true;
                    }
                }), System.Windows.Threading.DispatcherPriority.Normal, null);
                if(!dbRootOk)
                {
                    throw new Exception("Überprüfung der Datei ist fehlgeschlagen.");
                }

                // ---- DB-Sicherung ----
                LogMsg("Datenbank wird gesichert...");
                // The backup must succeed before the database is touched. Its path stays available
                // as BackupFile for the failure message below.
                if (!m_serverUpdater.BackupDB())
                {
                    throw new Exception("Sicherung der Datenbank ist fehlgeschlagen.");
                }

                // ---- DB-Update ----
                LogMsg("Datenbank wird aktualisiert...");
                if (!m_serverUpdater.UpdateDB())
                {
                    throw new Exception("Aktualisierung der Datenbank ist fehlgeschlagen.");
                }

                // ---- services stoppen ----
                m_serverUpdater.KillEmAll();

                // ---- MSI-Installation ----
                LogMsg("Softwarekomponenten werden aktualisiert...");
                // Components are installed only after the database update. A failure here
                // therefore leaves an updated database with the old components, which is why the
                // user is pointed to the backup.
                if (!m_serverUpdater.InstallMsi())
                {
                    // BackupFile is read here, before RunWorkerCompleted replaces the
                    // ServerUpdater instance that holds the path.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        string msg = "Die Aktualisierung der Softwarekomponenten war NICHT erfolgreich!" + Environment.NewLine + Environment.NewLine +
                                    "Bitte stellen Sie die Datenbank aus dem eben erstellen Backup wieder her." + Environment.NewLine +
                                    "Die Backup-Datei finden Sie unter:" + Environment.NewLine + Environment.NewLine +
                                    m_serverUpdater.BackupFile;
                        MessageBox.Show(msg, MsgTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                        LogMsg(msg);
                    }), System.Windows.Threading.DispatcherPriority.Normal, null);
                    throw new Exception("Aktualisierung der Softwarekomponenten ist fehlgeschlagen.");
                }
                else
                {
                    string msg = "Die Aktualisierung des MoviNeo-Servers wurde erfolgreich abgeschlossen." + Environment.NewLine + Environment.NewLine +
                        "Bitte überprüfen Sie im MoviNeo-Servermananger, ob die Dienste" + Environment.NewLine +
                        "- Server-Dienst und" + Environment.NewLine +
                        "- Update-Dienst laufen." + Environment.NewLine;
                    // The success box is shown from the worker thread and blocks it until
                    // dismissed. The finally block and the completion log both wait for the user.
                    MessageBox.Show(msg, MsgTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    LogMsg(msg);
                }
            }
            finally
            {
                // Runs on success and on failure, so the progress bar always stops and a new
                // search is always possible.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.btn_searchNewVersion.IsEnabled = true;
                    this.pg_progress.IsIndeterminate = false;
                }), System.Windows.Threading.DispatcherPriority.Normal, null);
            }
        }

        /// <summary>
        /// Raised on the UI thread after DoWork ends. An exception thrown in DoWork arrives here as
        /// e.Error, and its message is logged.
        /// </summary>
        void m_bwUpdate_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                LogMsg("Server-Update fehlgeschlagen: " + e.Error.Message);
            }
            else
            {
                LogMsg("Server-Update erfolgreich." + Environment.NewLine);
            }

            // A fresh ServerUpdater drops the state of the finished run. Its log event must be
            // subscribed again, or its messages would not reach the log.
            m_serverUpdater = new ServerUpdater();
            m_serverUpdater.LogMsgEvent += new ServerUpdater.LogMsgHandler(m_serverUpdater_LogMsgEvent);
            checkInstalledVersion();
        }
    }
}
