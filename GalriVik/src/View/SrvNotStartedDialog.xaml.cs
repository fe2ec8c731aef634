/*
 * Polls every two seconds, on a timer started from a thread-pool thread, whether the service named
 * "ZapyaService" is running, while a storyboard spins an image. If the service is found running in
 * time, the UI thread swaps the starting note and spinner for a success note and an OK button. If
 * the retries run out first, the window closes and a modal timeout view opens instead. The OK
 * button then asks the engine to move to the PreStarting state.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ZapyaEngine;
using ZapyaUtilities;
using Timer = System.Timers.Timer;

namespace GalriVik.View
{
    /// <summary>
    /// Interaction logic for SrvNotStartedDialog.xaml
    /// </summary>
    public partial class SrvNotStartedDialog
    {
        /// <summary>
        /// need repair or start service
        /// </summary>
        public bool needRepair = false;
        private Timer installTimer = null;
        private DoubleAnimation story = new DoubleAnimation();
        private Storyboard StartServiceBarAnim = new Storyboard();
        /// <summary>
        /// Each failed check made while this is 15 down to 0 allows one more poll. With 16 such
        /// checks two seconds apart, the 17th failed check, about 34 seconds in, reaches the
        /// timeout branch.
        /// </summary>
        int retryTimes = 15;
        public SrvNotStartedDialog()
        {
            InitializeComponent();
            story.From = 0;
            story.To = 360;
            // One full 360-degree turn per second, repeated forever but cut off by the
            // storyboard's 300000 ms duration, so the spin ends after five minutes.
            story.Duration = new Duration(TimeSpan.FromMilliseconds(1000));
            story.RepeatBehavior = RepeatBehavior.Forever;
            Storyboard.SetTargetName(story, "StartSrvImageRotateTransform");
            Storyboard.SetTargetProperty(story, new PropertyPath(RotateTransform.AngleProperty));
            this.StartServiceBarAnim.Duration = new Duration(TimeSpan.FromMilliseconds(300000));
            this.StartServiceBarAnim.Children.Add(story);
            // Passing true makes the storyboard controllable, which the later Stop(this) call
            // needs.
            StartServiceBarAnim.Begin(this, true);

            System.Threading.ThreadPool.QueueUserWorkItem(itemObj =>
                {
                    installTimer = new Timer();
                    // One-shot: each Elapsed runs a single check, and a further check happens only
                    // if CheckInstall re-arms the timer.
                    installTimer.AutoReset = false;
                    installTimer.Interval = 2000;
                    installTimer.Elapsed += (obj, arg) =>
                        {
                            this.CheckInstall();
                        };
                    installTimer.Start();
                }
                );
            // A close from the title bar before the service starts ends the checks too.
            this.Closed += (obj, arg) =>
                {
                    if (installTimer != null)
                    {
                        installTimer.Dispose();
                    }
                };
        }

        /// <summary>
        /// On Windows XP no branch applies, so no further check is scheduled.
        /// </summary>
        void CheckInstall()
        {
            if (!Utilities.IsServiceRunning("ZapyaService") && !Utilities.IsWindowsXp && retryTimes >= 0)
            {
             
                    // On a one-shot System.Timers.Timer that has already elapsed, setting Interval
                    // enables it again, so the next check runs two seconds later.
                    installTimer.Interval = 2000;  
                    retryTimes--;
               
            }
            else if (Utilities.IsServiceRunning("ZapyaService") && !Utilities.IsWindowsXp && retryTimes >= 0)
            {
                // Elapsed runs off the UI thread, so the control changes go through the
                // dispatcher.
                this.Dispatcher.BeginInvoke((Action)(() =>
                        {                           
                            installTimer.Stop();
                            this.StartServiceBarAnim.Stop(this);
                            this.StartingNote.Visibility = Visibility.Hidden;
                            this.StartSuccessNote.Visibility = Visibility.Visible;
                            this.StartSrvBarImage.Visibility = Visibility.Hidden;
                            this.okBtn.Visibility = Visibility.Visible;
                        }));
            }
            else if (!Utilities.IsServiceRunning("ZapyaService") && !Utilities.IsWindowsXp)
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            installTimer.Stop();
                            // Closing first fires the Closed handler that disposes the timer; only
                            // then is the timeout view shown modally over the main window.
                            this.Close();
                            var dlg = new SrvRestartTimeOutView
                                {
                                    Owner = Application.Current.MainWindow
                                };
                            dlg.ShowDialog();
                        }));
            }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // needRepair selects a repair transition to PreStarting instead of the normal one.
            if (needRepair)
            {
                // The repair path calls Transition directly, while the normal path wraps the
                // transition in a UI command passed to Execute.
                Engine.Instance.Transition(StateID.PreStarting, StateTransitionCause.NetworkRepair, null);
            }
            else
            {
                Engine.Instance.Execute(new UICmdStateTransition(StateID.PreStarting,
                            StateTransitionCause.EngineStart, null));
            }
            this.Close();
        }
    }
}
