using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace WindowsMaintenanceTool;

public partial class SplashWindow : Window
{
    // Hard ceilings so a misbehaving animation can never stall the splash.
    private static readonly TimeSpan IntroSafetyTimeout = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan FadeSafetyTimeout = TimeSpan.FromSeconds(1);

    public SplashWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Starts the splash storyboard and completes when it finishes or a safety timeout is reached,
    /// whichever comes first, so startup is never blocked by a stalled animation.
    /// </summary>
    public Task PlayIntroAsync()
    {
        // Continuations run asynchronously, so the awaiting caller never resumes inside the
        // storyboard's Completed handler.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        try
        {
            var storyboard = (Storyboard)FindResource("IntroStoryboard");
            storyboard.Completed += (_, _) => tcs.TrySetResult();
            // Passing this window resolves TargetName values such as Glow and LogoScale in its
            // name scope.
            storyboard.Begin(this);
        }
        catch
        {
            // A missing or failed storyboard must not block startup.
            tcs.TrySetResult();
        }

        return WaitWithTimeoutAsync(tcs.Task, IntroSafetyTimeout);
    }

    /// <summary>
    /// Fades the splash window out.
    /// Also bounded by a safety timeout so the returned task always completes.
    /// </summary>
    public Task FadeOutAsync()
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        try
        {
            // Animates from the current opacity to 0 in 400 ms, well inside the 1 s safety
            // timeout.
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            };

            fade.Completed += (_, _) => tcs.TrySetResult();
            BeginAnimation(OpacityProperty, fade);
        }
        catch
        {
            tcs.TrySetResult();
        }

        return WaitWithTimeoutAsync(tcs.Task, FadeSafetyTimeout);
    }

    private static async Task WaitWithTimeoutAsync(Task task, TimeSpan timeout)
    {
        // WhenAny never rethrows the inner task's exception, so a faulted animation and a timeout
        // both end the wait normally. The delay timer is not cancelled.
        await Task.WhenAny(task, Task.Delay(timeout));
    }
}
