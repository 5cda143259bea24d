/*
 * Runs a looping busy animation from the Loop storyboard in the XAML, cloned and extended in code.
 * Build clones that storyboard and drops the icon-turn timeline when Turns is false. When ShowBits
 * is true, it also adds a row of digit TextBlocks, each with its own text and opacity animation.
 * Changing ShowBits or Turns calls Rebuild, which stops the running clone, builds a new one and
 * lets Sync decide whether to start it. Sync runs on Loaded and on visibility changes, and
 * Unloaded stops the loop; _running keeps Begin and Stop from running twice in a row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Wpf.Ui.Controls;

namespace DraleRio.Reinnoire.Views
{
    /// <summary>
    /// The shared work animation: a heartbeat disc with an orbiting trail and arc, a swappable symbol,
    /// and optional flickering binary digits. The loop only runs while the control is loaded and visible
    /// and client-area animations are enabled system-wide.
    /// </summary>
    public partial class WorkAnimation : UserControl
    {
        /// <summary>
        /// The callback copies the new symbol onto the Icon element directly; unlike the other two
        /// properties, it leaves the storyboard alone.
        /// </summary>
        public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
            nameof(Symbol), typeof(SymbolRegular), typeof(WorkAnimation),
            new PropertyMetadata(SymbolRegular.Shield24, (d, e) => ((WorkAnimation)d).Icon.Symbol = (SymbolRegular)e.NewValue));

        public static readonly DependencyProperty ShowBitsProperty = DependencyProperty.Register(
            nameof(ShowBits), typeof(bool), typeof(WorkAnimation),
            new PropertyMetadata(true, (d, _) => ((WorkAnimation)d).Rebuild()));

        public static readonly DependencyProperty TurnsProperty = DependencyProperty.Register(
            nameof(Turns), typeof(bool), typeof(WorkAnimation),
            new PropertyMetadata(true, (d, _) => ((WorkAnimation)d).Rebuild()));

        /// <summary>
        /// BuildBits gives index 8 a wider left margin, which splits the row into two groups of
        /// eight.
        /// </summary>
        private const int BitCount = 16;
        /// <summary>
        /// Equals the 2.4 s duration of the XAML timelines, so the digit animations repeat on the
        /// same cycle as the disc, trail and arc.
        /// </summary>
        private static readonly TimeSpan Cycle = TimeSpan.FromSeconds(2.4);

        public SymbolRegular Symbol
        {
            get => (SymbolRegular)GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }

        public bool ShowBits
        {
            get => (bool)GetValue(ShowBitsProperty);
            set => SetValue(ShowBitsProperty, value);
        }

        public bool Turns
        {
            get => (bool)GetValue(TurnsProperty);
            set => SetValue(TurnsProperty, value);
        }

        private Storyboard _loop;
        private bool _running;

        public WorkAnimation()
        {
            InitializeComponent();
            // Built once here so Start always has a storyboard; property changes replace it
            // through Rebuild.
            _loop = Build();

            IsVisibleChanged += (_, _) => Sync();
            Unloaded += (_, _) => Stop();
            Loaded += (_, _) => Sync();
        }

        private void Rebuild()
        {
            // Stop must come first: it stops whatever _loop points at, so replacing _loop first
            // would leave the old clone running with nothing left to stop it.
            Stop();
            _loop = Build();
            Sync();
        }

        private Storyboard Build()
        {
            // Cloned so that removing or adding children never alters the resource, and each Build
            // starts from the XAML timelines alone.
            var loop = ((Storyboard)Resources["Loop"]).Clone();

            // The icon turn is optional: remove its timelines when turning is off.
            if (!Turns)
            {
                // ToList copies the matches first, because removing from Children while
                // enumerating it would throw.
                var turn = loop.Children.Where(t => Storyboard.GetTargetName(t) == "IconTurn").ToList();
                foreach (var timeline in turn)
                    loop.Children.Remove(timeline);
            }

            // Cleared on every build so that a rebuild does not append a second row of digits.
            Bits.Children.Clear();
            Bits.Visibility = ShowBits ? Visibility.Visible : Visibility.Collapsed;
            if (ShowBits)
                BuildBits(loop);

            return loop;
        }

        private void BuildBits(Storyboard loop)
        {
            // Seeded, so the digits look the same between runs.
            var rng = new Random(0x5EED);
            // WPF uses the first installed family in this comma-separated list.
            var mono = new FontFamily("Cascadia Mono, Consolas, Courier New");

            for (var i = 0; i < BitCount; i++)
            {
                var text = new TextBlock
                {
                    Text = rng.Next(2).ToString(),
                    FontFamily = mono,
                    FontSize = 13,
                    Width = 10,
                    TextAlignment = TextAlignment.Center,
                    Opacity = 0.3,
                    Margin = new Thickness(i == 8 ? 10 : 1, 0, 1, 0),
                };
                // A resource reference keeps following the accent brush if the theme changes it.
                text.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
                Bits.Children.Add(text);

                // The digit changes four times across the cycle.
                var digits = new StringAnimationUsingKeyFrames
                {
                    Duration = Cycle,
                    RepeatBehavior = RepeatBehavior.Forever,
                };
                // Frames fall at 0, 0.6, 1.2 and 1.8 s; each one draws a fresh random 0 or 1, so a
                // digit may keep its value across a frame.
                for (var step = 0; step < 4; step++)
                    digits.KeyFrames.Add(new DiscreteStringKeyFrame(rng.Next(2).ToString(), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.6 * step))));
                Storyboard.SetTarget(digits, text);
                Storyboard.SetTargetProperty(digits, new PropertyPath(TextBlock.TextProperty));
                loop.Children.Add(digits);

                // The soft beat wave: dim, flare a little later down the row, fade away — 0.1 s later per digit.
                var beat = 0.2 + i * 0.1;
                var pulse = new DoubleAnimationUsingKeyFrames
                {
                    Duration = Cycle,
                    RepeatBehavior = RepeatBehavior.Forever,
                };
                pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0.3, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                // For digit 0 the rise runs from 0.05 to 0.2 s, peaking with the disc's pulse; for
                // digit 15 it runs from 1.55 to 1.7 s and fades by 2.15 s, so every frame stays
                // inside the cycle.
                pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0.3, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(beat - 0.15))));
                pulse.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(beat))));
                pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0.3, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(beat + 0.45))));
                pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0.3, KeyTime.FromTimeSpan(Cycle)));
                Storyboard.SetTarget(pulse, text);
                Storyboard.SetTargetProperty(pulse, new PropertyPath(OpacityProperty));
                loop.Children.Add(pulse);
            }
        }

        private void Sync()
        {
            // The system setting is read only here, so a change to it takes effect at the next
            // load or visibility change.
            if (IsVisible && IsLoaded && SystemParameters.ClientAreaAnimation)
                Start();
            else
                Stop();
        }

        private void Start()
        {
            if (_running)
                return;
            _running = true;
            // Begin with isControllable set to true is what allows Stop(this) to halt this
            // storyboard later.
            _loop.Begin(this, true);
        }

        private void Stop()
        {
            if (!_running)
                return;
            _running = false;
            _loop.Stop(this);
        }
    }
}
