/*
 * Shows rotating advert banners in a WPF control. A thread-pool thread fetches the advert list
 * from EventApi and downloads each entry's thumbnail into imageDic, keyed by banner id, and then
 * Begin is marshalled to the UI thread. Each cycle, ResetStory puts image1 in view and image2 at
 * its start offset and loads the current and next entries into them. BeginStory then runs the
 * storyboard that StoryType selects, and its Completed handler calls ResetStory and BeginStory
 * again, so the rotation continues only while there are at least two entries. Clicking image1
 * opens the current entry's link if it is an absolute http or https URI, and reports the click.
 */
using loggers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZapyaUtilities;
using ZapyaUtilities.ApiClient;

namespace GalriVik.View.Components
{
    public partial class AdvertPicControl : UserControl
    {
        /// <summary>
        /// InitializeComponent must run before RefreshAd, because SetDefaultImage writes to image1
        /// and image2, which the XAML creates.
        /// </summary>
        public AdvertPicControl()
        {
            this.InitializeComponent();
            this.RefreshAd();
        }

        /// <summary>
        /// Shows the default image at once, then discards the old entries and bitmaps before
        /// loading new ones in the background. isBegin is reset here, so Begin runs again for the new
        /// entries.
        /// </summary>
        public void RefreshAd()
        {
            loger.Instance.Debug("AdvertPicControl:refreshAd, set default image");
            this.SetDefaultImage();
            this.sourceList.Clear();
            this.imageDic.Clear();
            this.isBegin = false;
            this.GetAdSource();
        }

