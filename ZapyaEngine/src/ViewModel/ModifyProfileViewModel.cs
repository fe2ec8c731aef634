/*
 * Provides one shared ModifyProfileViewModel through Instance. The static constructor creates it
 * when the type is first used, and the private constructor stops other code from making more; it
 * holds no state.
 */
namespace ZapyaEngine.ViewModel
{
    class ModifyProfileViewModel
    {
        #region Instance

        public static ModifyProfileViewModel Instance
        {
            get { return instance; }
            private set { instance = value; }
        }

        #endregion

        #region Constructor and Destructor

        static ModifyProfileViewModel ()
        {
            instance = new ModifyProfileViewModel();
        }

        private ModifyProfileViewModel()
        {
        }

        #endregion

        #region Members

        private static ModifyProfileViewModel instance;

        #endregion
    }
}
