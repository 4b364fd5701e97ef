/*
 * Provides WPF helpers for the application's windows. An attached property and a converter turn
 * plain text into a Span of Runs and clickable Hyperlinks; the converter's Inline result is the
 * type the attached property accepts, and that property replaces a TextBlock's inlines with it. A
 * gallery size object keeps a thumbnail width, its nearest preset slot and a derived height in
 * step. Converters fetch project previews and cached avatar bitmaps, and a static helper animates
 * panel width and opacity. A tag-picking dialog needs Init with its lists and a result callback
 * before its buttons act; OK or Cancel reports through that callback and then drops that state.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows.Data;


namespace BribeRo {
    /// <summary>
    /// Attached property that carries a ready-made Inline to a TextBlock.
    /// </summary>
    public static class TextBlockEx {
        public static readonly DependencyProperty FormattedTextProperty =
            DependencyProperty.RegisterAttached("FormattedText", typeof(Inline), typeof(TextBlockEx), new PropertyMetadata(null, OnFormattedTextChanged));
        
        public static Inline GetFormattedText(DependencyObject obj) {
            return (Inline)obj.GetValue(FormattedTextProperty);
        }

        public static void SetFormattedText(DependencyObject obj, Inline value) {
            obj.SetValue(FormattedTextProperty, value);
        }

        /// <summary>
        /// Runs on each value change; on any object that is not a TextBlock the value is stored but
        /// nothing else happens.
        /// </summary>
        static void OnFormattedTextChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            TextBlock textBlock = o as TextBlock;
            if (textBlock == null)
                return;

            Inline newElement = (Inline)e.NewValue;
            // A non-null value replaces the inlines already present; a null value
            // clears them.
            if (newElement != null) {      
                textBlock.Inlines.Clear();
                textBlock.Inlines.Add(newElement);
            }
            else {
                textBlock.Inlines.Clear();
            }
        }
    }

    public class TextBlockExConverter : IValueConverter {
        static Regex urlRegex = new Regex(@"(?<hyperLink>\b((http|https)://|www\.)[^ |^\n]+\b)", RegexOptions.CultureInvariant);

        static string AddHttpToHyperlinks(string input) {
            if (string.IsNullOrEmpty(input)) {
                return input;
            }            
            else {
                return urlRegex.Replace(input, AddHttpMatchDelegate);
            }
        }

        static string AddHttpMatchDelegate(Match m) {
            if (m.Value.StartsWith("www.")) {
                return string.Format("{0}{1}", "http://", m.Value);
            }
            else {
                return m.Value;
            }
        }

        /// <summary>
        /// Opens the link target through the shell; Convert attaches this handler to every
        /// Hyperlink it creates.
        /// </summary>
        void hyperl_Click(object sender, RoutedEventArgs e) {
            Hyperlink h = sender as Hyperlink;
            Process.Start(h.NavigateUri.ToString());
        }
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            string input = value as string;
            if (input == null) {
                return null;
            }
            Span span = new Span();
            int lastIndex = 0;

            MatchCollection matches = urlRegex.Matches(input);
            if (matches != null && matches.Count > 0) {
                foreach (Match m in matches) {
                    if (m.Success) {
                        // Copy raw string from the last position up to the match.
                        if (lastIndex < m.Index) {
                            span.Inlines.Add(new Run(input.Substring(lastIndex, m.Index - lastIndex)));
                        }
                        string url = input.Substring(m.Index, m.Length);

                        Run run = new Run(url);
                        Hyperlink hyperl = new Hyperlink(run);
                        // The shown text keeps its original form; only the navigation target gets
                        // the scheme added.
                        hyperl.NavigateUri = new Uri(AddHttpToHyperlinks(url));
                        hyperl.IsEnabled = true;
                        hyperl.Click += new RoutedEventHandler(hyperl_Click);
                        span.Inlines.Add(hyperl);

                        // Move past the link so the next gap, or the tail below, starts right
                        // after it.
                        lastIndex = m.Index + m.Length;
                    }
                }

                // Copy the remaining raw string.
                if (lastIndex < input.Length) {
                    span.Inlines.Add(new Run(input.Substring(lastIndex, input.Length - lastIndex)));
                }

            }
            else {
                span.Inlines.Add(new Run(input));
            }
            return span;
        }

        /// <summary>
        /// The conversion is one-way; text cannot be rebuilt from the Span.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException();
        }
    }    

    /// <summary>
    /// Holds three linked dependency properties: Width, WidthIndex as the slot of the nearest
    /// preset in item_size, and Height kept at a 151:248 ratio of the width.
    /// </summary>
    public class GalleryPictureSize : DependencyObject {
        public int Width {
            get {
                return (int)GetValue(WidthProperty);
            }
            set {
                SetValue(WidthProperty, value);
            }
        }

        public int WidthIndex {
            get {
                return (int)GetValue(WidthIndexProperty);
            }
            set {
                SetValue(WidthIndexProperty, value);
            }
        }

        public int Height {
            get {
                return (int)GetValue(HeightProperty);
            }
            set {
                SetValue(HeightProperty, value);
            }
        }

        /// <summary>
        /// Preset widths in ascending order; the bracketing search in WidthChanged depends on that
        /// order.
        /// </summary>
        static int[] item_size = { 64, 96, 128, 192, 256, 384, 512 };
        
        static void WidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            GalleryPictureSize g = (GalleryPictureSize)d;
            int w = g.Width;
            // Height is truncated toward zero: width 248 gives 151, width 96 gives 58 (58.45 cut
            // down).
            g.Height = (int)(w * 151d / 248d);
            // Clamp: any width at or below 64 maps to slot 0, any at or above 512 to slot 6.
            if (w <= item_size[0]) {
                g.WidthIndex = 0;
                return;
            }
            if (w >= item_size[item_size.Length - 1]) {
                g.WidthIndex = item_size.Length - 1;
                return;
            }
            // Finds the pair of presets that brackets w; the nearer one wins, while a tie or an
            // exact hit on the upper preset picks the upper slot. Example: w = 100 lies between 96
            // and 128 at distances 4 and 28, giving slot 1.
            for (int i = 1; i < item_size.Length; ++i) {
                int dist1 = w - item_size[i - 1];
                int dist2 = item_size[i] - w;
                if (dist1 > 0 && dist2 >= 0) {
                    // A changed WidthIndex fires WidthIndexChanged, which writes the preset back
                    // into Width, so from slot 0 a width of 100 snaps to 96. If the slot stays the
                    // same, no callback runs and an in-between width such as 110 stays as set.
                    g.WidthIndex = dist1 < dist2 ? i - 1 : i;
                    break;
                }
            }
        }

        /// <summary>
        /// Maps the slot back to its preset width; an index outside 0 to 6 throws
        /// IndexOutOfRangeException.
        /// </summary>
        static void WidthIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            GalleryPictureSize g = (GalleryPictureSize)d;
            g.Width = item_size[g.WidthIndex];
        }
        /// <summary>
        /// Width and WidthIndex both default to 0, and their callbacks run only when a value
        /// actually changes.
        /// </summary>
        public static readonly DependencyProperty WidthProperty =
            DependencyProperty.Register("Width", typeof(int), typeof(GalleryPictureSize), new PropertyMetadata(0, WidthChanged));

        public static readonly DependencyProperty WidthIndexProperty =
            DependencyProperty.Register("WidthIndex", typeof(int), typeof(GalleryPictureSize), new PropertyMetadata(0, WidthIndexChanged));

        /// <summary>
        /// Has no change callback; WidthChanged sets it from the width.
        /// </summary>
        public static readonly DependencyProperty HeightProperty =
            DependencyProperty.Register("Height", typeof(int), typeof(GalleryPictureSize));
    }

    /// <summary>
    /// Asks the projects window for a preview of the bound ProjectItem; while that window does not
    /// exist, the binding gets null.
    /// </summary>
    public class ImageProjectPreviewConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (App.THIS.projectsWindow == null) return null;
            return App.THIS.projectsWindow.projectPreviewRequest(value as ProjectItem);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Resolves an avatar URL to a BitmapImage through a download cache; the first bound value is
    /// the URL and the second is the ImageBrush to fill.
    /// </summary>
    public class ImageBrushAvatarMultiConverter : IMultiValueConverter {
        /// <summary>
        /// Per-instance cache of decoded bitmaps keyed by URL, so repeated bindings for the same
        /// avatar reuse one image.
        /// </summary>
        Dictionary<string, BitmapImage> cache = new Dictionary<string, BitmapImage>();
        public object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (values == null || values.Length < 2)
                return null;
            string url = values[0] as string;
            ImageBrush brush = values[1] as ImageBrush;
            if (url == null || brush == null)
                return null;

            if (cache.ContainsKey(url)) {
                return cache[url];
            }
            // Lets the callback tell whether Convert has returned: null means the request is still
            // inside this call, and any other value means the binding has already been answered.
            string file_path = null;
            // If the result arrives during this call, the callback only records the path and the
            // code below returns the bitmap. If it arrives later, the callback loads or reuses the
            // cached bitmap and sets it straight on the brush, because the binding has already
            // received null.
            Web.RequestCachedDowloadUrl(url, (Result res, string path) => {
                if (res == Result.SUCCESS && !string.IsNullOrEmpty(path)) {
                    if (file_path != null) {
                        BitmapImage image = null;
                        if (cache.ContainsKey(url)) {
                            image = cache[url];
                        }
                        else {
                            image = App.BitmapImageFromFile(path);
                            cache.Add(url, image);
                        }
                        brush.ImageSource = image;
                    }
                    file_path = path;
                }

            }, false, null);
            BitmapImage img = null;
            if (file_path != null) {
                
                if (cache.ContainsKey(url)) {
                    img = cache[url];
                }
                else {
                    img = App.BitmapImageFromFile(file_path);
                    cache.Add(url, img);
                }
                return img;
            }
            file_path = ""; // empty file indicates that we already attempted to find file!
            return null;
        }
        public object[] ConvertBack(object value, System.Type[] targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException();
        }
    }

    public static class AnimationHelper {
        /// <summary>
        /// Length in seconds of every animation this class starts.
        /// </summary>
        static double duration = 0.2;

        #region ShowPanel
        /// <summary>
        /// Animates the specified panel in or out.
        /// </summary>
        /// <param name="panel"> The panel to be animation.</param>
        /// <param name="show">Flag to indicate if we want to show the panel or not.</param>
        /// <param name="completedEvent">Delegate to be fired when animation is completed.</param>
        public static void ShowPanel(FrameworkElement panel, bool show, EventHandler completedEvent = null) {
            // Stops any running width animation so a panel toggled mid-animation restarts from the
            // full 0 or 256 start value.
            CancelAnimationPanel(panel);
            DependencyProperty property = FrameworkElement.WidthProperty;
            var animation = new DoubleAnimation();
            animation.From = show ? 0 : 256;
            animation.To = show ? 256 : 0;
            animation.Duration = TimeSpan.FromSeconds(duration);
            // Collapsing waits until the shrink finishes, so the panel stays visible while it
            // closes; when showing, Visible is set before the animation starts.
            animation.Completed += (sender, e) => {
                panel.SetValue(property, animation.To);
                if (!show) panel.Visibility = Visibility.Collapsed;
                if (completedEvent != null) completedEvent(sender, e);
            };
            panel.SetValue(property, animation.From);
            if (show) panel.Visibility = Visibility.Visible;
            animation.Freeze();
            panel.BeginAnimation(property, animation);
        }

        /// <summary>
        /// Passing null removes the width animation, so the panel falls back to its stored width
        /// value.
        /// </summary>
        public static void CancelAnimationPanel(FrameworkElement panel) {
            DependencyProperty property = FrameworkElement.WidthProperty;
            panel.BeginAnimation(property, null);
        }
        #endregion

        /// <summary>
        /// Fades an overlay in to opacity 0.7 when disable is true; when false it fades to 0 and
        /// then collapses the overlay.
        /// </summary>
        public static void ShowDisable(FrameworkElement panel, bool disable) {
            DependencyProperty property = FrameworkElement.OpacityProperty;
            var animation = new DoubleAnimation();
            animation.From = disable ? 0 : .7;
            animation.To = disable ? .7 : 0;
            animation.Duration = TimeSpan.FromSeconds(duration);
            animation.Completed += (sender, e) => {
                panel.SetValue(property, animation.To);
                if (!disable) panel.Visibility = Visibility.Collapsed;                
            };
            panel.SetValue(property, animation.From);
            if (disable) panel.Visibility = Visibility.Visible;
            animation.Freeze();
            panel.BeginAnimation(property, animation);
        }        

        #region Animatable UI Element

        /// <summary>
        /// Start the animation of animatable UI element
        /// </summary>
        /// <param name="animatableElement">UI element to be animated.</param>
        /// <param name="dependencyProperty">DependencyProperty to be animated, caller object must make sure about the UI element have this properties</param>
        /// <param name="toValue">Final value of dependency property</param>
        /// <param name="completedEvent">Delegate to be fired when animation has been completed</param>
        public static void StartAnimation(UIElement animatableElement, DependencyProperty dependencyProperty, double toValue, EventHandler completedEvent) {
            // Starts from the property's current effective value, cast to double, so the property
            // must hold a double or the cast throws.
            double fromValue = (double)animatableElement.GetValue(dependencyProperty);
            DoubleAnimation anim = new DoubleAnimation();
            anim.From = fromValue;
            anim.To = toValue;
            anim.Duration = TimeSpan.FromSeconds(duration);
            anim.Completed += (sender, e) => {
                // GetValue here returns the animated end value; storing it as a local value keeps
                // it in place if the animation is later removed with CancelAnimation.
                animatableElement.SetValue(dependencyProperty, animatableElement.GetValue(dependencyProperty));
                if (completedEvent != null) completedEvent(sender, e);
            };
            anim.Freeze();
            animatableElement.BeginAnimation(dependencyProperty, anim);
        }

        /// <summary>
        /// Cancel the animation of animatable UI element
        /// </summary>
        /// <param name="animatableElement">UI element to be animated.</param>
        /// <param name="dependencyProperty">DependencyProperty to be animated, caller object must make sure about the UI element have this properties</param>
        public static void CancelAnimation(UIElement animatableElement, DependencyProperty dependencyProperty) {
            // Null removes the animation, returning the property to its base value.
            animatableElement.BeginAnimation(dependencyProperty, null);
        }

        #endregion Animatable UI Element
    }

    public partial class MarkersDialogTags : ContentControl {
        /// <summary>
        /// The caller's full tag list; add_Click appends new titles to it directly.
        /// </summary>
        List<string> all;
        /// <summary>
        /// The caller's selection list, cleared and refilled in place by ok_Click.
        /// </summary>
        List<string> selected;
        bool enableAdd;

        /// <summary>
        /// Intersection (true) or union (false) choice handed back through result; null hides that
        /// choice.
        /// </summary>
        bool? bcross;
        /// <summary>
        /// Completion callback taking (accepted, bcross); null means Init has not run or the dialog
        /// has closed, and each handler that checks it then does nothing.
        /// </summary>
        Action<bool, bool?> result;
        /// <summary>
        /// Set while Init sets the radio buttons, so their Checked handlers leave bcross alone.
        /// </summary>
        bool ignore_Checked;

        /// <summary>
        /// Rows bound to lstItems, one UIItem per tag.
        /// </summary>
        ObservableCollection<UIItem> items = new ObservableCollection<UIItem>();

        public
        MarkersDialogTags() {
            InitializeComponent();
        }

        /// <summary>
        /// One tag row; IsSelected raises PropertyChanged only when its value really changes.
        /// </summary>
        public class
        UIItem : INotifyPropertyChanged {
            bool isSelected;
            public bool IsSelected {
                get {
                    return isSelected;
                }
                set {
                    if (isSelected != value) {
                        isSelected = value;
                        NotifyPropertyChanged("IsSelected");
                    }
                }
            }
            public string Title { get; set; }
            public UIItem THIS { get { return this; } }

            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged([CallerMemberName] String propertyName = "") {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            public UIItem(string title) {
                Title = title;
            }
        }

        /// <summary>
        /// Drops the caller's lists and callback and empties the rows, which turns the guarded
        /// handlers into no-ops until Init runs again.
        /// </summary>
        void
        DoClose() {
            all = null;
            selected = null;
            result = null;
            items.Clear();
        }

        /// <summary>
        /// Adds one UIItem per entry of all and ticks those named in selected; names in selected
        /// but not in all are ignored, and a repeated name in all makes dict.Add throw
        /// ArgumentException. Rows are appended to items, which only DoClose empties. Sorting is by
        /// Title unless sort is false.
        /// </summary>
        public void
        Init(List<string> all, List<string> selected, bool? bcross, bool enableAdd, Action<bool, bool?> result, bool sort = true) {
            this.all = all;
            this.selected = selected;
            this.enableAdd = enableAdd;
            this.result = result;
            this.bcross = bcross;

            if (!enableAdd)
                add.Visibility = Visibility.Collapsed;

            Dictionary<string, UIItem> dict = new Dictionary<string, UIItem>();
            UIItem item;
            foreach (var s in this.all) {
                item = new UIItem(s);
                items.Add(item);
                dict.Add(s, item);
            }

            foreach (string s in selected) {
                if (dict.ContainsKey(s))
                    dict[s].IsSelected = true;
            }

            lstItems.ItemsSource = items;

            ListCollectionView v = CollectionViewSource.GetDefaultView(lstItems.ItemsSource) as ListCollectionView;
            v.Filter = lstItems_Filter;
            if (sort)
                v.SortDescriptions.Add(new SortDescription("Title", ListSortDirection.Ascending));
            else
                v.SortDescriptions.Clear();

            if (bcross != null) {
                crossItems.Visibility = Visibility.Visible;
                ignore_Checked = true;
                intersection.IsChecked = bcross.Value;
                union.IsChecked = !bcross.Value;
                ignore_Checked = false;
            }
            else
                crossItems.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Keeps rows whose Title contains the search text, ignoring case; an empty box shows every
        /// row.
        /// </summary>
        bool lstItems_Filter(object _item) {
            UIItem item = _item as UIItem;
            if (item == null)
                return false;

            string filter = lstItems_TitleFilter.Text;
            if (!string.IsNullOrEmpty(filter) && item.Title.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) < 0)
                return false;

            return true;
        }

        /// <summary>
        /// Re-runs the filter on each keystroke, since the view does not re-evaluate Filter by
        /// itself.
        /// </summary>
        private void
        lstItems_TitleFilter_TextChanged(object sender, TextChangedEventArgs e) {
            if (result == null)
                return;

            if (lstItems.ItemsSource != null)
                CollectionViewSource.GetDefaultView(lstItems.ItemsSource).Refresh();
        }

        /// <summary>
        /// Empties the search box and refreshes the view so every row shows again.
        /// </summary>
        private void
        lstItems_TitleFilter_remove_Click(object sender, RoutedEventArgs e) {
            if (result == null)
                return;

            lstItems_TitleFilter.Text = null;
            if (lstItems.ItemsSource != null)
                CollectionViewSource.GetDefaultView(lstItems.ItemsSource).Refresh();
        }

        /// <summary>
        /// Treats the search text as a tag name. An exact, case-sensitive match to a row just ticks
        /// it and keeps the text; otherwise a new ticked row is added, the title is appended to the
        /// caller's all list, and the box is cleared. Example: typing "Red" when only "red" exists
        /// creates a new "Red" row.
        /// </summary>
        private void
        add_Click(object sender, RoutedEventArgs e) {
            if (result == null)
                return;

            string title = lstItems_TitleFilter.Text;
            if (!string.IsNullOrEmpty(title)) {
                foreach (UIItem item in items) {
                    if (title.Equals(item.Title)) {
                        item.IsSelected = true;
                        return;
                    }
                }

                UIItem uiitem = new UIItem(title);
                uiitem.IsSelected = true;
                items.Add(uiitem);
                all.Add(title);
                lstItems_TitleFilter.Text = null;
            }
        }

        /// <summary>
        /// Unticks every row, including rows the filter hides.
        /// </summary>
        private void
        clear_Click(object sender, RoutedEventArgs e) {
            if (result == null)
                return;

            foreach (UIItem item in items) {
                item.IsSelected = false;
            }
        }

        /// <summary>
        /// Reports rejection with the current bcross, which already reflects any radio change, and
        /// leaves the caller's selected list untouched.
        /// </summary>
        private void
        cancel_Click(object sender, RoutedEventArgs e) {
            if (result == null)
                return;

            result(false, bcross);
            DoClose();
        }

        /// <summary>
        /// Refills the caller's selected list with the ticked titles in the order of items, which
        /// is insertion order, not the sorted display order, then reports acceptance.
        /// </summary>
        private void
        ok_Click(object sender, RoutedEventArgs e) {
            if (result == null)
                return;

            selected.Clear();
            foreach (UIItem item in items) {
                if (item.IsSelected)
                    selected.Add(item.Title);
            }
            result(true, bcross);
            DoClose();
        }

        /// <summary>
        /// A left click toggles the tick of the list's current selection.
        /// </summary>
        private void
        border_MouseUp(object sender, MouseButtonEventArgs e) {
            if (result == null)
                return;

            if (e.ChangedButton == MouseButton.Left) {
                UIItem item = lstItems.SelectedItem as UIItem;
                if (item != null) {
                    item.IsSelected = !item.IsSelected;
                }
            }
        }

        private void
        lstItems_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (result == null)
                return;
        }

        /// <summary>
        /// The radio handlers keep bcross in step with the user's choice: intersection sets true,
        /// union sets false.
        /// </summary>
        private void
        intersection_Checked(object sender, RoutedEventArgs e) {
            if (ignore_Checked)
                return;

            bcross = true;
        }

        private void
        union_Checked(object sender, RoutedEventArgs e) {
            if (ignore_Checked)
                return;

            bcross = false;
        }
    }
}
