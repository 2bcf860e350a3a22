/*
 * A WPF phone-number input pairs a country picker with a text box. The text box shows the national
 * number formatted for the selected country, while the bound PhoneNationalNumber holds only
 * digits. Typing, Backspace/Delete, pasting and other text changes are turned into edits on that
 * digit string, with PhoneNumberFormatter mapping between caret positions in the formatted text
 * and digit indexes. ApplyDigits or RefreshPhoneDisplay then normalizes the digits, reformats the
 * text and places the caret, with _isUpdatingText suppressing the change callbacks these writes
 * raise. The country list is a popup built anew on each open, animated in once Opened fires,
 * closed by clicks outside it through a handler on the owning window, and discarded on Closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TelroRex.Converters;
using TelroRex.Core.Domain.Entities;
using TelroRex.Services;

namespace TelroRex.Views.Controls;

public partial class AuthPhoneInputControl : UserControl
{
    /// <summary>
    /// These brushes, timing and easing are static, so every instance and every popup row shares
    /// the same objects.
    /// </summary>
    private static readonly SolidColorBrush CountryHoverBrush = new(Color.FromRgb(0x25, 0x26, 0x2B));
    private static readonly SolidColorBrush CountrySelectedBrush = new(Color.FromRgb(0x3A, 0x3B, 0x40));
    private static readonly SolidColorBrush CountryPopupBackgroundBrush = new(Color.FromRgb(0x14, 0x15, 0x19));
    private static readonly SolidColorBrush TransparentBrush = Brushes.Transparent;
    private static readonly TimeSpan CountryPopupOpenDuration = TimeSpan.FromMilliseconds(240);
    private static readonly CubicEase CountryPopupOpenEase = new() { EasingMode = EasingMode.EaseOut };

    /// <summary>
    /// Changing the country re-runs RefreshPhoneDisplay, so the stored digits are cut to the new
    /// country's length and reformatted.
    /// </summary>
    public static readonly DependencyProperty SelectedPhoneCountryProperty =
        DependencyProperty.Register(
            nameof(SelectedPhoneCountry),
            typeof(PhoneCountry),
            typeof(AuthPhoneInputControl),
            new PropertyMetadata(null, OnPhoneCountryChanged));

    /// <summary>
    /// Binds two-way by default, so the digits-only value the control writes back reaches the
    /// binding source without an explicit Mode.
    /// </summary>
    public static readonly DependencyProperty PhoneNationalNumberProperty =
        DependencyProperty.Register(
            nameof(PhoneNationalNumber),
            typeof(string),
            typeof(AuthPhoneInputControl),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnPhoneNationalNumberChanged));

    /// <summary>
    /// Defaults to an empty array, so the popup opens with no rows until a list is set.
    /// </summary>
    public static readonly DependencyProperty PhoneCountriesProperty =
        DependencyProperty.Register(
            nameof(PhoneCountries),
            typeof(IReadOnlyList<PhoneCountry>),
            typeof(AuthPhoneInputControl),
            new PropertyMetadata(Array.Empty<PhoneCountry>()));

    public static readonly DependencyProperty PhonePlaceholderProperty =
        DependencyProperty.Register(
            nameof(PhonePlaceholder),
            typeof(string),
            typeof(AuthPhoneInputControl),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Non-null only from OpenCountryPopup until the popup's Closed event, which resets it.
    /// </summary>
    private Popup? _countryPopup;
    private Border? _countryPopupRoot;
    /// <summary>
    /// True only while the control writes PhoneNationalNumber and PhoneBox.Text itself.
    /// </summary>
    private bool _isUpdatingText;
    /// <summary>
    /// Set by the picker click before the popup opens and cleared after Opened, so outside-click
    /// closing stays off until then.
    /// </summary>
    private bool _ignoreNextOutsideClose;
    /// <summary>
    /// The window whose PreviewMouseDown was hooked, kept so the same window can be unhooked.
    /// </summary>
    private Window? _popupOwner;
    /// <summary>
    /// Flag size and corner radius are used for both the border and its clip rectangle, so they
    /// must stay in step.
    /// </summary>
    private const double FlagWidth = 28;
    private const double FlagHeight = 21;
    private const double FlagCornerRadius = 4;

    public AuthPhoneInputControl()
    {
        InitializeComponent();
        // Values set before loading are formatted once the control is loaded.
        Loaded += (_, _) => RefreshPhoneDisplay();
    }

    public PhoneCountry? SelectedPhoneCountry
    {
        get => (PhoneCountry?)GetValue(SelectedPhoneCountryProperty);
        set => SetValue(SelectedPhoneCountryProperty, value);
    }

    public string PhoneNationalNumber
    {
        get => (string)GetValue(PhoneNationalNumberProperty);
        set => SetValue(PhoneNationalNumberProperty, value);
    }

    public IReadOnlyList<PhoneCountry> PhoneCountries
    {
        get => (IReadOnlyList<PhoneCountry>)GetValue(PhoneCountriesProperty);
        set => SetValue(PhoneCountriesProperty, value);
    }

    public string PhonePlaceholder
    {
        get => (string)GetValue(PhonePlaceholderProperty);
        set => SetValue(PhonePlaceholderProperty, value);
    }

    private static void OnPhoneCountryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AuthPhoneInputControl control)
        {
            control.RefreshPhoneDisplay();
        }
    }

    /// <summary>
    /// Changes the control makes itself are skipped here, because RefreshPhoneDisplay or
    /// ApplyDigits already formatted them.
    /// </summary>
    private static void OnPhoneNationalNumberChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AuthPhoneInputControl control && !control._isUpdatingText)
        {
            control.RefreshPhoneDisplay();
        }
    }

    /// <summary>
    /// With no digitCaretIndex the caret goes after the last digit. For example, with a 10-digit
    /// maximum a bound value "1 555-123 45678" becomes digits "1555123456", and the caret lands
    /// after the final 6.
    /// </summary>
    private void RefreshPhoneDisplay(int? digitCaretIndex = null)
    {
        if (PhoneBox is null) return;

        var country = SelectedPhoneCountry;
        // Without a country there are no length or format rules, so the text box is left as it is.
        if (country is null) return;

        // The bound PhoneNationalNumber is rewritten with the filtered digits cut to the country's
        // length, so a shorter country leaves no hidden digits to be submitted or deleted.
        var digits = NormalizeDigits(PhoneNationalNumber, country);
        var formatted = PhoneNumberFormatter.FormatNationalDigits(digits, country);
        var targetDigitIndex = digitCaretIndex ?? digits.Length;

        // Keeps OnPhoneNationalNumberChanged and PhoneBox_TextChanged from reacting to these
        // programmatic changes.
        _isUpdatingText = true;
        PhoneNationalNumber = digits;
        PhoneBox.Text = formatted;
        // The caret is given as a digit index and converted back to a position in the formatted
        // text.
        PhoneBox.CaretIndex = PhoneNumberFormatter.GetFormattedCaretIndex(targetDigitIndex, digits, country);
        _isUpdatingText = false;
        // Placeholder visibility follows the stored digits, not the formatted text.
        UpdatePlaceholderVisibility();
    }

    private void UpdatePlaceholderVisibility()
    {
        if (PhonePlaceholderText is null || PhoneBox is null) return;
        PhonePlaceholderText.Visibility = string.IsNullOrEmpty(PhoneNationalNumber)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private PhoneCountry? GetCountryOrNull() => SelectedPhoneCountry;

    /// <summary>
    /// Filters with char.IsDigit, which accepts any Unicode decimal digit, then truncates. For
    /// example, "12a3-45" with a maximum of 4 gives "1234".
    /// </summary>
    private string NormalizeDigits(string raw, PhoneCountry country)
    {
        var filtered = new string(raw.Where(char.IsDigit).ToArray());
        if (filtered.Length > country.MaxNationalDigits)
        {
            filtered = filtered.Substring(0, country.MaxNationalDigits);
        }
        return filtered;
    }

    /// <summary>
    /// Turns the caret position in the formatted text into a digit index using
    /// PhoneNumberFormatter.CountDigitsBefore.
    /// </summary>
    private int GetDigitIndexBeforeCaret()
    {
        return PhoneNumberFormatter.CountDigitsBefore(PhoneBox.Text, PhoneBox.CaretIndex);
    }

    /// <summary>
    /// An empty selection yields a zero-width range at the caret, which callers treat as an
    /// insertion point.
    /// </summary>
    private (int Start, int End) GetSelectedDigitRange()
    {
        if (PhoneBox.SelectionLength == 0)
        {
            var caret = GetDigitIndexBeforeCaret();
            return (caret, caret);
        }

        // Both selection ends are converted to digit indexes, so formatting characters inside the
        // selection don't affect the range.
        var start = PhoneNumberFormatter.CountDigitsBefore(PhoneBox.Text, PhoneBox.SelectionStart);
        var end = PhoneNumberFormatter.CountDigitsBefore(PhoneBox.Text, PhoneBox.SelectionStart + PhoneBox.SelectionLength);
        return (start, end);
    }

    /// <summary>
    /// An empty or inverted range, or one starting past the end, returns the digits unchanged, and
    /// end is clamped. For example, "12345" with range 1..10 gives "1".
    /// </summary>
    private string RemoveDigitRange(string digits, int start, int end)
    {
        if (start >= end || start >= digits.Length) return digits;
        end = Math.Min(end, digits.Length);
        return digits.Remove(start, end - start);
    }

    /// <summary>
    /// All handled edits write through here. The digits are normalized first, then the caret is
    /// clamped to the result. For example, 12 digits with the caret at 12 and a maximum of 10 give
    /// 10 digits with the caret at 10.
    /// </summary>
    private void ApplyDigits(string digits, int digitCaretIndex)
    {
        var country = GetCountryOrNull();
        if (country is null) return;

        digits = NormalizeDigits(digits, country);
        digitCaretIndex = Math.Clamp(digitCaretIndex, 0, digits.Length);

        _isUpdatingText = true;
        PhoneNationalNumber = digits;
        var formatted = PhoneNumberFormatter.FormatNationalDigits(digits, country);
        PhoneBox.Text = formatted;
        PhoneBox.CaretIndex = PhoneNumberFormatter.GetFormattedCaretIndex(digitCaretIndex, digits, country);
        _isUpdatingText = false;
        UpdatePlaceholderVisibility();
    }

    private void PhoneBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingText) return;
        // Cut, undo and redo change the text without passing the input handlers above, so the
        // digits are read back from the text to keep PhoneNationalNumber in step with the display.
        ApplyDigits(new string(PhoneBox.Text.Where(char.IsDigit).ToArray()), GetDigitIndexBeforeCaret());
        UpdatePlaceholderVisibility();
    }

    /// <summary>
    /// The event is always marked handled, so the TextBox never inserts text itself. Input that
    /// isn't all digits, or arrives with no country chosen, is dropped.
    /// </summary>
    private void PhoneBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text) || !Regex.IsMatch(e.Text, @"^\d+$"))
        {
            e.Handled = true;
            return;
        }

        var country = GetCountryOrNull();
        if (country is null)
        {
            e.Handled = true;
            return;
        }

        e.Handled = true;
        // Typing over a selection first removes the selected digits, then inserts at the start of
        // the range.
        var (rangeStart, rangeEnd) = GetSelectedDigitRange();
        var digits = RemoveDigitRange(PhoneNationalNumber, rangeStart, rangeEnd);
        var digitCaret = rangeStart;

        // When no room is left, the typed digits are dropped, but ApplyDigits still runs so that
        // any selection removal takes effect and the text is reformatted.
        if (digits.Length >= country.MaxNationalDigits)
        {
            ApplyDigits(digits, digitCaret);
            return;
        }

        var input = new string(e.Text.Where(char.IsDigit).ToArray());
        if (input.Length == 0) return;

        // Only as many digits as fit are kept. For example, "12345" selected 2..4 with a maximum
        // of 5 and "9" typed gives "125", capacity 2, then "1295" with the caret after digit 3.
        var capacity = country.MaxNationalDigits - digits.Length;
        var allowed = Math.Min(input.Length, capacity);
        input = input.Substring(0, allowed);

        digits = digits.Insert(digitCaret, input);
        ApplyDigits(digits, digitCaret + input.Length);
    }

    /// <summary>
    /// Backspace and Delete act on the digit string rather than the characters, so separators the
    /// formatter adds are never deleted on their own.
    /// </summary>
    private void PhoneBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Back)
        {
            var (rangeStart, rangeEnd) = GetSelectedDigitRange();
            // A selection containing at least one digit is deleted as a digit range, the same way
            // for both keys.
            if (rangeStart < rangeEnd)
            {
                e.Handled = true;
                var digitsAfter = RemoveDigitRange(PhoneNationalNumber, rangeStart, rangeEnd);
                ApplyDigits(digitsAfter, rangeStart);
                return;
            }

            // Removes the digit at index digitCaret - 1, so a separator between the caret and that
            // digit is stepped over rather than deleted.
            var digitCaret = GetDigitIndexBeforeCaret();
            // At the start the key is left to the TextBox. Any text change that results is read
            // back through PhoneBox_TextChanged.
            if (digitCaret <= 0) return;

            e.Handled = true;
            var digits = PhoneNationalNumber;
            digits = digits.Remove(digitCaret - 1, 1);
            ApplyDigits(digits, digitCaret - 1);
            return;
        }

        if (e.Key == Key.Delete)
        {
            var (rangeStart, rangeEnd) = GetSelectedDigitRange();
            if (rangeStart < rangeEnd)
            {
                e.Handled = true;
                var digitsAfter = RemoveDigitRange(PhoneNationalNumber, rangeStart, rangeEnd);
                ApplyDigits(digitsAfter, rangeStart);
                return;
            }

            var digitCaret = GetDigitIndexBeforeCaret();
            var digits = PhoneNationalNumber;
            // At the end of the digits the key is left to the TextBox, as Backspace is at the
            // start.
            if (digitCaret >= digits.Length) return;

            e.Handled = true;
            digits = digits.Remove(digitCaret, 1);
            ApplyDigits(digits, digitCaret);
        }
    }

    /// <summary>
    /// The default paste is cancelled on every path. Only the digits in pasted text are used,
    /// inserted at the selection after removing any selected digits.
    /// </summary>
    private void PhoneBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        var country = GetCountryOrNull();
        if (country is null)
        {
            e.CancelCommand();
            return;
        }

        // For example, pasting "ab12-34" yields the input "1234", which is then cut to the
        // remaining capacity.
        var pasted = e.DataObject.GetData(DataFormats.Text) as string ?? string.Empty;
        var input = new string(pasted.Where(char.IsDigit).ToArray());
        if (input.Length == 0)
        {
            e.CancelCommand();
            return;
        }

        e.CancelCommand();
        var (rangeStart, rangeEnd) = GetSelectedDigitRange();
        var digits = RemoveDigitRange(PhoneNationalNumber, rangeStart, rangeEnd);
        var digitCaret = rangeStart;

        var capacity = country.MaxNationalDigits - digits.Length;
        // When the number is already full the paste is dropped entirely, and any selected digits
        // stay in place.
        if (capacity <= 0) return;

        input = input.Substring(0, Math.Min(input.Length, capacity));
        digits = digits.Insert(digitCaret, input);
        ApplyDigits(digits, digitCaret + input.Length);
    }

    private void CountryPicker_MouseEnter(object sender, MouseEventArgs e)
    {
        CountryPicker.Background = CountryHoverBrush;
    }

    private void CountryPicker_MouseLeave(object sender, MouseEventArgs e)
    {
        CountryPicker.Background = TransparentBrush;
    }

    /// <summary>
    /// The click toggles the popup and is marked handled. Opening is queued at Input priority, so
    /// it runs after the current mouse event has finished routing.
    /// </summary>
    private void CountryPicker_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;

        if (_countryPopup is { IsOpen: true })
        {
            _countryPopup.IsOpen = false;
            return;
        }

        _ignoreNextOutsideClose = true;
        Dispatcher.BeginInvoke(OpenCountryPopup, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// A new popup and row set are built from PhoneCountries on each opening. StaysOpen is true, so
    /// WPF doesn't close it on its own; the outside-click handler, the picker toggle and row
    /// selection close it.
    /// </summary>
    private void OpenCountryPopup()
    {
        if (_countryPopup is { IsOpen: true }) return;

        _countryPopup = new Popup
        {
            PlacementTarget = CountryPicker,
            Placement = PlacementMode.Bottom,
            StaysOpen = true,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.None,
            VerticalOffset = 8,
            Width = 280,
            MaxHeight = 320
        };

        // Zero opacity and a 10-pixel upward offset are the starting values for the animation in
        // OnCountryPopupOpened.
        var outerBorder = new Border
        {
            Background = CountryPopupBackgroundBrush,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(8, 8, 4, 8),
            SnapsToDevicePixels = true,
            Opacity = 0,
            RenderTransformOrigin = new Point(0.5, 0),
            RenderTransform = new TranslateTransform(0, -10)
        };
        _countryPopupRoot = outerBorder;

        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = 304
        };

        // Inside the list, the resource is applied as the implicit style for every ScrollBar.
        if (FindResource("CountryPopupScrollBarStyle") is Style scrollBarStyle)
        {
            scrollViewer.Resources.Add(typeof(ScrollBar), scrollBarStyle);
        }

        var panel = new StackPanel();
        var flagConverter = new CountryCodeToFlagUriConverter();
        // The selected country is read once, so row highlighting reflects the selection at the
        // time of opening.
        var selectedIso = SelectedPhoneCountry?.IsoCode;

        foreach (var country in PhoneCountries)
        {
            panel.Children.Add(CreateCountryRow(country, selectedIso, flagConverter));
        }

        scrollViewer.Content = panel;
        outerBorder.Child = scrollViewer;
        _countryPopup.Child = outerBorder;

        // The Closed handler detaches Opened and the window hook. The popup itself is dropped
        // after closing.
        _countryPopup.Opened += OnCountryPopupOpened;
        _countryPopup.Closed += OnCountryPopupClosed;
        HookPopupOutsideClose();
        _countryPopup.IsOpen = true;
    }

    /// <summary>
    /// Animates opacity from 0 to 1 and the offset from -10 to 0 over the same eased duration.
    /// </summary>
    private void OnCountryPopupOpened(object? sender, EventArgs e)
    {
        if (_countryPopupRoot?.RenderTransform is not TranslateTransform transform) return;

        var openDuration = new Duration(CountryPopupOpenDuration);
        _countryPopupRoot.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, openDuration) { EasingFunction = CountryPopupOpenEase });
        transform.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(-10, 0, openDuration) { EasingFunction = CountryPopupOpenEase });

        // The flag is cleared through the dispatcher at Input priority rather than at once, so
        // input already waiting at that priority is still ignored.
        Dispatcher.BeginInvoke(() => _ignoreNextOutsideClose = false,
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Clears all popup state, so the next picker click builds a new popup rather than reusing this
    /// one.
    /// </summary>
    private void OnCountryPopupClosed(object? sender, EventArgs e)
    {
        if (_countryPopup is not null)
            _countryPopup.Opened -= OnCountryPopupOpened;
        UnhookPopupOutsideClose();
        _countryPopup = null;
        _countryPopupRoot = null;
        _ignoreNextOutsideClose = false;
    }

    /// <summary>
    /// If the control isn't in a window, no hook is added and clicks outside don't close the popup.
    /// </summary>
    private void HookPopupOutsideClose()
    {
        var owner = Window.GetWindow(this);
        if (owner is null) return;
        _popupOwner = owner;
        owner.PreviewMouseDown += Window_PreviewMouseDownForCountryPopup;
    }

    private void UnhookPopupOutsideClose()
    {
        // The window hooked at opening is used, because the control may have left it since and
        // Window.GetWindow would then find none.
        var owner = _popupOwner;
        _popupOwner = null;
        if (owner is null) return;
        owner.PreviewMouseDown -= Window_PreviewMouseDownForCountryPopup;
    }

    private void Window_PreviewMouseDownForCountryPopup(object? sender, MouseButtonEventArgs e)
    {
        var popupOpen = _countryPopup?.IsOpen ?? false;
        if (_ignoreNextOutsideClose || !popupOpen) return;

        // Clicks on the picker are left to its own handler. Closing here first would let that
        // handler see a closed popup and reopen it.
        if (IsWithinElement(e.OriginalSource as DependencyObject, _countryPopup!.Child) ||
            IsWithinElement(e.OriginalSource as DependencyObject, CountryPicker))
            return;

        _countryPopup.IsOpen = false;
    }

    /// <summary>
    /// Walks up the visual parents from the source and compares each one by reference with the
    /// container.
    /// </summary>
    private static bool IsWithinElement(DependencyObject? source, DependencyObject? container)
    {
        if (source is null || container is null) return false;

        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, container)) return true;
        }
        return false;
    }

    /// <summary>
    /// The clip rounds the flag image's corners with the same radius as the border. The dark
    /// background shows where a Uniform-stretched image doesn't fill the box, or where there is no
    /// image.
    /// </summary>
    private static UIElement CreateFlagImage(ImageSource? source)
    {
        return new Border
        {
            Width = FlagWidth,
            Height = FlagHeight,
            CornerRadius = new CornerRadius(FlagCornerRadius),
            Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1B, 0x1F)),
            VerticalAlignment = VerticalAlignment.Center,
            Clip = new RectangleGeometry(new Rect(0, 0, FlagWidth, FlagHeight), FlagCornerRadius, FlagCornerRadius),
            Child = CreateFlagImageControl(source)
        };
    }

    private static Image CreateFlagImageControl(ImageSource? source)
    {
        var image = new Image
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Source = source
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    /// <summary>
    /// A row matches the selected country by ISO code, ignoring case. Its hover handler restores
    /// the highlight state captured when the row was built.
    /// </summary>
    private UIElement CreateCountryRow(PhoneCountry country, string? selectedIso, CountryCodeToFlagUriConverter flagConverter)
    {
        // For example, "de" and "DE" count as the same country.
        var isSelected = string.Equals(country.IsoCode, selectedIso, StringComparison.OrdinalIgnoreCase);

        var capsule = new Border
        {
            Height = 40,
            CornerRadius = new CornerRadius(20),
            Background = isSelected ? CountrySelectedBrush : TransparentBrush,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 2, 0, 2),
            Cursor = Cursors.Hand,
            Tag = country
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var image = CreateFlagImage(
            flagConverter.Convert(country.IsoCode, typeof(ImageSource), null, CultureInfo.InvariantCulture) as ImageSource);

        var dialText = new TextBlock
        {
            Text = country.DialCode,
            Foreground = (Brush)FindResource("TextBrush"),
            FontFamily = (FontFamily)FindResource("PrimaryFont"),
            FontSize = 14,
            Margin = new Thickness(10, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var nameText = new TextBlock
        {
            Text = country.DisplayName,
            Foreground = isSelected ? (Brush)FindResource("TextBrush") : (Brush)FindResource("TextSecondaryBrush"),
            FontFamily = (FontFamily)FindResource("PrimaryFont"),
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };

        Grid.SetColumn(image, 0);
        Grid.SetColumn(dialText, 1);
        Grid.SetColumn(nameText, 2);
        grid.Children.Add(image);
        grid.Children.Add(dialText);
        grid.Children.Add(nameText);

        capsule.Child = grid;

        capsule.MouseEnter += (_, _) => capsule.Background = CountryHoverBrush;
        capsule.MouseLeave += (_, _) => capsule.Background = isSelected ? CountrySelectedBrush : TransparentBrush;
        // Selection is handled on the preview event, so it runs before any child element of the
        // row sees the press.
        capsule.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Setting the country raises OnPhoneCountryChanged, which truncates and reformats the
            // current digits for the new country.
            SelectedPhoneCountry = country;
            // Rows exist only inside an open popup. Closing it raises Closed, which resets the
            // popup state.
            _countryPopup!.IsOpen = false;
            e.Handled = true;
        };

        return capsule;
    }
}
