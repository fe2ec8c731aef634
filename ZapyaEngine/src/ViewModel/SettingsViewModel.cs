/*
 * Gives access to a single SettingsViewModel created by the static constructor; with a private,
 * empty constructor and no other members, Instance is its only use.
 */
namespace ZapyaEngine.ViewModel
{
    class SettingsViewModel
    {
        #region Instance

        public static SettingsViewModel Instance
        {
            get { return instance; }
            private set { instance = value; }
        }

        #endregion

        #region Constructor and Destructor

        static SettingsViewModel()
        {
            instance = new SettingsViewModel();
        }

        private SettingsViewModel()
        {
        }

        #endregion

        #region Members

        private static SettingsViewModel instance;

        #endregion
    }
}
