/*
 * Shows a notice near the bottom-right of the screen work area and closes it after five seconds or
 * from a mouse-button handler. The constructor starts a System.Timers.Timer, whose Elapsed handler
 * hands the close to the window's Dispatcher. Errors while placing or closing are logged, not
 * thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalriVik.View.Components.ToastMessage
{
    /// <summary>
    /// ToastMessage.xaml 的交互逻辑
    /// </summary>
    public partial class ToastMessage : Window
    {
        public System.Timers.Timer tm = null;
        public ToastMessage( string strnotice)
        {
            InitializeComponent();
            this.tb_body.Text = strnotice;
            this.tm = new System.Timers.Timer();
            this.tm.Interval = 5000;
            this.tm.Elapsed += Tm_Elapsed;
            this.tm.Start();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Hidden while it is resized and moved, then shown again at the new position.
                this.Hide();
                double workAreaWidth = System.Windows.SystemParameters.WorkArea.Width;
                double workAreaHeight = System.Windows.SystemParameters.WorkArea.Height;
                // Text 40 high gives 104, which the floor raises to 160.
                this.Height = 64 + this.tb_body.ActualHeight;
                if (Height < 160)
                {
                    Height = 160;
                }
                // Treats the window as 226 wide, leaving an 8-pixel margin from the right and
                // bottom edges.
                this.Left = workAreaWidth - 226 - 8;
                this.Top = workAreaHeight - Height - 8;
                this.Show();
            }catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }         
        }

        private void Tm_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopped first so no further Elapsed event queues another close.
            this.tm.Stop();
            this.Dispatcher.BeginInvoke(new Action(() => {
                try
                {
                    this.Close();
                }
                catch(Exception ex)
                {
                    loggers.loger.Instance.Error(ex.Message);
                }
            }));

        }

        private void OnCloseWindow(object sender, MouseButtonEventArgs e)
        {
            // A manual close stops the timer, so it queues no later close.
            this.tm.Stop();
            try
            {
                this.Close();
            }catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }
    }
}
