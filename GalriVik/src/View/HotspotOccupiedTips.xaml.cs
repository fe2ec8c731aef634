/*
 * A tip window that closes itself ten seconds after it is created unless the user drags it or
 * closes it first. IsDialogShow is true from construction until either close path runs, so callers
 * can tell whether the tip is still up.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Timers;

namespace GalriVik.View
{
    /// <summary>
    /// HotspotOccupiedTips.xaml 的交互逻辑
    /// </summary>
    public partial class HotspotOccupiedTips : Window
    {
        public bool IsDialogShow = false;
        /// <summary>
        /// Elapsed fires on a thread-pool thread, hence the dispatcher hop in OnTimeout.
        /// </summary>
        Timer closeTimer = new Timer(10 * 1000);
        public HotspotOccupiedTips()
        {
            InitializeComponent();
            closeTimer.Elapsed += new ElapsedEventHandler(OnTimeout);//到达时间的时候执行事件；   
            closeTimer.AutoReset = false;   //设置是执行一次（false）还是一直执行(true)；   
            closeTimer.Enabled = true;     //是否执行System.Timers.Timer.Elapsed事件；   
            closeTimer.Start();  
            IsDialogShow = true;
        }
        private void OnTimeout(object source, ElapsedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                IsDialogShow = false;
                this.Close();
            }));
        }
        private void OnDragMoveWindow(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
            // DragMove returns after the mouse button is released; disposing the timer then keeps
            // a moved tip on screen until it is closed by hand.
            closeTimer.Close();
        }

        private void OnCloseWindow(object sender, MouseButtonEventArgs e)
        {
            IsDialogShow = false;
            closeTimer.Close();
            this.Close();
        }
    }
}
