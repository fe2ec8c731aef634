/*
 * Keeps one shared view model that mirrors the connection status and file transfer progress for
 * bound views. On first use, the static constructor builds the instance. Its constructor
 * subscribes a single handler to the PropertyChanged events of both the network manager and the
 * engine. When the matching property name arrives, that handler copies ConnectionStatus from the
 * engine or FileTransferProgress from the network manager. Each setter then raises this class's
 * own PropertyChanged, and progress is also kept as a percent string for display.
 */
using System;
using System.ComponentModel;
using System.Windows;

using ZapyaUtilities;


namespace ZapyaEngine.ViewModel
{  
    public class ConnectionStatusViewModel : INotifyPropertyChanged
    {
        #region    Event
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region    Property

        public static ConnectionStatusViewModel Instance
        {
            get { return instance; }
            private set { instance = value; }
        }

        public string ConnectionStatus
        {
            get
            {
                return connectionStatus;
            }

            set
            {
                connectionStatus = value;
                NotifyPropertyChanged("ConnectionStatus");
            }
        }

        //Global control content
        public int FileTransferProgress
        {
            get
            {
                return fileTransferProgress;
            }

            set
            {
                fileTransferProgress = value;
                // The text is refreshed before the numeric notification is raised. For a value of
                // 42, listeners first see StrFileTransferProg become "42%", then
                // FileTransferProgress.
                StrFileTransferProg = String.Format("{0}%", fileTransferProgress);
                NotifyPropertyChanged("FileTransferProgress");
            }
        }

        public string StrFileTransferProg
        {
            get 
            {
                return strFileTransferProg;
            }

            set 
            {
                strFileTransferProg = value;
                NotifyPropertyChanged("StrFileTransferProg");
            }
        }
        #endregion

        #region   Constructor and Destructor
        static ConnectionStatusViewModel()
        {
            instance = new ConnectionStatusViewModel();
        }

        //Construct the view model
        private ConnectionStatusViewModel()
        {
            //setup OnPropertyChanged event handler
            NetworkManager.Instance.PropertyChanged +=
                new PropertyChangedEventHandler(OnPropertyChanged);

            Engine.Instance.PropertyChanged +=
                new PropertyChangedEventHandler(OnPropertyChanged);

            // The fields are set directly, so no notification fires here; connectionStatus stays
            // null until the engine reports a ConnectionStatus change.
            fileTransferProgress = 0;
            strFileTransferProg = "0%";
            
        }
        #endregion

        #region   Event Handlers
        //Event handler for Presentation Model's PropertyChanged event
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //Note that the Presentation Model's property name must match the View Model's property name.
            if (e.PropertyName == "ConnectionStatus")
            {
                // The sender is not checked: a ConnectionStatus change from either source is
                // always read from the engine, and any other property name is ignored.
                this.ConnectionStatus = Engine.Instance.ConnectionStatus;
            }
            else if (e.PropertyName == "FileTransferProgress")
            {
                this.FileTransferProgress = NetworkManager.Instance.FileTransferProgress;               
            }            
        }
        #endregion

        #region    Methods

        private void NotifyPropertyChanged(String property)
        {
            // With no subscribers the event is null, and nothing is raised.
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }


        #endregion
        
        #region    Members
        private static ConnectionStatusViewModel instance;
       
        private string connectionStatus;

        //Global control content
        private int fileTransferProgress;

        private string strFileTransferProg;
        #endregion
    }
}
