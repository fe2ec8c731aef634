/*
 * Singleton view model exposing resource lists to the UI: apps, pictures, media, common files and
 * history. Each getter returns ResourcesManager's list directly. Each setter raises
 * PropertyChanged with the matching property name, after which a bound view reads again through
 * the getter and gets the manager's current list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ZapyaUtilities;

namespace ZapyaEngine.ViewModel
{
    /// <summary>
    /// The ViewModel for the browse resource view.
    /// </summary>
	public class BrowseResourcesViewModel : INotifyPropertyChanged
	{
		private List<ResourceItem> apps;
		private List<ResourceItem> pictures;
		private List<ResourceItem> media;
		private List<ResourceItem> commonFiles;
		private List<ResourceItem> history;

    	// Declare the event
		public event PropertyChangedEventHandler PropertyChanged; 

		/// <summary>
		/// Created eagerly with the type; the private setter on Instance is the only other way to
		/// replace it.
		/// </summary>
		private static BrowseResourcesViewModel instance = new BrowseResourcesViewModel();

    	public static BrowseResourcesViewModel Instance {
    		get { return instance; }
            private set { instance = value; }
    	}


		public List<ResourceItem> Apps
		{
            get { return ResourcesManager.Instance.Apps; }
			set 
			{
				apps = value;
				NotifyPropertyChanged("Apps");
			}
		}

		public List<ResourceItem> Pictures
		{
			get { return ResourcesManager.Instance.Pictures; }
			set 
			{
				pictures = value;
				NotifyPropertyChanged("Pictures");
			}
		}

		public List<ResourceItem> Media
		{
			get { return ResourcesManager.Instance.Media; }
			set 
			{
				media = value;
				NotifyPropertyChanged("Media");
			}
		}

		public List<ResourceItem> CommonFiles
		{
			get { return ResourcesManager.Instance.CommonFiles; }
			set 
			{
				commonFiles = value;
				NotifyPropertyChanged("CommonFiles");
			}
		}

		public List<ResourceItem> History
		{
			get { return ResourcesManager.Instance.History; }
			set 
			{
				history = value;
				NotifyPropertyChanged("History");
			}
		}

		/// <summary>
		/// With no handler attached the notification is dropped; nothing is queued for handlers
		/// added later.
		/// </summary>
		private void NotifyPropertyChanged(String property)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			}	
		}
	}
}
