/*
 * Splash window that spins an arc and pulses a dot forever while a caller-supplied boot routine
 * runs. The caller's work receives a callback taking a status label and a progress fraction. Each
 * call is marshalled to the UI thread, which sets the text and animates the progress bar toward
 * that fraction.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TorviLia.Services;

namespace TorviLia.Views
{
    public partial class LoaderWindow : Window
    {
        public LoaderWindow()
        {
            InitializeComponent();
            StatusText.Text = Loc.Current.T("loader.booting");
            StartAnimations();
        }

        private void StartAnimations()
        {
            // Arc rotation - continuous spinning
            var rotateAnim = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1.4),
                RepeatBehavior = RepeatBehavior.Forever
            };
            ArcRotate.BeginAnimation(RotateTransform.AngleProperty, rotateAnim);

            // Pulse dot - opacity breathing
            var pulseAnim = new DoubleAnimation
            {
                From = 0.06,
                To = 0.20,
                Duration = TimeSpan.FromSeconds(1.1),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Pulse.BeginAnimation(OpacityProperty, pulseAnim);
        }

        /// <summary>
        /// Completes only after work finishes and a further 350 ms pass, so part of the final
        /// progress animation is visible before the caller continues.
        /// </summary>
        public async Task RunBootSequenceAsync(Func<Action<string, double>, Task> work)
        {
            await work((label, progress) =>
            {
                // Invoke lets work report from background threads. It blocks the reporting thread
                // until the UI update has run.
                Dispatcher.Invoke(() =>
                {
                    StatusText.Text = label;
                    AnimateProgress(progress);
                });
            });
            await Task.Delay(350);
        }

        private void AnimateProgress(double fraction)
        {
            double totalWidth = 180; // from border width
            // The fraction is clamped to 0–1, so 0.5 gives 90 and 1.7 gives 180. Each new
            // animation starts from the current width and replaces any running one.
            double target = totalWidth * Math.Clamp(fraction, 0.0, 1.0);
            var widthAnim = new DoubleAnimation
            {
                To = target,
                Duration = TimeSpan.FromMilliseconds(450),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            ProgressFill.BeginAnimation(Border.WidthProperty, widthAnim);
        }
    }
}
