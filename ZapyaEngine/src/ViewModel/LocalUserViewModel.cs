/*
 * Exposes the local user's display name, hotspot password and avatar bytes as one shared, bindable
 * instance built by the static constructor. The name lives in the profile object fetched once at
 * construction and is also written to preferences. The password is cached in a field and saved to
 * preferences. The avatar starts as the decoded default avatar and is held only in memory. Each
 * setter stores its value first, then raises PropertyChanged with its property name.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;

using ZapyaUtilities;
using ZapyaUtilities.PreferenceManager;


namespace ZapyaEngine.ViewModel
{
    public class LocalUserViewModel : INotifyPropertyChanged
    {
        #region    Event
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion        

        #region    Property
        public static LocalUserViewModel Instance
        {
            get { return instance;}
            private set { instance = value;}        
        }     

        public string UserName
        {
            get
            {
                // The profile holds the raw name the setter stored.
                return userProfile.DisplayName;
            }
            set
            {
                userProfile.DisplayName = value;
                //we have a characters limit that is different from 6.2 encoded version 
                PreferenceManager.SetLocalUserName(value);
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("UserName"));
            }
        }

        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                // The getter returns this cached value, so preferences are read for the password
                // only once, in the constructor.
                _password = value;
                PreferenceManager.SetHotspotPass(value);
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Password"));
            }
        }

        public byte[] AvatarData
        {
            get
            {
                return _avatar;
            }
            set
            {
                // The avatar is not persisted, so a changed avatar lasts only as long as this
                // instance.
                _avatar = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("AvatarData"));
            }
        }
        #endregion

        #region Constructor and Destructor
        static LocalUserViewModel()
        {
            instance = new LocalUserViewModel();
        }

        //Construct the view model
        private LocalUserViewModel()
        {
            userProfile = DmUserProfileManager.Instance.GetMe();
            _password = PreferenceManager.GetHotspotPass();
            // FromBase64String throws on a null or malformed string; here that would fail the
            // type's initialization and leave Instance unusable.
            byte[] avatarBytes = Convert.FromBase64String(AvatarManager.Instance.DefaultLocalAvatar);
            _avatar = avatarBytes;
        }
        #endregion

        #region    Members
        private static LocalUserViewModel instance;
        private DmUserProfile userProfile;
        private string _password;
        private byte[] _avatar;
        #endregion
    }
}
