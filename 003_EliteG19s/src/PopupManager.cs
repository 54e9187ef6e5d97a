using System.Diagnostics;
using EliteG19s.Animations;
using EliteG19s.Properties;
using SharpDX;

namespace EliteG19s
{
    /// <summary>
    /// Shows messages and questions on the displays that the "DisplayMessages" setting names: "all", "primary"
    /// (the first display) or "secondary" (the others, or the first when it is the only one). Each display gets
    /// the mono or the colour form of an animation, built with the display as the first constructor argument.
    /// </summary>
    public sealed class PopupManager
    {
        private readonly DisplayManager displayManager;
        private readonly EliteG19sOptions options;

        internal PopupManager(DisplayManager displayManager, EliteG19sOptions options)
        {
            this.displayManager = displayManager;
            this.options = options;
        }

        private Display[] AllDisplays() => displayManager.SnapshotDisplays().Where(d => d.IsAvailable).ToArray();

        private Display[] TargetDisplays()
        {
            var displays = AllDisplays();
            return options.DisplayOptions?.DisplayMessages switch
            {
                "primary" => displays.Take(1).ToArray(),
                "secondary" when displays.Length > 1 => displays.Skip(1).ToArray(),
                _ => displays,
            };
        }

        public void ShowMessage(string text) => ShowMessage(text, 3);

        public void ShowMessage(string text, double durationInSeconds) =>
            Show(display => new PopupInformationMessage(display, text, EliteFont.Sintony, FontSize.Medium, durationInSeconds));

        public void ShowMessage<TAnimation, TMonoAnimation>(params object[] args)
            where TAnimation : DisplayAnimation where TMonoAnimation : MonoAnimation =>
            Show(display => (DisplayAnimation)Activator.CreateInstance(display.IsMono ? typeof(TMonoAnimation) : typeof(TAnimation),
                new object[] { display }.Concat(args ?? []).ToArray()));

        /// <summary>The first display that gets the message is marked, so one-off effects (lights, shaker) run once.</summary>
        private void Show(Func<Display, DisplayAnimation> create)
        {
            var isFirst = true;
            foreach (var display in TargetDisplays())
            {
                try
                {
                    var animation = create(display);
                    animation.IsOnFirstDisplay = isFirst;
                    isFirst = false;
                    display.ShowMessage(animation);
                }
                catch (Exception e)
                {
                    Trace.TraceError("Error showing a message on " + display.GetType().Name + ": " + (e.InnerException ?? e).Message);
                }
            }
        }

        public IEnumerable<Display> GetDisplaysForMessage<TAnimation>() where TAnimation : DisplayAnimation =>
            AllDisplays().Where(d => d.FindMessage<TAnimation>() != null).ToList();

        public IEnumerable<TMessageType> GetMessages<TMessageType>() where TMessageType : DisplayAnimation =>
            AllDisplays().Select(d => d.FindMessage<TMessageType>()).Where(m => m != null).ToList();

        public void HideMessage(bool isHideModals)
        {
            foreach (var display in AllDisplays())
                display.HideMessage(isHideModals);
        }

        public void HideMessage<TMessageType>() where TMessageType : DisplayAnimation
        {
            foreach (var display in AllDisplays())
                display.HideMessage<TMessageType>();
        }

        /// <summary>Asks on one display (the first message display when none is given); null when cancelled, timed out or not shown.</summary>
        public Task<string> Ask(Display display, string header, string message, string[] options, double durationSeconds, bool isDropdown, Action<string> onHighlight)
        {
            display ??= TargetDisplays().FirstOrDefault();
            if (display == null)
                return Task.FromResult<string>(null);

            DisplayAnimation prompt = display.IsMono
                ? new SimpleQuestionMessage(display, message ?? header, options)
                : new InteractiveMessage(display, header, null, message, options, durationSeconds, isDropdown, onHighlight);
            var answer = Present(display, prompt);
            if (display.IsMono && durationSeconds > 0)
                Task.Delay(TimeSpan.FromSeconds(durationSeconds)).ContinueWith(_ => prompt.StopRunning());
            return answer;
        }

        /// <summary>
        /// Asks whether to exit, on a colour message display when there is one. Without an answer the app exits
        /// when the countdown ends; a cancelled request removes the question and keeps the app running, and so
        /// does a question that could not be shown.
        /// </summary>
        internal async Task<ExitConfirmationChoice> AskExitConfirmation(ExitConfirmationRequest request)
        {
            var display = TargetDisplays().OrderBy(d => d.IsMono).FirstOrDefault();
            if (display == null)
                return ExitConfirmationChoice.ExitApplication;

            string stay = Resources.ExitConfirmationStayActive, exit = Resources.ExitConfirmationExitApp;
            DisplayAnimation prompt = display.IsMono
                ? new SimpleQuestionMessage(display, Resources.ExitConfirmationMessage, [stay, exit])
                : new ExitConfirmationMessage(display, [stay, exit]);
            var answer = Present(display, prompt);
            var timeout = Task.Delay(TimeSpan.FromSeconds(ExitConfirmationTiming.DurationSeconds));
            var first = await Task.WhenAny(answer, timeout, request?.CancellationTask ?? Task.Delay(Timeout.Infinite)).ConfigureAwait(false);
            if (first == answer)
                return answer.Result == exit ? ExitConfirmationChoice.ExitApplication : ExitConfirmationChoice.StayActive;

            prompt.StopRunning();
            display.HideMessage(true);
            return first == timeout ? ExitConfirmationChoice.ExitApplication : ExitConfirmationChoice.StayActive;
        }

        private static Task<string> Present(Display display, DisplayAnimation prompt)
        {
            var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            prompt.Finished += (_, _) => done.TrySetResult(prompt switch
            {
                InteractiveMessage interactive => interactive.SelectedOption,
                SimpleQuestionMessage question => question.SelectedOption,
                _ => null,
            });
            display.ShowMessage(prompt);
            // A modal message is shown at once or dropped (a modal screen or message is up).
            if (!prompt.IsRunning)
                done.TrySetResult(null);
            return done.Task;
        }

        /// <summary>The exit question with its countdown line and bar at the bottom.</summary>
        private sealed class ExitConfirmationMessage : InteractiveMessage
        {
            private readonly Stopwatch clock = Stopwatch.StartNew();

            public ExitConfirmationMessage(Display display, string[] options)
                : base(display, Resources.ExitConfirmationTitle, null, Resources.ExitConfirmationMessage, options, -1)
            {
            }

            public override Vector2 Render(Vector2 vector, long ticks)
            {
                var result = base.Render(vector, ticks);
                if (!IsRunning)
                    return result;

                var state = ExitConfirmationTiming.GetState(clock.Elapsed.TotalSeconds);
                var line = Resources.ExitConfirmationStatus + " " + string.Format(Resources.ExitConfirmationCountdownFormat, state.RemainingSeconds / 60, state.RemainingSeconds % 60);
                var brush = Display.GetBrush(EliteBrush.Orange);
                using (var text = Display.CreateText(EliteFont.Sintony, FontSize.Small, line))
                    text.Draw(new Vector2(5, Display.Height - text.Metrics.Height - 10), brush);
                Display.RenderTarget.FillRectangle(new RectangleF(0, Display.Height - 4, Display.Width * state.RemainingFraction, 4), brush);
                return result;
            }
        }
    }
}