        /// <summary>
        /// The request and every image download run off the UI thread. Only Begin is sent back
        /// through Dispatcher.Invoke, because it touches the Image elements and the storyboards.
        /// Invoke blocks this worker until Begin returns.
        /// </summary>
        private void GetAdSource()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object obj)
            {
                try
                {
                    JArray jarray = EventApi.AddRequestAD();
                    if (jarray != null)
                    {
                        for (int i = 0; i < jarray.Count; i++)
                        {
                            // Each element is re-parsed from its JSON text, and SourceItem reads
                            // title, url, id and thumb from it. An id that cannot convert to long
                            // throws into the catch below, and the entries added before it stay in
                            // sourceList.
                            JObject obj2 = JObject.Parse(jarray[i].ToString());
                            SourceItem item = new SourceItem(obj2);
                            this.sourceList.Add(item);
                        }
                        // rollNum starts at the entry count. storyboard_Completed counts it down
                        // by one per finished transition and refills it at zero, so with 3 entries
                        // it goes 3, 2, 1, 0 and then back to 3.
                        this.rollNum = this.sourceList.Count;
                    }
                    loger.Instance.Debug("AdvertPicControl:get ad source, count:" + this.sourceList.Count);
                    // With no entries nothing more happens, and the default image set by RefreshAd
                    // stays shown.
                    if (this.sourceList.Count > 0)
                    {
                        this.GetAllImg();
                        this.Dispatcher.Invoke(new Action(delegate()
                        {
                            this.Begin();
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // A failed request or a malformed entry keeps the default image.
                    loger.Instance.Error(ex.Message);
                }
            });
        }

        /// <summary>
        /// Downloads thumbnails one at a time in list order. A failed download comes back as null
        /// and is skipped, so that entry gets no key in imageDic and ResetStory shows the default
        /// image for it. Entries that share a bannerId keep the last bitmap downloaded. Any other
        /// exception ends the loop, and the bitmaps stored so far are kept.
        /// </summary>
        private void GetAllImg()
        {
            try
            {
                if (this.sourceList.Count > 0)
                {
                    for (int i = 0; i < this.sourceList.Count; i++)
                    {
                        BitmapImage imgSource = this.GetImgSource(this.sourceList[i].iconUrl);
                        if (imgSource != null)
                        {
                            if (imgSource.CanFreeze)
                            {
                                // The bitmap is created on the worker thread, and freezing it lets
                                // the Image elements on the UI thread use it.
                                imgSource.Freeze();
                            }
                            this.imageDic[this.sourceList[i].bannerId] = imgSource;
                        }
                    }
                }
            }
            catch
            {
            }
            loger.Instance.Debug("AdvertPicControl:GetAllImg count:" + this.imageDic.Count);
        }

        /// <summary>
        /// Downloads the bytes synchronously into memory and decodes them into a BitmapImage. On
        /// any exception it logs the message and returns null.
        /// </summary>
        private BitmapImage GetImgSource(string iconUrl)
        {
            BitmapImage result;
            try
            {
                using (WebClient webClient = new WebClient())
                using (MemoryStream memoryStream = new MemoryStream(webClient.DownloadData(iconUrl)))
                {
                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    // OnLoad decodes the whole image during EndInit, so the bitmap stays usable
                    // after the using block disposes the MemoryStream.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.StreamSource = memoryStream;
                    bitmapImage.EndInit();
                    result = bitmapImage;
                }
            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Both images get the same resource image, so either side of a transition shows it. The
        /// resource link becomes the click target. The ZapyaAdimgurl resource must exist as a
        /// string, because new Uri throws on null.
        /// </summary>
        private void SetDefaultImage()
        {
            this.image1.Source = new BitmapImage(new Uri(Application.Current.TryFindResource("ZapyaAdimgurl") as string, UriKind.RelativeOrAbsolute));
            this.currentBannerUrl = (Application.Current.TryFindResource("ZapyaAdLink") as string);
            this.image2.Source = new BitmapImage(new Uri(Application.Current.TryFindResource("ZapyaAdimgurl") as string, UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Seconds the current image stays still before a transition starts; the default is 120.
        /// CreateKeyFrameAnimation reads it only when a storyboard is first built, so a change
        /// after that has no effect on the cached storyboards.
        /// </summary>
        public double TimeHold
        {
            get
            {
                return (double)GetValue(TimeHoldProperty);
            }
            set
            {
                SetValue(TimeHoldProperty, value);
            }
        }

        /// <summary>
        /// Seconds a transition lasts; the default is 1. Like TimeHold, it is fixed into each
        /// storyboard when that storyboard is first built.
        /// </summary>
        public double TimeChange
        {
            get
            {
                return (double)GetValue(TimeChangeProperty);
            }
            set
            {
                SetValue(TimeChangeProperty, value);
            }
        }

        /// <summary>
        /// Read on every ResetStory and BeginStory call, so it selects both the start positions and
        /// the storyboard for each cycle.
        /// </summary>
        public StoryTypes StoryType
        {
            get
            {
                return (StoryTypes)GetValue(StoryTypeProperty);
            }
            set
            {
                SetValue(StoryTypeProperty, value);
            }
        }

        /// <summary>
        /// Uses canvas_board.Width rather than ActualWidth, so the canvas needs an explicit Width.
        /// If Width is unset, the value is NaN and so are the offsets built from it.
        /// </summary>
        public double width
        {
            get
            {
                return this.canvas_board.Width;
            }
        }

        public double height
        {
            get
            {
                return this.canvas_board.Height;
            }
        }

        /// <summary>
        /// Built on first access and then reused. image1 moves from 0 to -width while image2 moves
        /// from width to 0, so the next entry slides in from the right. The distances are fixed at
        /// build time.
        /// </summary>
        public Storyboard storyboard_RightToLeft
        {
            get
            {
                if (this._storyboard_RightToLeft == null)
                {
                    this._storyboard_RightToLeft = new Storyboard();
                    this._storyboard_RightToLeft.Children.Add(this.CreateKeyFrameAnimation(0.0, -this.width, this.image1, new PropertyPath("(Canvas.Left)")));
                    this._storyboard_RightToLeft.Children.Add(this.CreateKeyFrameAnimation(this.width, 0.0, this.image2, new PropertyPath("(Canvas.Left)")));
                    // Stop returns Canvas.Left to the base values that ResetStory set. Completed
                    // then calls ResetStory, which loads image2's entry into image1 at 0, so the
                    // swap is not visible.
                    this._storyboard_RightToLeft.FillBehavior = FillBehavior.Stop;
                    this._storyboard_RightToLeft.Completed += this.storyboard_Completed;
                }
                return this._storyboard_RightToLeft;
            }
        }

        /// <summary>
        /// Mirrors the right-to-left storyboard: image1 moves from 0 to width and image2 moves from
        /// -width to 0.
        /// </summary>
        public Storyboard storyboard_LeftToRight
        {
            get
            {
                if (this._storyboard_LeftToRight == null)
                {
                    this._storyboard_LeftToRight = new Storyboard();
                    this._storyboard_LeftToRight.Children.Add(this.CreateKeyFrameAnimation(0.0, this.width, this.image1, new PropertyPath("(Canvas.Left)")));
                    this._storyboard_LeftToRight.Children.Add(this.CreateKeyFrameAnimation(-this.width, 0.0, this.image2, new PropertyPath("(Canvas.Left)")));
                    this._storyboard_LeftToRight.FillBehavior = FillBehavior.Stop;
                    this._storyboard_LeftToRight.Completed += this.storyboard_Completed;
                }
                return this._storyboard_LeftToRight;
            }
        }

        /// <summary>
        /// Animates Canvas.Top instead: image1 moves down from 0 to height and image2 comes in from
        /// -height.
        /// </summary>
        public Storyboard storyboard_TopToBottom
        {
            get
            {
                if (this._storyboard_TopToBottom == null)
                {
                    this._storyboard_TopToBottom = new Storyboard();
                    this._storyboard_TopToBottom.Children.Add(this.CreateKeyFrameAnimation(0.0, this.height, this.image1, new PropertyPath("(Canvas.Top)")));
                    this._storyboard_TopToBottom.Children.Add(this.CreateKeyFrameAnimation(-this.height, 0.0, this.image2, new PropertyPath("(Canvas.Top)")));
                    this._storyboard_TopToBottom.FillBehavior = FillBehavior.Stop;
                    this._storyboard_TopToBottom.Completed += this.storyboard_Completed;
                }
                return this._storyboard_TopToBottom;
            }
        }

        /// <summary>
        /// image1 moves up from 0 to -height while image2 rises from height to 0.
        /// </summary>
        public Storyboard storyboard_BottomToTop
        {
            get
            {
                if (this._storyboard_BottomToTop == null)
                {
                    this._storyboard_BottomToTop = new Storyboard();
                    this._storyboard_BottomToTop.Children.Add(this.CreateKeyFrameAnimation(0.0, -this.height, this.image1, new PropertyPath("(Canvas.Top)")));
                    this._storyboard_BottomToTop.Children.Add(this.CreateKeyFrameAnimation(this.height, 0.0, this.image2, new PropertyPath("(Canvas.Top)")));
                    this._storyboard_BottomToTop.FillBehavior = FillBehavior.Stop;
                    this._storyboard_BottomToTop.Completed += this.storyboard_Completed;
                }
                return this._storyboard_BottomToTop;
            }
        }

        /// <summary>
        /// Only image2 is animated, fading from 0 to 1 in front of image1. ResetStory sets its
        /// opacity back to 0 before each cycle.
        /// </summary>
        public Storyboard storyboard_Opacity
        {
            get
            {
                if (this._storyboard_Opacity == null)
                {
                    this._storyboard_Opacity = new Storyboard();
                    this._storyboard_Opacity.Children.Add(this.CreateKeyFrameAnimation(0.0, 1.0, this.image2, new PropertyPath("(Image.Opacity)")));
                    this._storyboard_Opacity.FillBehavior = FillBehavior.Stop;
                    this._storyboard_Opacity.Completed += this.storyboard_Completed;
                }
                return this._storyboard_Opacity;
            }
        }

        /// <summary>
        /// The first linear key frame runs from the base value to from over 0 to TimeHold seconds.
        /// ResetStory sets the base value equal to from, so this part is a hold. The second frame
        /// reaches to at TimeHold + TimeChange. With the defaults, each cycle holds for 120 s and
        /// moves for 1 s, 121 s in total.
        /// </summary>
        private DoubleAnimationUsingKeyFrames CreateKeyFrameAnimation(double from, double to, DependencyObject obj, PropertyPath path)
        {
            DoubleAnimationUsingKeyFrames doubleAnimationUsingKeyFrames = new DoubleAnimationUsingKeyFrames();
            LinearDoubleKeyFrame item = new LinearDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(this.TimeHold)));
            LinearDoubleKeyFrame item2 = new LinearDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(this.TimeHold + this.TimeChange)));
            doubleAnimationUsingKeyFrames.KeyFrames.Add(item);
            doubleAnimationUsingKeyFrames.KeyFrames.Add(item2);
            Storyboard.SetTarget(doubleAnimationUsingKeyFrames, obj);
            Storyboard.SetTargetProperty(doubleAnimationUsingKeyFrames, path);
            return doubleAnimationUsingKeyFrames;
        }

        /// <summary>
        /// Once a transition ends, the entry that was in image2 becomes current, because ResetStory
        /// moves n_index forward. The loop restarts only if there is more than one entry.
        /// </summary>
        private void storyboard_Completed(object sender, EventArgs e)
        {
            loger.Instance.Debug("AdvertPicControl:storyboard_Completed, rollnum" + this.rollNum);
            this.rollNum--;
            if (this.rollNum <= 0)
            {
                this.rollNum = this.sourceList.Count;
            }
            this.ResetStory();
            if (this.sourceList.Count > 1)
            {
                this.BeginStory();
            }
        }

        /// <summary>
        /// isBegin keeps repeated calls from starting a second loop alongside the first, and
        /// RefreshAd clears it. With one entry, ResetStory shows that entry and no animation
        /// starts.
        /// </summary>
        public void Begin()
        {
            if (!this.isBegin)
            {
                loger.Instance.Debug("AdvertPicControl:Begin:" + this.imageDic.Count);
                this.isBegin = true;
                this.ResetStory();
                if (this.sourceList.Count > 1)
                {
                    this.BeginStory();
                }
            }
        }

        /// <summary>
        /// The property getter builds the chosen storyboard at this point if it does not exist yet.
        /// The default branch covers values not listed in StoryTypes, including 0.
        /// </summary>
        private void BeginStory()
        {
            loger.Instance.Debug("AdvertPicControl:BeginStory, rollnum" + this.rollNum);
            switch (this.StoryType)
            {
            case StoryTypes.RightToLeft:
                this.storyboard_RightToLeft.Begin();
                return;
            case StoryTypes.LeftToRight:
                this.storyboard_LeftToRight.Begin();
                return;
            case StoryTypes.TopToBottom:
                this.storyboard_TopToBottom.Begin();
                return;
            case StoryTypes.BottomToTop:
                this.storyboard_BottomToTop.Begin();
                return;
            case StoryTypes.Opacity:
                this.storyboard_Opacity.Begin();
                return;
            default:
                this.storyboard_RightToLeft.Begin();
                return;
            }
        }

        /// <summary>
        /// Puts image1 in view and image2 at the animation's start point, then loads the current
        /// entry into image1 and the next into image2. The default branch covers RightToLeft and
        /// any unlisted value, matching BeginStory's default.
        /// </summary>
        private void ResetStory()
        {
            loger.Instance.Debug("AdvertPicControl:Begin:" + this.imageDic.Count);
            switch (this.StoryType)
            {
            default:
                this.image1.SetValue(Canvas.LeftProperty, 0.0);
                this.image2.SetValue(Canvas.LeftProperty, this.width);
                break;
            case StoryTypes.LeftToRight:
                this.image1.SetValue(Canvas.LeftProperty, 0.0);
                this.image2.SetValue(Canvas.LeftProperty, -this.width);
                break;
            case StoryTypes.TopToBottom:
                this.image1.SetValue(Canvas.TopProperty, 0.0);
                this.image2.SetValue(Canvas.TopProperty, -this.height);
                break;
            case StoryTypes.BottomToTop:
                this.image1.SetValue(Canvas.TopProperty, 0.0);
                this.image2.SetValue(Canvas.TopProperty, this.height);
                break;
            case StoryTypes.Opacity:
                this.image2.SetValue(UIElement.OpacityProperty, 0.0);
                break;
            }
            if (this.sourceList.Count > 0)
            {
                try
                {
                    // The post-increment makes index the current entry and index2 the next one,
                    // both taken modulo the count. With 3 entries, successive calls give (0,1),
                    // (1,2), (2,0).
                    int index = this.n_index++ % this.sourceList.Count;
                    this.rollIndex = index;
                    int index2 = this.n_index % this.sourceList.Count;
                    SourceItem sourceItem = this.sourceList[index];
                    this.currentBannerID = sourceItem.bannerId;
                    this.currentBannerTitle = sourceItem.bannerTitle;
                    this.currentBannerUrl = sourceItem.bannerUrl;
                    BitmapImage source;
                    // If the entry has no downloaded bitmap, the default image and link are used
                    // and the id is set to 0, so a click on it is not reported.
                    if (!this.imageDic.TryGetValue(this.currentBannerID, out source))
                    {
                        source = new BitmapImage(new Uri(Application.Current.TryFindResource("ZapyaAdimgurl") as string, UriKind.RelativeOrAbsolute));
                        this.currentBannerUrl = (Application.Current.TryFindResource("ZapyaAdLink") as string);
                        this.currentBannerTitle = "";
                        this.currentBannerID = 0L;
                    }
                    this.image1.Source = source;
                    BitmapImage source2;
                    // If the next entry has no bitmap, only image2's picture changes to the
                    // default; the current banner fields stay as they are.
                    if (!this.imageDic.TryGetValue(this.sourceList[index2].bannerId, out source2))
                    {
                        source2 = new BitmapImage(new Uri(Application.Current.TryFindResource("ZapyaAdimgurl") as string, UriKind.RelativeOrAbsolute));
                    }
                    this.image2.Source = source2;
                    // Runs every time an entry is loaded, including with id 0 when the default
                    // image stands in.
                    EventApi.AddClickActionAsync(4101, this.currentBannerID, this.currentBannerTitle);
                }
                catch (Exception ex)
                {
                    loger.Instance.Error(string.Format("获取后台bannner图片失败{0}", ex.Message));
                }
                return;
            }
            // With no entries, the default image and link are restored.
            this.SetDefaultImage();
            this.currentBannerUrl = (Application.Current.TryFindResource("ZapyaAdLink") as string);
        }

        private void image2_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Process.Start hands the URL to the shell, and only an absolute http or https URI reaches
        /// it. The click is reported only when a real entry is shown, meaning its id is not 0.
        /// </summary>
        private void image1_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Uri bannerUri;
            if (Uri.TryCreate(this.currentBannerUrl, UriKind.Absolute, out bannerUri) && (bannerUri.Scheme == Uri.UriSchemeHttp || bannerUri.Scheme == Uri.UriSchemeHttps))
            {
                System.Diagnostics.Process.Start(this.currentBannerUrl);
            }
            if (this.currentBannerID != 0L)
            {
                EventApi.AddClickActionAsync(4100, this.currentBannerID, this.currentBannerTitle);
            }
        }

        private Storyboard _storyboard_RightToLeft;

        private Storyboard _storyboard_LeftToRight;

        private Storyboard _storyboard_TopToBottom;

        private Storyboard _storyboard_BottomToTop;

        private Storyboard _storyboard_Opacity;

        public static readonly DependencyProperty TimeHoldProperty = DependencyProperty.Register("TimeHold", typeof(double), typeof(AdvertPicControl), new PropertyMetadata(120.0));
        public static readonly DependencyProperty TimeChangeProperty = DependencyProperty.Register("TimeChange", typeof(double), typeof(AdvertPicControl), new PropertyMetadata(1.0));
        public static readonly DependencyProperty StoryTypeProperty = DependencyProperty.Register("StoryType", typeof(StoryTypes), typeof(AdvertPicControl), new PropertyMetadata(StoryTypes.RightToLeft));
        private int rollIndex = 0;
        private List<SourceItem> sourceList = new List<SourceItem>();
        /// <summary>
        /// Holds frozen thumbnails keyed by bannerId. Entries missing from it fall back to the
        /// default image.
        /// </summary>
        private Dictionary<long, BitmapImage> imageDic = new Dictionary<long, BitmapImage>();
        /// <summary>
        /// Counts up by one on each ResetStory call that has entries; its value modulo the entry
        /// count selects the current entry.
        /// </summary>
        private int n_index = 0;
        private string currentBannerUrl = "";
        private string currentBannerTitle = "";
        private long currentBannerID = 0L;
        public bool isBegin = false;
        public int rollNum = 0;

        /// <summary>
        /// Maps the JSON keys title, url, id and thumb of one advert entry to fields.
        /// </summary>
        private class SourceItem
        {
            public SourceItem(JObject obj)
            {
                this.bannerTitle = (string)obj["title"];
                this.bannerUrl = (string)obj["url"];
                this.bannerId = (long)obj["id"];
                this.iconUrl = (string)obj["thumb"];
            }

            public string bannerTitle;

            public string bannerUrl;

            public long bannerId;

            public string iconUrl;
        }

        /// <summary>
        /// The values start at 1, so default(StoryTypes), which is 0, matches no member and falls
        /// into the RightToLeft default branches.
        /// </summary>
        public enum StoryTypes
        {
            RightToLeft = 1,
            LeftToRight,
            TopToBottom,
            BottomToTop,
            Opacity
        }
    }
}
