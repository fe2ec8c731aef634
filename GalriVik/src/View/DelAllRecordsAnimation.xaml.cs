/*
 * A busy window that spins an image continuously from the moment it is built: the constructor sets
 * up a storyboard that turns a named rotate transform from 0 to 360 degrees and starts it at once.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media;

namespace GalriVik.View
{
    /// <summary>
    /// DelAllRecordsAnimation.xaml 的交互逻辑
    /// </summary>
    public partial class DelAllRecordsAnimation : Window
    {
        DoubleAnimation story = new DoubleAnimation();
        Storyboard delAllBarAnim = new Storyboard();
        public DelAllRecordsAnimation()
        {
            InitializeComponent();
            story.From = 0;
            story.To = 360;
            story.Duration = new Duration(TimeSpan.FromMilliseconds(1000));
            story.RepeatBehavior = RepeatBehavior.Forever;
            Storyboard.SetTargetName(story, "DelAllImageRotateTransform");
            Storyboard.SetTargetProperty(story, new PropertyPath(RotateTransform.AngleProperty));
            // The storyboard lasts 300000 ms, which is five minutes, so the one-second turn
            // repeats about 300 times and then stops when the parent timeline ends.
            delAllBarAnim.Duration = new Duration(TimeSpan.FromMilliseconds(300000));
            delAllBarAnim.Children.Add(story);
            // Begun on this window so that the target name is resolved in its name scope; true
            // makes the storyboard controllable.
            delAllBarAnim.Begin(this, true);
        }
    }
}
