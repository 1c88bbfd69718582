/*
 * Shows a posed character with limb sprites, a tape element and a question text box. Whenever the
 * DataContext changes it moves its PropertyChanged subscription to the new view model, and each
 * Rig change rebuilds transforms that map rig coordinates onto the displayed image. Mouse and key
 * handlers on the text box raise TypingRequested, TypingEnded and QuestionAsked, and ApplyBranding
 * replaces palette brushes in the control's own resources.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PetCompanion.Core.Config;
using PetCompanion.Core.Motion;
using PetCompanion.Wpf.Rendering;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaImaging = System.Windows.Media.Imaging;
using MediaTransform = System.Windows.Media.Transform;
using MediaTransformGroup = System.Windows.Media.TransformGroup;
using MediaTranslateTransform = System.Windows.Media.TranslateTransform;
using MediaRotateTransform = System.Windows.Media.RotateTransform;

namespace PetCompanion.Wpf.Companion;

/// <summary>
/// Анимированный персонаж + кассета и поле ввода вопроса.
/// </summary>
public partial class CompanionView : UserControl
{
    public CompanionView()
    {
        InitializeComponent();
        // Detaching from the old model before attaching to the new one stops a replaced model from
        // still driving this view; a DataContext that is not a CompanionViewModel gets no
        // subscription.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is CompanionViewModel old)
                old.PropertyChanged -= OnViewModelChanged;
            if (e.NewValue is CompanionViewModel vm)
                vm.PropertyChanged += OnViewModelChanged;
        };
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a Rig change triggers a redraw; ImageWidth and ImageHeight are read at that moment.
        if (e.PropertyName == nameof(CompanionViewModel.Rig) && sender is CompanionViewModel vm)
            ApplyRig(vm.Rig, vm.ImageWidth, vm.ImageHeight);
    }

    // Перенос позы (rig) на картинку: спрайты конечностей лежат поверх тела
    // в координатах того же кропа.
    private void ApplyRig(RigView? rig, double width, double height)
    {
        var limbs = new[] { RigFootL, RigFootR, RigArmL, RigArmR, RigBook, RigMagnifier };
        // With no rig every limb sprite is collapsed and the body transform reset, so the plain
        // image shows unposed.
        if (rig is null)
        {
            foreach (var limb in limbs)
                limb.Visibility = Visibility.Collapsed;
            CharacterImage.RenderTransform = MediaTransform.Identity;
            return;
        }

        // Scale factors from crop pixels to displayed size: a crop 400 wide shown 200 wide gives
        // kx = 0.5, so a limb Dx of 10 moves 5 units.
        var kx = width / rig.Crop.Width;
        var ky = height / rig.Crop.Height;
        var frame = rig.Frame;
        var pivot = ToView(RigImages.BodyPivot);

        var body = new MediaTransformGroup();
        // The tilt is negated because a positive WPF RotateTransform turns clockwise; rotation
        // about the body pivot comes first, then the vertical bob.
        body.Children.Add(new MediaRotateTransform(-frame.BodyTilt, pivot.X, pivot.Y));
        body.Children.Add(new MediaTranslateTransform(0, frame.BodyDy * ky));
        CharacterImage.RenderTransform = body;

        // Ноги — позади тела или впереди него.
        var legZ = frame.FeetFront ? 2 : -1;
        // Feet get z-index 2 when FeetFront, otherwise -1, which decides whether they draw over or
        // under the body.
        Panel.SetZIndex(RigFootL, legZ);
        Panel.SetZIndex(RigFootR, legZ);

        // Feet take no extra offset, while arms add BodyDy so they bob with the body; no limb
        // receives the body tilt.
        ApplyLimb(RigFootL, rig.FootL, LimbTransform(frame.FootL, RigImages.FootLPivot, 0));
        ApplyLimb(RigFootR, rig.FootR, LimbTransform(frame.FootR, RigImages.FootRPivot, 0));
        ApplyLimb(RigArmL, rig.ArmL, LimbTransform(frame.ArmL, RigImages.ArmLPivot, frame.BodyDy));
        ApplyLimb(RigArmR, rig.ArmR, LimbTransform(frame.ArmR, RigImages.ArmRPivot, frame.BodyDy));
        // The book follows only the body's vertical shift and shows only when the frame's prop is
        // Book.
        ApplyLimb(RigBook, rig.Book,
            new MediaTranslateTransform(0, frame.BodyDy * ky), frame.Prop == RigProp.Book);
        // The magnifier reuses the right arm's transform so it moves with that hand.
        ApplyLimb(RigMagnifier, rig.Magnifier,
            LimbTransform(frame.ArmR, RigImages.ArmRPivot, frame.BodyDy),
            frame.Prop == RigProp.Magnifier);

        // Subtract the crop origin, then scale: point (150, 80) with crop origin (100, 50) and k =
        // 0.5 gives (25, 15).
        Point ToView((double X, double Y) point)
            => new((point.X - rig.Crop.X) * kx, (point.Y - rig.Crop.Y) * ky);

        // Rotate about the limb's pivot in view space, then shift by the limb offset plus extraDy,
        // both scaled.
        MediaTransform LimbTransform(LimbPose limb, (double X, double Y) origin, double extraDy = 0)
        {
            var center = ToView(origin);
            var group = new MediaTransformGroup();
            group.Children.Add(new MediaRotateTransform(-limb.Angle, center.X, center.Y));
            group.Children.Add(new MediaTranslateTransform(limb.Dx * kx, (limb.Dy + extraDy) * ky));
            return group;
        }

        static void ApplyLimb(Image image, MediaImaging.BitmapSource? source, MediaTransform transform, bool visible = true)
        {
            image.Source = source;
            image.RenderTransform = transform;
            // A sprite without a bitmap stays collapsed even when visible is requested.
            image.Visibility = visible && source is not null ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Элемент, по которому идёт крупный план.</summary>
    public FrameworkElement CharacterArea => CharacterSlot;

    /// <summary>Картинка персонажа (для кроп-превью редактора).</summary>
    public Image Character => CharacterImage;

    /// <summary>Двойной клик по кассете — открыть настройки.</summary>
    public event Action? TapeClicked;

    private void OnTapeClicked(object sender, MouseButtonEventArgs e)
    {
        // Every click is marked handled so it does not bubble; only the second click of a double
        // click opens settings.
        e.Handled = true;
        if (e.ClickCount < 2) return;
        TapeClicked?.Invoke();
    }

    /// <summary>Клик в поле ввода, пока у него нет фокуса клавиатуры.</summary>
    public event Action? TypingRequested;

    /// <summary>Ввод закончен; <c>true</c> — отменён по Esc.</summary>
    public event Action<bool>? TypingEnded;

    /// <summary>Вопрос из поля ввода: Enter или кнопка отправки.</summary>
    public event Action<string>? QuestionAsked;

    private void OnAskMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Acts only before the box has keyboard focus; later clicks reach the TextBox normally for
        // caret placement.
        if (sender is not TextBox box || box.IsKeyboardFocusWithin) return;
        // Сначала сообщаем о начале ввода, затем переводим фокус в поле.
        TypingRequested?.Invoke();
        box.Focus();
        Keyboard.Focus(box);
        e.Handled = true;
    }

    private void OnAskKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;
        switch (e.Key)
        {
            // Shift+Enter — перенос строки.
            case Key.Enter when Keyboard.Modifiers == ModifierKeys.Shift:
                // Shift+Enter is left unhandled so the TextBox processes it itself.
                break;
            case Key.Enter:
                // Every other Enter is swallowed, but only a plain, non-repeated press submits;
                // Ctrl+Enter or a held key does nothing.
                e.Handled = true;
                if (Keyboard.Modifiers == ModifierKeys.None && !e.IsRepeat)
                    Submit(box);
                break;
            case Key.Escape:
                // Escape discards the draft and reports the end as cancelled.
                box.Clear();
                TypingEnded?.Invoke(true);
                e.Handled = true;
                break;
        }
    }

    private void OnAskLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        => TypingEnded?.Invoke(false);

    private void OnAskSend(object sender, RoutedEventArgs e)
    {
        // The send button finds its input as the first TextBox in its parent Panel; with any other
        // layout nothing is submitted.
        if (sender is FrameworkElement host
            && host.Parent is Panel panel
            && panel.Children.OfType<TextBox>().FirstOrDefault() is { } box)
            Submit(box);
    }

    private void Submit(TextBox box)
    {
        // Whitespace-only input is ignored and left in the box; otherwise the box is cleared,
        // typing ends uncancelled, then the trimmed question is raised.
        var text = box.Text.Trim();
        if (text.Length == 0) return;
        box.Clear();
        TypingEnded?.Invoke(false);
        QuestionAsked?.Invoke(text);
    }

    /// <summary>Брендинг проекта поверх палитры по умолчанию.</summary>
    public void ApplyBranding(BrandingConfig branding)
    {
        // Navy feeds both PetNavy and PetText, White both PetWhite and PetOnBrand.
        SetBrush("PetNavy", branding.Navy);
        SetBrush("PetText", branding.Navy);
        SetBrush("PetRed", branding.Red);
        SetBrush("PetWhite", branding.White);
        SetBrush("PetOnBrand", branding.White);
    }

    private void SetBrush(string key, string hex)
    {
        try
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)MediaColorConverter.ConvertFromString(hex));
            // Freezing makes the brush immutable; storing it in this control's Resources overrides
            // the key for lookups inside the control.
            brush.Freeze();
            Resources[key] = brush;
        }
        catch (FormatException)
        {
            // невалидный hex — остаётся палитра по умолчанию
        }
    }
}
