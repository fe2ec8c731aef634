using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GalriVik.View
{
    /// <summary>
    /// Interaction logic for CreatingHotspotView.xaml
    /// </summary>
    public partial class CreatingHotspotView : UserControl
    {
        private Image HotspotSetup;
        private List<BitmapImage> bmList;
        int count = 0;
        public CreatingHotspotView()
        {
            InitializeComponent();
            InitList();
            HotspotSetup = new Image();
            HotspotSetup.Width = 200;
            HotspotSetup.Height = 100;
            Carrier.Children.Add(HotspotSetup);
            DispatcherTimer dt = new DispatcherTimer();
            dt.Tick += new EventHandler(dispatcherTimer_Tick);
            // The image stays blank until the first tick 500 ms in, then cycles frames 1, 2, 3
            // every 500 ms. The timer stops while the view is unloaded and starts again when it
            // is loaded.
            dt.Interval = TimeSpan.FromMilliseconds(500);
            dt.Start();
            this.Loaded += (sender, e) => dt.Start();
            this.Unloaded += (sender, e) => dt.Stop();
        }

        private void InitList()
        {
            bmList = new List<BitmapImage>();
            for (int i = 1; i <= 3; i++)
            {
                BitmapImage bm = new BitmapImage(new Uri("..\\Resource\\zapya_data_hotspot_setup_0" + i + ".png", UriKind.Relative));
                bmList.Add(bm);
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            HotspotSetup.Source = bmList[count];
            // Wraps after index 2 to match the three frames loaded in InitList; changing the frame
            // count means changing both.
            count = count == 2 ? 0 : count + 1;
        }
    }
}
