/*
 * A card that shows one video's title, channel, views, age, duration, thumbnail, an optional "new"
 * badge and a watch-progress bar, and raises VideoSelected when clicked or activated from the
 * keyboard. SetVideo fills the text and starts the thumbnail load, while SetNewBadge and
 * SetWatchProgress are separate calls. Mouse-hover and keyboard-focus handlers share one border,
 * so each handler checks the other state before clearing it.
 */
using SmartTube.Windows.Core.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SmartTube.Windows.Controls
{
    public partial class VideoCard : UserControl
    {
        private static readonly Brush HoverBrush = new SolidColorBrush(Color.FromRgb(0x5A, 0x5A, 0x5A));
        private static readonly Brush FocusBrush = new SolidColorBrush(Color.FromRgb(0xD2, 0xD2, 0xD2));
        private double _progressFraction;

        public Video? Video { get; private set; }

        public event EventHandler<Video>? VideoSelected;

        public VideoCard()
        {
            InitializeComponent();

            MouseEnter += (_, _) => CardBorder.BorderBrush = HoverBrush;
            // On leaving, fall back to the focus border if the card still holds keyboard focus, so
            // hover never wipes the focus cue.
            MouseLeave += (_, _) => CardBorder.BorderBrush = IsKeyboardFocusWithin ? FocusBrush : Brushes.Transparent;
            GotKeyboardFocus += (_, _) => CardBorder.BorderBrush = FocusBrush;
            // Mirror of the mouse-leave rule: keep the hover border if the pointer is still over
            // the card.
            LostKeyboardFocus += (_, _) => CardBorder.BorderBrush = IsMouseOver ? HoverBrush : Brushes.Transparent;
            MouseLeftButtonUp += (_, _) => SelectVideo();
        }

        public void SetVideo(Video video)
        {
            Video = video;
            TitleText.Text = video.Title;
            ChannelText.Text = video.ChannelName;
            // The age suffix is added only when a publish time exists, giving for example "1.5M
            // views • 3 days ago" or just "1.5M views".
            var age = video.Published.HasValue ? " • " + FormatAge(video.Published.Value) : "";
            ViewsText.Text = FormatViews(video.ViewCount) + " views" + age;
            DurationText.Text = FormatDuration(video.Duration);
            // Clear the old thumbnail and show the placeholder first, so a card given a new video
            // never keeps the previous image.
            ThumbnailImage.Source = null;
            ThumbnailPlaceholder.Visibility = Visibility.Visible;

            if (string.IsNullOrWhiteSpace(video.ThumbnailUrl))
            {
                return;
            }

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(video.ThumbnailUrl, UriKind.Absolute);
                // OnLoad reads the whole image into memory when it loads, instead of holding the
                // source open.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                ThumbnailImage.Source = image;
                ThumbnailPlaceholder.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // A bad URI or other load error leaves the placeholder visible and the image
                // empty.
                ThumbnailImage.Source = null;
            }
        }

        public void SetNewBadge(bool isNew) =>
            NewBadge.Visibility = isNew ? Visibility.Visible : Visibility.Collapsed;

        public void SetWatchProgress(double fraction)
        {
            // Out-of-range input is pinned, so 1.4 fills the whole track and -0.2 hides it.
            fraction = Math.Clamp(fraction, 0, 1);
            ProgressTrack.Visibility = fraction > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Detach before attaching so repeated calls keep a single SizeChanged handler.
            ProgressTrack.SizeChanged -= ProgressTrack_SizeChanged;
            _progressFraction = fraction;
            ProgressTrack.SizeChanged += ProgressTrack_SizeChanged;
            // Apply the fill now, because SizeChanged fires only on a later resize.
            UpdateProgressFill();
        }

        private void ProgressTrack_SizeChanged(object sender, SizeChangedEventArgs e) =>
            ProgressFill.Width = Math.Max(0, e.NewSize.Width * _progressFraction);

        private void UpdateProgressFill() => ProgressFill.Width = Math.Max(0, ProgressTrack.ActualWidth * _progressFraction);

        private void VideoCard_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Space work like a click, and the key is marked handled.
            if (e.Key is Key.Enter or Key.Space)
            {
                SelectVideo();
                e.Handled = true;
            }
        }

        private void SelectVideo()
        {
            if (Video is not null)
            {
                VideoSelected?.Invoke(this, Video);
            }
        }

        /// <summary>
        /// Runs of an hour or more include hours, so 75 minutes gives "1:15:00" and 75 seconds
        /// gives "1:15".
        /// </summary>
        private static string FormatDuration(TimeSpan value) => value.TotalHours >= 1
            ? value.ToString(@"h\:mm\:ss")
            : value.ToString(@"m\:ss");

        private static string FormatAge(DateTimeOffset published)
        {
            var age = DateTimeOffset.UtcNow - published.ToUniversalTime();
            if (age.TotalDays < 1)
            {
                // Minutes are floored but shown as at least 1, so 20 seconds reads "1 min ago".
                return age.TotalHours < 1 ? $"{Math.Max(1, (int)age.TotalMinutes)} min ago" : $"{(int)age.TotalHours} hr ago";
            }
            if (age.TotalDays < 7) return $"{(int)age.TotalDays} day{((int)age.TotalDays == 1 ? "" : "s")} ago";
            // Weeks and months are whole-number divisions: 10 days gives "1 wk ago", 45 days gives
            // "1 mo ago".
            if (age.TotalDays < 30) return $"{(int)(age.TotalDays / 7)} wk ago";
            if (age.TotalDays < 365) return $"{(int)(age.TotalDays / 30)} mo ago";
            return $"{(int)(age.TotalDays / 365)} yr ago";
        }

        /// <summary>
        /// Large counts get one optional decimal, so 1,540,000 becomes "1.5M" and 2,000 becomes
        /// "2K".
        /// </summary>
        private static string FormatViews(long value) => value switch
        {
            >= 1_000_000_000 => $"{value / 1_000_000_000d:0.#}B",
            >= 1_000_000 => $"{value / 1_000_000d:0.#}M",
            >= 1_000 => $"{value / 1_000d:0.#}K",
            _ => value.ToString("N0"),
        };
    }
}
